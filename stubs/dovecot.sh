# Stand-in for the IONOS mailbox: the real IMAP server Dovecot, from Debian's packages, started on
# 127.0.0.1 and a free port with plain IMAP, one fixed test password for every user, and maildirs in
# a temporary folder. Source it (". stubs/dovecot.sh"): it exports IMAP_TEST_HOST, IMAP_TEST_PORT,
# IMAP_TEST_PASSWORD and IMAP_TEST_DOVECOT_CONF (for doveadm) to the tests.

if ! command -v dovecot >/dev/null 2>&1; then
    apt-get update -qq >/dev/null && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq dovecot-imapd >/dev/null
fi

IMAP_TEST_FOLDER=$(mktemp -d /tmp/cpw-dovecot-XXXXXX)
chmod 755 "$IMAP_TEST_FOLDER"
mkdir -p "$IMAP_TEST_FOLDER/mail"
chown dovecot:dovecot "$IMAP_TEST_FOLDER/mail"

export IMAP_TEST_HOST=127.0.0.1
export IMAP_TEST_PORT=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1]); s.close()')
export IMAP_TEST_PASSWORD=test-password
export IMAP_TEST_DOVECOT_CONF="$IMAP_TEST_FOLDER/dovecot.conf"

cat > "$IMAP_TEST_DOVECOT_CONF" <<CONF
protocols = imap
listen = 127.0.0.1
base_dir = $IMAP_TEST_FOLDER/run
state_dir = $IMAP_TEST_FOLDER/state
log_path = $IMAP_TEST_FOLDER/dovecot.log
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
first_valid_uid = 1
mail_location = maildir:$IMAP_TEST_FOLDER/mail/%u
passdb {
  driver = static
  args = password=$IMAP_TEST_PASSWORD
}
userdb {
  driver = static
  args = uid=dovecot gid=dovecot home=$IMAP_TEST_FOLDER/mail/%u
}
service imap-login {
  inet_listener imap {
    address = 127.0.0.1
    port = $IMAP_TEST_PORT
  }
  inet_listener imaps {
    port = 0
  }
}
CONF

# The daemon must not keep the caller's output open, or a piped test run never ends.
dovecot -c "$IMAP_TEST_DOVECOT_CONF" </dev/null >"$IMAP_TEST_FOLDER/start.log" 2>&1 \
    || { cat "$IMAP_TEST_FOLDER/start.log" >&2; false; }
