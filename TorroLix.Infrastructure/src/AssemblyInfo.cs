[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("TorroLix.Tests")]
