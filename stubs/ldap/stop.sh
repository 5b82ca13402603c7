#!/bin/sh
# Not a stand-in: stops the Debian slapd that stubs/ldap/start.sh started, by the pid in its pid file.
#
#   stubs/ldap/stop.sh [DIR]      (or LDAP_DIR; default /tmp/valranix-ldap)
set -eu

DIR=${1:-${LDAP_DIR:-/tmp/valranix-ldap}}
PIDFILE="$DIR/slapd.pid"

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
        if [ $i -ge 50 ]; then
            echo "slapd (pid $PID) still running after 10 s; sending KILL." >&2
            kill -9 "$PID" 2>/dev/null || true
            break
        fi
        sleep 0.2
    done
    echo "slapd (pid $PID) stopped."
else
    echo "slapd (pid $PID) was not running."
fi
rm -f "$PIDFILE"
