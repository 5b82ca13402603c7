#!/bin/sh
# Not a stand-in: this starts Debian's real OpenLDAP server (slapd) with a small throw-away directory
# (stubs/ldap/directory.ldif) for tries and tests of the ValraNix LDAP code (LDAPService, SecurityService).
#
#   stubs/ldap/start.sh [DIR] [PORT]      (or LDAP_DIR / LDAP_PORT; defaults /tmp/valranix-ldap and 3389)
#
# Listens on ldap://127.0.0.1:PORT only. Suffix dc=valranix,dc=test; admin cn=admin,dc=valranix,dc=test,
# password 'admin'. Config, database, pid file and log live under DIR and are made afresh on each start.
# If an LDAP server already answers on the port, the script does nothing. stubs/ldap/stop.sh stops it.
set -eu

HERE=$(cd "$(dirname "$0")" && pwd)
DIR=${1:-${LDAP_DIR:-/tmp/valranix-ldap}}
PORT=${2:-${LDAP_PORT:-3389}}
SUFFIX="dc=valranix,dc=test"
ADMIN_DN="cn=admin,$SUFFIX"
ADMIN_PW="admin"
URL="ldap://127.0.0.1:$PORT"
SLAPD=/usr/sbin/slapd

SUDO=""
if [ "$(id -u)" != "0" ] && command -v sudo >/dev/null 2>&1; then
    SUDO="sudo"
fi

# 1. Debian packages, only when missing. The preseed keeps the package from making and starting
#    its own system-wide server on port 389.
if [ ! -x "$SLAPD" ] || ! command -v ldapsearch >/dev/null 2>&1 || ! command -v slapadd >/dev/null 2>&1; then
    echo "slapd slapd/no_configuration boolean true" | $SUDO debconf-set-selections
    $SUDO apt-get update
    $SUDO env DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends slapd ldap-utils
fi

answers() {
    ldapsearch -x -LLL -o nettimeout=2 -H "$URL" -s base -b "" namingContexts >/dev/null 2>&1
}

# 2. Already running on the port: nothing to do.
if answers; then
    echo "LDAP server already answering on $URL; nothing done."
    exit 0
fi

# 3. Fresh config and database under DIR (only our own files are removed).
mkdir -p "$DIR"
if [ -f "$DIR/slapd.pid" ] && kill -0 "$(cat "$DIR/slapd.pid")" 2>/dev/null; then
    echo "slapd (pid $(cat "$DIR/slapd.pid")) from $DIR runs but does not answer on $URL; stop it first (stop.sh)." >&2
    exit 1
fi
rm -rf "$DIR/data" "$DIR/slapd.conf" "$DIR/slapd.pid" "$DIR/slapd.args" "$DIR/slapd.log"
mkdir -p "$DIR/data"
ROOTPW=$(/usr/sbin/slappasswd -s "$ADMIN_PW")

cat > "$DIR/slapd.conf" <<EOF
include         /etc/ldap/schema/core.schema
include         /etc/ldap/schema/cosine.schema
include         /etc/ldap/schema/nis.schema
include         /etc/ldap/schema/inetorgperson.schema

pidfile         $DIR/slapd.pid
argsfile        $DIR/slapd.args
modulepath      /usr/lib/ldap
moduleload      back_mdb
loglevel        stats

database        mdb
maxsize         67108864
suffix          "$SUFFIX"
rootdn          "$ADMIN_DN"
rootpw          $ROOTPW
directory       $DIR/data
index           objectClass eq
index           uid,cn eq

access to attrs=userPassword
        by self write
        by anonymous auth
        by * none
access to *
        by * read
EOF

/usr/sbin/slaptest -Q -u -f "$DIR/slapd.conf"
/usr/sbin/slapadd -q -f "$DIR/slapd.conf" -l "$HERE/directory.ldif"

# 4. Start (slapd forks into the background and writes DIR/slapd.pid); log to DIR/slapd.log.
nohup "$SLAPD" -d stats -f "$DIR/slapd.conf" -h "ldap://127.0.0.1:$PORT/" >"$DIR/slapd.log" 2>&1 &
echo $! > "$DIR/slapd.pid"

i=0
while ! answers; do
    i=$((i + 1))
    if [ $i -ge 50 ] || ! kill -0 "$(cat "$DIR/slapd.pid")" 2>/dev/null; then
        echo "slapd did not come up on $URL; see $DIR/slapd.log" >&2
        tail -n 20 "$DIR/slapd.log" >&2 || true
        exit 1
    fi
    sleep 0.2
done
echo "slapd (pid $(cat "$DIR/slapd.pid")) on $URL, suffix $SUFFIX, admin $ADMIN_DN / $ADMIN_PW, data in $DIR"
