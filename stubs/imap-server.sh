#!/usr/bin/env bash
# Stand-in for the mailbox's IMAP server, which can't be reached here: Debian's Dovecot (installed when missing)
# on 127.0.0.1, TLS on App.config's ImapPort, one account with App.config's PopAuthenticateEmailID and
# PopAuthenticatePassword, everything kept in stubs/imap/ (git-ignored). The first run in a checkout makes a
# self-signed certificate for localhost and adds it to the system's trust store. Does nothing when the server is up.
set -e
dir=$(cd "$(dirname "$0")" && pwd)/imap
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" "$dir/../../src/MailReader/App.config"; }
[ -f "$dir/run/master.pid" ] && kill -0 "$(cat "$dir/run/master.pid")" 2>/dev/null && exit 0
command -v dovecot >/dev/null || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y dovecot-imapd; }
mkdir -p "$dir/run" "$dir/state" "$dir/mail"
chown nobody:nogroup "$dir/mail"
if [ ! -f "$dir/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
    -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
  cp "$dir/cert.pem" /usr/local/share/ca-certificates/mailreader-imap-stub.crt
  update-ca-certificates >/dev/null 2>&1
fi
echo "$(setting PopAuthenticateEmailID):{PLAIN}$(setting PopAuthenticatePassword)" > "$dir/passwd"
cat > "$dir/dovecot.conf" <<CONF
protocols = imap
listen = 127.0.0.1
base_dir = $dir/run
state_dir = $dir/state
log_path = $dir/dovecot.log
default_internal_user = dovecot
default_login_user = dovenull
ssl = yes
ssl_cert = <$dir/cert.pem
ssl_key = <$dir/key.pem
passdb {
  driver = passwd-file
  args = $dir/passwd
}
userdb {
  driver = static
  args = uid=nobody gid=nogroup home=$dir/mail/%u
}
mail_location = maildir:~/Maildir
service imap-login {
  inet_listener imap {
    port = 0
  }
  inet_listener imaps {
    port = $(setting ImapPort)
    ssl = yes
  }
}
CONF
# its own output goes to the log: a daemon holding the caller's stderr would keep a pipe from closing
dovecot -c "$dir/dovecot.conf" </dev/null >/dev/null 2>>"$dir/dovecot.log" || { tail "$dir/dovecot.log" >&2; exit 1; }
