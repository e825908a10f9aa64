#!/usr/bin/env bash
# Stub (Mono glue): Mono 6.8's mscorlib already defines ValueTask, IAsyncDisposable,
# IAsyncEnumerable and friends. The NuGet copies in System.Threading.Tasks.Extensions.dll and
# Microsoft.Bcl.AsyncInterfaces.dll are second, different types that break EF Core under Mono.
# This script replaces each of those DLLs in an output folder by a facade with the same name,
# version and public key that forwards every public type the original defines to mscorlib.
# Usage: make-facades.sh OUTPUT_DIR   (run by the build, see Directory.Build.targets)
set -euo pipefail
out=$1
for name in System.Threading.Tasks.Extensions Microsoft.Bcl.AsyncInterfaces; do
  dll="$out/$name.dll"
  [ -f "$dll" ] || continue
  # A facade already built holds no type definitions of its own.
  [ "$(monodis --typedef "$dll" | grep -c '^[0-9]*: ')" -gt 1 ] || continue
  work=$(mktemp -d)
  version=$(monodis --assembly "$dll" | awk -F: '/^Version:/{gsub(/ /,"",$2); print $2}')
  sn -q -e "$dll" "$work/key.snk"
  {
    echo "using System.Runtime.CompilerServices;"
    echo "[assembly: System.Reflection.AssemblyVersion(\"$version\")]"
    # Public top-level types (visibility 1); generic arity `N becomes <,,>.
    monodis --typedef "$dll" | sed -n 's/^[0-9]*: \([^ ]*\) (.*flags=0x\([0-9a-f]*\),.*/\1 \2/p' | while read -r type flags; do
      (( (16#$flags & 7) == 1 )) || continue
      case "$type" in *'`'*) n=${type##*\`}; base=${type%\`*}; commas=$(printf '%*s' $((n-1)) '' | tr ' ' ','); type="$base<$commas>";; esac
      echo "[assembly: TypeForwardedTo(typeof($type))]"
    done
  } > "$work/facade.cs"
  # Types that Mono's mscorlib lacks cannot be forwarded; drop those lines and build again.
  for _ in 1 2 3; do
    if mcs -nologo -target:library -nostdlib- -keyfile:"$work/key.snk" -delaysign+ -out:"$work/$name.dll" "$work/facade.cs" > "$work/log" 2>&1; then break; fi
    lines=$(sed -n 's/^facade.cs(\([0-9]*\),.*error.*/\1/p; s/^.*\/facade.cs(\([0-9]*\),.*error.*/\1/p' "$work/log" | sort -un)
    [ -n "$lines" ] || { cat "$work/log" >&2; exit 1; }
    for l in $lines; do sed -i "${l}s/.*/\/\/ not in mscorlib/" "$work/facade.cs"; done
  done
  [ -f "$work/$name.dll" ] || { cat "$work/log" >&2; exit 1; }
  cp "$work/$name.dll" "$dll"
  rm -rf "$work"
done
