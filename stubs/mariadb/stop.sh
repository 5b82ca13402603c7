#!/bin/sh
# Not a stand-in: stops the Debian MariaDB server (mariadbd) that stubs/mariadb/start.sh started, by the pid in
# its pid file. The data directory stays until the next start.sh makes it afresh.
#
#   stubs/mariadb/stop.sh [DIR]      (or MARIADB_DIR; default /tmp/valranix-mariadb)
set -eu

DIR=${1:-${MARIADB_DIR:-/tmp/valranix-mariadb}}
PIDFILE="$DIR/mariadbd.pid"

if [ ! -f "$PIDFILE" ]; then
    echo "No $PIDFILE; nothing to stop."
    exit 0
fi
PID=$(cat "$PIDFILE")
if kill -0 "$PID" 2>/dev/null; then
    kill "$PID"
    i=0
    while kill -0 "$PID" 2>/dev/null; do
        i=$((i + 1))
        if [ $i -ge 150 ]; then
            echo "mariadbd (pid $PID) still running after 30 s; sending KILL." >&2
            kill -9 "$PID" 2>/dev/null || true
            break
        fi
        sleep 0.2
    done
    echo "mariadbd (pid $PID) stopped."
else
    echo "mariadbd (pid $PID) was not running."
fi
rm -f "$PIDFILE"
