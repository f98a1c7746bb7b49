# Stand-in SMTP server for tests and the README (not part of the program).
# aiosmtpd (Debian package python3-aiosmtpd) on 127.0.0.1, no TLS, AUTH optional:
# AUTH PLAIN/LOGIN is offered and checked against dovecot's passwd-file.
# Every message is delivered into the Maildir INBOX of each known recipient
# (MAIL_ROOT/<user>/Maildir, the folder dovecot reads); unknown recipients are dropped.
# Usage: /usr/bin/python3 smtpd.py PORT PASSWD_FILE MAIL_ROOT
import asyncio, mailbox, os, sys
from aiosmtpd.smtp import SMTP, AuthResult

port, passwd_file, mail_root = int(sys.argv[1]), sys.argv[2], sys.argv[3]


def users():
    found = {}
    with open(passwd_file) as f:
        for line in f:
            parts = line.rstrip("\n").split(":")
            if len(parts) > 1:
                found[parts[0].lower()] = parts[1].replace("{PLAIN}", "", 1)
    return found


def authenticator(server, session, envelope, mechanism, auth_data):
    login = auth_data.login.decode(errors="replace").lower()
    ok = users().get(login) == auth_data.password.decode(errors="replace")
    return AuthResult(success=ok, handled=False)


class Deliver:
    async def handle_DATA(self, server, session, envelope):
        known = users()
        for rcpt in envelope.rcpt_tos:
            user = rcpt.lower()
            if user in known:
                box = os.path.join(mail_root, user, "Maildir")
                key = mailbox.Maildir(box, create=True).add(envelope.content)
                owner = os.stat(box)  # the mail user dovecot reads as
                os.chown(os.path.join(box, "new", key), owner.st_uid, owner.st_gid)
        return "250 OK"


loop = asyncio.new_event_loop()
loop.run_until_complete(loop.create_server(
    lambda: SMTP(Deliver(), hostname="localhost", authenticator=authenticator, auth_require_tls=False),
    host="127.0.0.1", port=port))
loop.run_forever()
