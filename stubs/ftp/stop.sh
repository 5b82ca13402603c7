#!/bin/sh
# Not a stand-in: stops the Debian FTP server (pyftpdlib) and sshd that stubs/ftp/start.sh started,
# by the pids in their pid files. The files under DIR stay.
#
#   stubs/ftp/stop.sh [DIR]      (or FTP_DIR; default /tmp/valranix-ftp)
set -eu

DIR=${1:-${FTP_DIR:-/tmp/valranix-ftp}}

SUDO=""
if [ "$(id -u)" != "0" ] && command -v sudo >/dev/null 2>&1; then
    SUDO="sudo"
fi

for NAME in ftp sshd; do
    PIDFILE="$DIR/$NAME.pid"
    if [ ! -f "$PIDFILE" ]; then
        echo "No $PIDFILE; nothing to stop."
        continue
    fi
    PID=$(cat "$PIDFILE")
    if kill -0 "$PID" 2>/dev/null || $SUDO kill -0 "$PID" 2>/dev/null; then
        $SUDO kill "$PID"
        i=0
        while kill -0 "$PID" 2>/dev/null; do
            i=$((i + 1))
            [ $i -ge 50 ] && { echo "$NAME (pid $PID) did not stop" >&2; exit 1; }
            sleep 0.1
        done
        echo "$NAME (pid $PID) stopped"
    fi
    rm -f "$PIDFILE"
done
