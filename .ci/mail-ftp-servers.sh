#!/usr/bin/env bash
# Starts, on loopback, the mail and file servers that stand in for the remote ones of the connectors 016
# (FileTransfer), 028 (IMAP), 029 (POP3) and 043 (SMTP): dovecot for IMAP and POP3, a Python SMTP server
# (aiosmtpd) that delivers into those mailboxes, pyftpdlib for FTP and explicit FTPS (a self-signed certificate for
# the host) and openssh-server for SFTP. Installs the Debian packages that are missing; a server already listening on
# its port is left as it is, and the certificate and key pair are made only once, so running it again is harmless.
# Needs root. Settings (the tests read the same variables, with the same defaults):
#   TORLENOR_TEST_SERVERS_DIR (/var/lib/torlenor-test)  mailboxes, FTP/SFTP files, received SMTP mail, logs
#   TORLENOR_TEST_HOST (127.0.0.1)  TORLENOR_TEST_PASSWORD (TorleTest-2024)
#   TORLENOR_TEST_IMAP_PORT (10043)  TORLENOR_TEST_POP3_PORT (10044)  TORLENOR_TEST_SMTP_PORT (10045)
#   TORLENOR_TEST_FTP_PORT (10046)  TORLENOR_TEST_SFTP_PORT (10047)  TORLENOR_TEST_FTPS_PORT (10048);
#   passive ports FTP 10090-10099, FTPS 10080-10089.
# Mail users: any name (a mailbox each, created on first use) with that password; SMTP delivers mail for
# NAME@localhost into NAME's mailbox and keeps a copy of each message in $BASE/smtp-received/. FTP and SFTP user:
# torlenor-files with that password, its files in $BASE/files (the FTP and FTPS root and the SFTP home). FTPS
# requires TLS (AUTH TLS) for login and data. SFTP also takes the key pair $BASE/ssh/torlenor-files_key (OpenSSH
# format, no passphrase, readable by root, who runs the tests) in place of the password.
set -euo pipefail

BASE="${TORLENOR_TEST_SERVERS_DIR:-/var/lib/torlenor-test}"
HOST="${TORLENOR_TEST_HOST:-127.0.0.1}"
PASSWORD="${TORLENOR_TEST_PASSWORD:-TorleTest-2024}"
IMAP_PORT="${TORLENOR_TEST_IMAP_PORT:-10043}"
POP3_PORT="${TORLENOR_TEST_POP3_PORT:-10044}"
SMTP_PORT="${TORLENOR_TEST_SMTP_PORT:-10045}"
FTP_PORT="${TORLENOR_TEST_FTP_PORT:-10046}"
SFTP_PORT="${TORLENOR_TEST_SFTP_PORT:-10047}"
FTPS_PORT="${TORLENOR_TEST_FTPS_PORT:-10048}"
FILES_USER=torlenor-files
PY=/usr/bin/python3

listening() { (exec 3<>"/dev/tcp/$HOST/$1") 2>/dev/null; }

missing=""
command -v dovecot >/dev/null 2>&1 || missing="$missing dovecot-imapd dovecot-pop3d"
[ -x /usr/sbin/sshd ] || missing="$missing openssh-server"
[ -x "$PY" ] && "$PY" -c "import aiosmtpd" 2>/dev/null || missing="$missing python3-aiosmtpd"
[ -x "$PY" ] && "$PY" -c "import pyftpdlib" 2>/dev/null || missing="$missing python3-pyftpdlib"
[ -x "$PY" ] && "$PY" -c "import OpenSSL" 2>/dev/null || missing="$missing python3-openssl"
command -v openssl >/dev/null 2>&1 || missing="$missing openssl"
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

id "$FILES_USER" >/dev/null 2>&1 || useradd --system --home-dir "$BASE/files" --no-create-home --shell /usr/sbin/nologin "$FILES_USER"
echo "$FILES_USER:$PASSWORD" | chpasswd
mkdir -p "$BASE/files" "$BASE/mail" "$BASE/smtp-received" "$BASE/dovecot" "$BASE/ssh"
chown "$FILES_USER:" "$BASE/files" "$BASE/mail"
UID_FILES=$(id -u "$FILES_USER")

# IMAP and POP3: dovecot with its own configuration and run folder, beside any system instance.
if ! listening "$IMAP_PORT" || ! listening "$POP3_PORT"; then
    cat > "$BASE/dovecot/dovecot.conf" <<CONF
protocols = imap pop3
listen = $HOST
base_dir = $BASE/dovecot/run
instance_name = torlenor-test
log_path = $BASE/dovecot/dovecot.log
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
auth_failure_delay = 0
first_valid_uid = $UID_FILES
mail_location = maildir:$BASE/mail/%u
pop3_uidl_format = %08Xv%08Xu
passdb {
  driver = static
  args = password=$PASSWORD
}
userdb {
  driver = static
  args = uid=$UID_FILES gid=$UID_FILES home=$BASE/mail/%u
}
# No growing delay for every login after a failed one (the anvil auth penalty): the tests log in with a wrong
# password on purpose.
service anvil {
  unix_listener anvil-auth-penalty {
    mode = 0
  }
}
service imap-login {
  inet_listener imap {
    port = $IMAP_PORT
  }
  inet_listener imaps {
    port = 0
  }
}
service pop3-login {
  inet_listener pop3 {
    port = $POP3_PORT
  }
  inet_listener pop3s {
    port = 0
  }
}
CONF
    dovecot -c "$BASE/dovecot/dovecot.conf"
fi

# SMTP: aiosmtpd with AUTH PLAIN/LOGIN (the same password for any user; without TLS on loopback). Each message is
# kept in smtp-received/ and delivered to the Maildir of each NAME@localhost recipient.
if ! listening "$SMTP_PORT"; then
    cat > "$BASE/smtp-server.py" <<'PY'
import os, sys, time, uuid, pwd
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword

base, host, port, password, user = sys.argv[1], sys.argv[2], int(sys.argv[3]), sys.argv[4].encode(), sys.argv[5]
owner = pwd.getpwnam(user)

def authenticator(server, session, envelope, mechanism, auth_data):
    ok = isinstance(auth_data, LoginPassword) and auth_data.password == password
    return AuthResult(success=ok, handled=False)

class Handler:
    async def handle_DATA(self, server, session, envelope):
        name = "%d.%s" % (time.time() * 1000000, uuid.uuid4().hex)
        with open(os.path.join(base, "smtp-received", name + ".eml"), "wb") as f:
            f.write(envelope.original_content)
        for rcpt in envelope.rcpt_tos:
            local, _, domain = rcpt.partition("@")
            if domain.lower() == "localhost" and local and "/" not in local and not local.startswith("."):
                box = os.path.join(base, "mail", local)
                for d in ("", "new", "cur", "tmp"):
                    p = os.path.join(box, d)
                    if not os.path.isdir(p):
                        os.mkdir(p)
                        os.chown(p, owner.pw_uid, owner.pw_gid)
                target = os.path.join(box, "new", name + ".torlenor")
                with open(target, "wb") as f:
                    f.write(envelope.original_content)
                os.chown(target, owner.pw_uid, owner.pw_gid)
        return "250 OK"

c = Controller(Handler(), hostname=host, port=port, authenticator=authenticator, auth_require_tls=False,
               decode_data=False)
c.start()
while True:
    time.sleep(3600)
PY
    nohup "$PY" "$BASE/smtp-server.py" "$BASE" "$HOST" "$SMTP_PORT" "$PASSWORD" "$FILES_USER" > "$BASE/smtp-server.log" 2>&1 &
fi

# FTP: pyftpdlib, run as the files user, its root the files folder.
if ! listening "$FTP_PORT"; then
    cat > "$BASE/ftp-server.py" <<'PY'
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer

root, host, port, user, password = sys.argv[1], sys.argv[2], int(sys.argv[3]), sys.argv[4], sys.argv[5]
a = DummyAuthorizer()
a.add_user(user, password, root, perm="elradfmwMT")
FTPHandler.authorizer = a
FTPHandler.passive_ports = range(10090, 10100)
FTPServer((host, port), FTPHandler).serve_forever()
PY
    chmod 644 "$BASE/ftp-server.py"
    touch "$BASE/ftp-server.log" && chown "$FILES_USER:" "$BASE/ftp-server.log"
    nohup runuser -u "$FILES_USER" -- "$PY" "$BASE/ftp-server.py" "$BASE/files" "$HOST" "$FTP_PORT" "$FILES_USER" "$PASSWORD" \
        > "$BASE/ftp-server.log" 2>&1 &
fi

# FTPS: pyftpdlib's TLS handler (explicit, AUTH TLS) with a self-signed certificate for the host, run as the files user.
if ! listening "$FTPS_PORT"; then
    [ -f "$BASE/ftps-server.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$HOST" \
        -addext "subjectAltName=IP:$HOST,DNS:localhost" -keyout "$BASE/ftps-server.pem" -out "$BASE/ftps-server.pem" 2>/dev/null
    chown "$FILES_USER:" "$BASE/ftps-server.pem" && chmod 600 "$BASE/ftps-server.pem"
    cat > "$BASE/ftps-server.py" <<'PY'
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import TLS_FTPHandler
from pyftpdlib.servers import FTPServer

root, host, port, user, password, pem = sys.argv[1], sys.argv[2], int(sys.argv[3]), sys.argv[4], sys.argv[5], sys.argv[6]
a = DummyAuthorizer()
a.add_user(user, password, root, perm="elradfmwMT")
TLS_FTPHandler.authorizer = a
TLS_FTPHandler.certfile = pem
TLS_FTPHandler.tls_control_required = TLS_FTPHandler.tls_data_required = True
TLS_FTPHandler.passive_ports = range(10080, 10090)
FTPServer((host, port), TLS_FTPHandler).serve_forever()
PY
    chmod 644 "$BASE/ftps-server.py"
    touch "$BASE/ftps-server.log" && chown "$FILES_USER:" "$BASE/ftps-server.log"
    nohup runuser -u "$FILES_USER" -- "$PY" "$BASE/ftps-server.py" "$BASE/files" "$HOST" "$FTPS_PORT" "$FILES_USER" "$PASSWORD" \
        "$BASE/ftps-server.pem" > "$BASE/ftps-server.log" 2>&1 &
fi

# The files user's SSH key pair for SFTP's key-file sign-in; its public key is the user's authorized_keys file, root's
# and not writable by others, as sshd's StrictModes wants.
[ -f "$BASE/ssh/${FILES_USER}_key" ] || ssh-keygen -q -t ed25519 -N "" -C "$FILES_USER" -f "$BASE/ssh/${FILES_USER}_key"
install -m 644 "$BASE/ssh/${FILES_USER}_key.pub" "$BASE/ssh/authorized_keys_$FILES_USER"

# SFTP: a second sshd with its own host key and configuration, password login, SFTP only.
if ! listening "$SFTP_PORT"; then
    [ -f "$BASE/ssh/host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N "" -f "$BASE/ssh/host_ed25519_key"
    cat > "$BASE/ssh/sshd_config" <<CONF
ListenAddress $HOST:$SFTP_PORT
HostKey $BASE/ssh/host_ed25519_key
PidFile $BASE/ssh/sshd.pid
UsePAM no
PasswordAuthentication yes
KbdInteractiveAuthentication no
PubkeyAuthentication yes
AuthorizedKeysFile $BASE/ssh/authorized_keys_%u
AllowUsers $FILES_USER
Subsystem sftp internal-sftp
ForceCommand internal-sftp
AllowTcpForwarding no
X11Forwarding no
CONF
    mkdir -p /run/sshd
    /usr/sbin/sshd -f "$BASE/ssh/sshd_config" -E "$BASE/ssh/sshd.log"
fi

for p in "$IMAP_PORT" "$POP3_PORT" "$SMTP_PORT" "$FTP_PORT" "$SFTP_PORT" "$FTPS_PORT"; do
    for _ in $(seq 150); do listening "$p" && break; sleep 0.2; done
    listening "$p" || { echo "mail-ftp-servers: nothing listens on $HOST:$p" >&2; exit 1; }
done
echo "mail-ftp-servers: IMAP $IMAP_PORT, POP3 $POP3_PORT, SMTP $SMTP_PORT, FTP $FTP_PORT, SFTP $SFTP_PORT, FTPS $FTPS_PORT on $HOST"
