#!/bin/bash
# Stand-in mail servers for tests and the README (not part of the program).
# Starts dovecot (IMAP, POP3) and aiosmtpd (SMTP) on 127.0.0.1, plain connections, no TLS.
# Needs: apt-get install -y dovecot-imapd dovecot-pop3d python3-aiosmtpd
# Usage: start.sh DATA_DIR      (stop with stop.sh DATA_DIR)
# Env (defaults): IMAP_PORT=10143 POP3_PORT=10110 SMTP_PORT=10025
#   MAIL_USERS="alice@localhost bob@localhost" MAIL_PASSWORD=secret
# Login name == email address. Mail is kept in DATA_DIR/mail/<user>/Maildir;
# folders Sent, Drafts, Trash, Junk (special-use flags) are created and subscribed on login.
# Logs: DATA_DIR/dovecot.log, DATA_DIR/smtp.log. Pids: DATA_DIR/dovecot.pid, DATA_DIR/smtp.pid.
set -e
[ -n "$1" ] || { echo "usage: $0 DATA_DIR" >&2; exit 2; }
HERE=$(cd "$(dirname "$0")" && pwd)
IMAP_PORT=${IMAP_PORT:-10143} POP3_PORT=${POP3_PORT:-10110} SMTP_PORT=${SMTP_PORT:-10025}
MAIL_USERS=${MAIL_USERS:-alice@localhost bob@localhost} MAIL_PASSWORD=${MAIL_PASSWORD:-secret}
mkdir -p "$1"
DATA=$(cd "$1" && pwd)
"$HERE/stop.sh" "$DATA" 2>/dev/null || true

answers() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
greets() { # the server's first line is its greeting (* OK, +OK, 220)
  (exec 3<>"/dev/tcp/127.0.0.1/$1" && read -t 2 -r line <&3 && case "$line" in "* OK"*|"+OK"*|220*) ;; *) false ;; esac) 2>/dev/null; }
for p in $IMAP_PORT $POP3_PORT $SMTP_PORT; do
  if answers $p; then echo "port $p is already in use" >&2; exit 1; fi
done

mkdir -p "$DATA/mail"
: > "$DATA/passwd"
for u in $MAIL_USERS; do
  echo "$u:{PLAIN}$MAIL_PASSWORD::::" >> "$DATA/passwd"
  mkdir -p "$DATA/mail/$u/Maildir/cur" "$DATA/mail/$u/Maildir/new" "$DATA/mail/$u/Maildir/tmp"
done
# dovecot's sockets live in a short folder (unix socket paths are limited to 108 bytes)
RUN=$(mktemp -d /tmp/dovecot.XXXXXX)
chmod 755 "$RUN"
echo "$RUN" > "$DATA/rundir"
ME=$(id -un) MYGROUP=$(id -gn) MAIL_USER=$(id -un) MAIL_GROUP=$(id -gn) LOGIN_USER=$(id -un) HOMES=$DATA/mail CHROOT=
if [ "$(id -u)" = 0 ]; then
  # dovecot refuses mail access and login processes as root: use Debian's users mail and
  # dovenull, and chroot mail processes into DATA_DIR/mail so that its parents may be private
  MAIL_USER=mail MAIL_GROUP=mail LOGIN_USER=dovenull HOMES= CHROOT="mail_chroot = $DATA/mail"
  chown -R mail:mail "$DATA/mail"
fi
cat > "$DATA/dovecot.conf" <<EOF
base_dir = $RUN
instance_name = dovecot-$(basename "$RUN")
log_path = $DATA/dovecot.log
protocols = imap pop3
listen = 127.0.0.1
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
# no delay after a failed login and no growing penalty for 127.0.0.1, so one test of a wrong
# password does not slow down the logins that follow it
auth_failure_delay = 0
default_internal_user = $ME
default_internal_group = $MYGROUP
default_login_user = $LOGIN_USER
first_valid_uid = 1
first_valid_gid = 1
mail_uid = $MAIL_USER
mail_gid = $MAIL_GROUP
$CHROOT
mail_home = $HOMES/%u
mail_location = maildir:~/Maildir
passdb {
  driver = passwd-file
  args = $DATA/passwd
}
userdb {
  driver = passwd-file
  args = $DATA/passwd
}
service imap-login {
  chroot =
  inet_listener imap {
    address = 127.0.0.1
    port = $IMAP_PORT
  }
  inet_listener imaps {
    port = 0
  }
}
service pop3-login {
  chroot =
  inet_listener pop3 {
    address = 127.0.0.1
    port = $POP3_PORT
  }
  inet_listener pop3s {
    port = 0
  }
}
service anvil {
  chroot =
  unix_listener anvil-auth-penalty {
    mode = 0
  }
}
namespace inbox {
  inbox = yes
  mailbox INBOX {
    auto = subscribe
  }
  mailbox Sent {
    special_use = \Sent
    auto = subscribe
  }
  mailbox Drafts {
    special_use = \Drafts
    auto = subscribe
  }
  mailbox Trash {
    special_use = \Trash
    auto = subscribe
  }
  mailbox Junk {
    special_use = \Junk
    auto = subscribe
  }
}
EOF

/usr/sbin/dovecot -c "$DATA/dovecot.conf" </dev/null >>"$DATA/dovecot.log" 2>&1 ||
  { echo "dovecot did not start; see $DATA/dovecot.log" >&2; "$HERE/stop.sh" "$DATA"; exit 1; }
for i in $(seq 100); do [ -s "$RUN/master.pid" ] && break; sleep 0.1; done
cp "$RUN/master.pid" "$DATA/dovecot.pid"
nohup /usr/bin/python3 "$HERE/smtpd.py" "$SMTP_PORT" "$DATA/passwd" "$DATA/mail" </dev/null >>"$DATA/smtp.log" 2>&1 &
echo $! > "$DATA/smtp.pid"

for p in $IMAP_PORT $POP3_PORT $SMTP_PORT; do
  for i in $(seq 100); do greets $p && break; sleep 0.1; done
  greets $p || { echo "port $p does not answer; see $DATA/*.log" >&2; "$HERE/stop.sh" "$DATA"; exit 1; }
done
echo "mail servers up: IMAP $IMAP_PORT, POP3 $POP3_PORT, SMTP $SMTP_PORT (127.0.0.1), data in $DATA"
