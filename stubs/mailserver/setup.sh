#!/usr/bin/env bash
# Stub (local mail server for the mail jobs and their tests): Debian's Dovecot (IMAP over implicit
# TLS on 127.0.0.1:993, LMTP delivery, SASL) and Postfix (submission with STARTTLS and AUTH on
# 127.0.0.1:587), for the domain torrolix.test, with a local CA that the machine and Mono trust.
# Accounts (password "test-passwort"): buchhaltung@torrolix.test (the receivables mailbox) and
# kunde@torrolix.test (a customer). Mail to other domains is accepted and never leaves the machine.
# Run as root; safe to run again.
set -euo pipefail
PASSWORD=test-passwort
DIR=/etc/torrolix-mail
export DEBIAN_FRONTEND=noninteractive

if ! command -v postfix >/dev/null || ! command -v dovecot >/dev/null; then
  echo "postfix postfix/main_mailer_type select No configuration" | debconf-set-selections
  apt-get install -y -qq dovecot-imapd dovecot-lmtpd postfix openssl ca-certificates >/dev/null
fi
command -v doveadm >/dev/null && [ -x /usr/lib/dovecot/lmtp ] || apt-get install -y -qq dovecot-lmtpd >/dev/null

mkdir -p $DIR
if [ ! -f $DIR/server.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=TorroLix Test CA" \
    -keyout $DIR/ca.key -out $DIR/ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout $DIR/server.key -out $DIR/server.csr 2>/dev/null
  printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' > $DIR/san.ext
  openssl x509 -req -in $DIR/server.csr -CA $DIR/ca.crt -CAkey $DIR/ca.key -CAcreateserial -days 3650 \
    -extfile $DIR/san.ext -out $DIR/server.crt 2>/dev/null
  cp $DIR/ca.crt /usr/local/share/ca-certificates/torrolix-test-ca.crt
  update-ca-certificates >/dev/null
fi
# Mono keeps its own trust store; cert-sync copies the machine's into it.
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null

id vmail >/dev/null 2>&1 || useradd --system --home /var/mail/vhosts --shell /usr/sbin/nologin vmail
mkdir -p /var/mail/vhosts && chown -R vmail:vmail /var/mail/vhosts
: > $DIR/users
for user in buchhaltung kunde; do
  echo "$user@torrolix.test:{PLAIN}$PASSWORD" >> $DIR/users
done

# A configuration of its own, so Debian's defaults (and their snakeoil certificate) do not apply.
cat > $DIR/dovecot.conf <<CONF
protocols = imap lmtp
listen = 127.0.0.1
base_dir = /run/dovecot-torrolix
log_path = /var/log/dovecot-torrolix.log
ssl = required
ssl_cert = <$DIR/server.crt
ssl_key = <$DIR/server.key
auth_mechanisms = plain login
disable_plaintext_auth = yes
mail_location = maildir:/var/mail/vhosts/%d/%n/Maildir
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $DIR/users
}
userdb {
  driver = static
  args = uid=vmail gid=vmail home=/var/mail/vhosts/%d/%n
}
service imap-login {
  inet_listener imap {
    port = 0
  }
  inet_listener imaps {
    address = 127.0.0.1
    port = 993
    ssl = yes
  }
}
service lmtp {
  unix_listener /var/spool/postfix/private/dovecot-lmtp {
    mode = 0600
    user = postfix
    group = postfix
  }
}
service auth {
  unix_listener /var/spool/postfix/private/auth {
    mode = 0660
    user = postfix
    group = postfix
  }
}
CONF

[ -f /etc/postfix/main.cf ] || cp /usr/share/postfix/main.cf.debian /etc/postfix/main.cf
postconf -e "inet_interfaces = loopback-only" "inet_protocols = ipv4" "mydestination =" \
  "myhostname = mail.torrolix.test" "virtual_mailbox_domains = torrolix.test" \
  "virtual_transport = lmtp:unix:private/dovecot-lmtp" "relayhost =" \
  "default_transport = discard" "smtpd_tls_cert_file = $DIR/server.crt" "smtpd_tls_key_file = $DIR/server.key" \
  "maillog_file = /var/log/postfix.log"
postconf -M "submission/inet=submission inet n - n - - smtpd"
postconf -P "submission/inet/syslog_name=postfix/submission" \
  "submission/inet/smtpd_tls_security_level=encrypt" "submission/inet/smtpd_sasl_auth_enable=yes" \
  "submission/inet/smtpd_sasl_type=dovecot" "submission/inet/smtpd_sasl_path=private/auth" \
  "submission/inet/smtpd_recipient_restrictions=permit_sasl_authenticated,reject"

# (Re)start both without systemd.
doveadm -c $DIR/dovecot.conf stop >/dev/null 2>&1 || true
dovecot -c $DIR/dovecot.conf
postfix stop >/dev/null 2>&1 || true
postfix start >/dev/null 2>&1
for _ in $(seq 1 20); do
  (exec 3<>/dev/tcp/127.0.0.1/993 && exec 3<>/dev/tcp/127.0.0.1/587) 2>/dev/null && exit 0
  sleep 0.5
done
echo "mail server did not start" >&2
exit 1
