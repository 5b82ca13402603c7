#!/bin/sh
# Not a stand-in: this starts Debian's real servers for the backup locations (api/ftp, BackupsJob):
# the FTP server of python3-pyftpdlib and OpenSSH's sshd serving SFTP only, both on 127.0.0.1.
#
#   stubs/ftp/start.sh [DIR] [FTP_PORT] [SFTP_PORT]
#       (or FTP_DIR / FTP_PORT / SFTP_PORT; defaults /tmp/valranix-ftp, 2121 and 2222)
#
# FTP:  user valranix, password valranix; its root is DIR/ftp, which holds the folder "backups"
#       (a location's Path "//backups").
# SFTP: system user valranix-sftp, password valranix (made once if missing); its sessions start in
#       DIR/sftp, which holds the folder "backups" (Path "backups" or DIR/sftp/backups). Host keys and
#       sshd_config are made under DIR/sshd; the host key's SHA256 fingerprint is written to
#       DIR/sshd/fingerprint. Logs: DIR/ftp.log, DIR/sshd.log. stubs/ftp/stop.sh stops both.
set -eu

DIR=${1:-${FTP_DIR:-/tmp/valranix-ftp}}
FTP_PORT=${2:-${FTP_PORT:-2121}}
SFTP_PORT=${3:-${SFTP_PORT:-2222}}
SFTP_USER=valranix-sftp
PASSWORD=valranix
PYTHON=/usr/bin/python3
SSHD=/usr/sbin/sshd

SUDO=""
if [ "$(id -u)" != "0" ] && command -v sudo >/dev/null 2>&1; then
    SUDO="sudo"
fi

# 1. Debian packages, only when missing.
if ! $PYTHON -c "import pyftpdlib" 2>/dev/null || [ ! -x "$SSHD" ] || [ ! -x /usr/lib/openssh/sftp-server ]; then
    $SUDO apt-get update
    $SUDO env DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends python3-pyftpdlib openssh-server
fi

listening() {
    $PYTHON - "$1" <<'PY'
import socket, sys
s = socket.socket()
s.settimeout(1)
sys.exit(0 if s.connect_ex(("127.0.0.1", int(sys.argv[1]))) == 0 else 1)
PY
}

wait_for() { # PORT PIDFILE LOG
    i=0
    while ! listening "$1"; do
        i=$((i + 1))
        if [ $i -ge 50 ] || ! kill -0 "$(cat "$2")" 2>/dev/null; then
            echo "server did not come up on 127.0.0.1:$1; see $3" >&2
            tail -n 20 "$3" >&2 || true
            exit 1
        fi
        sleep 0.2
    done
}

mkdir -p "$DIR"

# 2. FTP (pyftpdlib), unless something already listens on the port.
if listening "$FTP_PORT"; then
    echo "Something already listens on 127.0.0.1:$FTP_PORT; FTP server not started."
else
    mkdir -p "$DIR/ftp/backups"
    nohup $PYTHON -m pyftpdlib -i 127.0.0.1 -p "$FTP_PORT" -u valranix -P "$PASSWORD" -d "$DIR/ftp" -w \
        >"$DIR/ftp.log" 2>&1 &
    echo $! > "$DIR/ftp.pid"
    wait_for "$FTP_PORT" "$DIR/ftp.pid" "$DIR/ftp.log"
    echo "FTP server (pid $(cat "$DIR/ftp.pid")) on ftp://127.0.0.1:$FTP_PORT, valranix / $PASSWORD, root $DIR/ftp"
fi

# 3. SFTP (sshd, internal-sftp only, password login of the test user).
if listening "$SFTP_PORT"; then
    echo "Something already listens on 127.0.0.1:$SFTP_PORT; SFTP server not started."
    exit 0
fi
if ! id -u "$SFTP_USER" >/dev/null 2>&1; then
    $SUDO useradd --system --no-create-home --home-dir /nonexistent --shell /usr/sbin/nologin "$SFTP_USER" || id -u "$SFTP_USER" >/dev/null
fi
echo "$SFTP_USER:$PASSWORD" | $SUDO chpasswd

mkdir -p "$DIR/sftp/backups" "$DIR/sshd"
$SUDO chown -R "$SFTP_USER" "$DIR/sftp"
$SUDO mkdir -p /run/sshd
rm -f "$DIR/sshd/host_ed25519_key" "$DIR/sshd/host_ed25519_key.pub"
ssh-keygen -q -t ed25519 -N "" -f "$DIR/sshd/host_ed25519_key"
ssh-keygen -l -E sha256 -f "$DIR/sshd/host_ed25519_key.pub" | awk '{print $2}' > "$DIR/sshd/fingerprint"
cat > "$DIR/sshd/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port $SFTP_PORT
HostKey $DIR/sshd/host_ed25519_key
PidFile none
UsePAM no
PasswordAuthentication yes
KbdInteractiveAuthentication no
PubkeyAuthentication no
PermitRootLogin no
AllowUsers $SFTP_USER
StrictModes no
X11Forwarding no
AllowTcpForwarding no
# SSH.NET's own post-quantum key exchange takes over a second a login; the classic one is quick.
KexAlgorithms curve25519-sha256,curve25519-sha256@libssh.org,ecdh-sha2-nistp256
Subsystem sftp internal-sftp
ForceCommand internal-sftp -d $DIR/sftp
CONF
$SUDO $SSHD -t -f "$DIR/sshd/sshd_config"
nohup $SUDO $SSHD -D -e -f "$DIR/sshd/sshd_config" >"$DIR/sshd.log" 2>&1 &
echo $! > "$DIR/sshd.pid"
wait_for "$SFTP_PORT" "$DIR/sshd.pid" "$DIR/sshd.log"
echo "SFTP server (pid $(cat "$DIR/sshd.pid")) on 127.0.0.1:$SFTP_PORT, $SFTP_USER / $PASSWORD, folder $DIR/sftp, host key $(cat "$DIR/sshd/fingerprint")"
