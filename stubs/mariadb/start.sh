#!/bin/sh
# Not a stand-in: this starts Debian's real MariaDB server (mariadbd) as a small throw-away instance for tries
# and tests of the ValraNix MySQL code (MySQLService, DBService.IsValidConnection, DepartmentModel's MYSQL
# directory sources). It installs the Debian package mariadb-server with apt-get when it is missing.
#
#   stubs/mariadb/start.sh [DIR] [PORT]      (or MARIADB_DIR / MARIADB_PORT; defaults /tmp/valranix-mariadb and 3307)
#
# Listens on 127.0.0.1:PORT only (and on the socket DIR/mysqld.sock). Data directory, pid file and log live under
# DIR and are made afresh on each start. It creates:
#   database  directory
#   table     directory.people (id, firstname, lastname, title, department, telephonenumber, mobile, homephone, mail)
#             with a few rows in the departments Cardiology, Emergency, Finance, IT and Reception
#   user      MARIADB_USER / MARIADB_PASSWORD (default valranix / valranix), SELECT on directory.*
# A directory source of type MYSQL for it: ConnectionString "server=127.0.0.1;port=PORT;database=directory"
# (or "127.0.0.1:PORT/directory"), Username/Password as above, SearchFilter "people",
# FieldMapping "...;;Department=department;;...".
# If a MariaDB/MySQL server already answers on the port, the script does nothing. stubs/mariadb/stop.sh stops it.
set -eu

DIR=${1:-${MARIADB_DIR:-/tmp/valranix-mariadb}}
PORT=${2:-${MARIADB_PORT:-3307}}
DB_USER=${MARIADB_USER:-valranix}
DB_PASSWORD=${MARIADB_PASSWORD:-valranix}
MARIADBD=/usr/sbin/mariadbd
SOCK="$DIR/mysqld.sock"
OS_USER=$(id -un)

SUDO=""
if [ "$(id -u)" != "0" ] && command -v sudo >/dev/null 2>&1; then
    SUDO="sudo"
fi

# 1. Debian packages, only when missing. A policy-rc.d that refuses service starts keeps the package from
#    starting its own system-wide server on port 3306 (made here only if the machine has none, removed after).
if [ ! -x "$MARIADBD" ] || ! command -v mariadb-install-db >/dev/null 2>&1 || ! command -v mariadb >/dev/null 2>&1; then
    MADE_POLICY=""
    if [ ! -e /usr/sbin/policy-rc.d ]; then
        printf '#!/bin/sh\nexit 101\n' | $SUDO tee /usr/sbin/policy-rc.d >/dev/null
        $SUDO chmod 755 /usr/sbin/policy-rc.d
        MADE_POLICY=yes
    fi
    $SUDO apt-get update
    $SUDO env DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends mariadb-server mariadb-client
    if [ -n "$MADE_POLICY" ]; then
        $SUDO rm -f /usr/sbin/policy-rc.d
    fi
fi

# Something answers on 127.0.0.1:PORT: the ping works, or fails for any reason other than "can't connect"
# (a server that refuses the account or the host still answers).
answers() {
    out=$(mariadb-admin --no-defaults --protocol=tcp -h 127.0.0.1 -P "$PORT" --connect-timeout=2 -u ping ping 2>&1) && return 0
    case "$out" in
        *"Can't connect"*) return 1 ;;
        *) return 0 ;;
    esac
}

# Our own server is up: the root account answers on its socket.
ready() {
    mariadb-admin --no-defaults --socket="$SOCK" -u "$OS_USER" --connect-timeout=2 ping >/dev/null 2>&1
}

# 2. Already running on the port: nothing to do.
if answers; then
    echo "A MariaDB/MySQL server already answers on 127.0.0.1:$PORT; nothing done."
    exit 0
fi

# 3. Fresh data directory under DIR (only our own files are removed).
mkdir -p "$DIR"
if [ -f "$DIR/mariadbd.pid" ] && kill -0 "$(cat "$DIR/mariadbd.pid")" 2>/dev/null; then
    echo "mariadbd (pid $(cat "$DIR/mariadbd.pid")) from $DIR runs but does not answer on 127.0.0.1:$PORT; stop it first (stop.sh)." >&2
    exit 1
fi
rm -rf "$DIR/data" "$DIR/tmp" "$DIR/mariadbd.pid" "$DIR/mariadbd.log" "$DIR/install.log" "$SOCK"
mkdir -p "$DIR/data" "$DIR/tmp"

# The root account logs in through the socket as the OS user running this script; no password is set.
if ! mariadb-install-db --no-defaults --datadir="$DIR/data" --user="$OS_USER" \
        --auth-root-authentication-method=socket --auth-root-socket-user="$OS_USER" \
        --skip-test-db >"$DIR/install.log" 2>&1; then
    echo "mariadb-install-db failed; see $DIR/install.log" >&2
    tail -n 20 "$DIR/install.log" >&2 || true
    exit 1
fi

# 4. Start in the background; log to DIR/mariadbd.log.
nohup "$MARIADBD" --no-defaults --datadir="$DIR/data" --tmpdir="$DIR/tmp" --socket="$SOCK" \
    --port="$PORT" --bind-address=127.0.0.1 --skip-name-resolve --pid-file="$DIR/mariadbd.pid" \
    --log-error="$DIR/mariadbd.log" --user="$OS_USER" --innodb-buffer-pool-size=16M \
    >/dev/null 2>&1 &
echo $! > "$DIR/mariadbd.pid"

i=0
while ! ready; do
    i=$((i + 1))
    if [ $i -ge 150 ] || ! kill -0 "$(cat "$DIR/mariadbd.pid")" 2>/dev/null; then
        echo "mariadbd did not come up on 127.0.0.1:$PORT; see $DIR/mariadbd.log" >&2
        tail -n 20 "$DIR/mariadbd.log" >&2 || true
        exit 1
    fi
    sleep 0.2
done

# 5. The directory database, its table and the account.
SQL_PASSWORD=$(printf '%s' "$DB_PASSWORD" | sed "s/\\\\/\\\\\\\\/g; s/'/''/g")
mariadb --no-defaults --socket="$SOCK" -u "$OS_USER" <<SQL
CREATE DATABASE directory CHARACTER SET utf8mb4;
CREATE TABLE directory.people (
    id INT AUTO_INCREMENT PRIMARY KEY,
    firstname VARCHAR(64),
    lastname VARCHAR(64),
    title VARCHAR(64),
    department VARCHAR(64),
    telephonenumber VARCHAR(32),
    mobile VARCHAR(32),
    homephone VARCHAR(32),
    mail VARCHAR(128)
);
INSERT INTO directory.people (firstname, lastname, title, department, telephonenumber, mobile, homephone, mail) VALUES
    ('Alice', 'Archer', 'Cardiologist', 'Cardiology', '1001', '+15550001001', '', 'alice.archer@valranix.test'),
    ('Bruno', 'Baker', 'Nurse', 'Cardiology', '1002', '', '', 'bruno.baker@valranix.test'),
    ('Chloe', 'Carter', 'Physician', 'Emergency', '2001', '+15550002001', '', 'chloe.carter@valranix.test'),
    ('Dmitri', 'Doyle', 'Accountant', ' Finance ', '3001', '', '+15550003999', 'dmitri.doyle@valranix.test'),
    ('Elena', 'Evans', 'Controller', 'Finance', '3002', '', '', 'elena.evans@valranix.test'),
    ('Farid', 'Fischer', 'Engineer', 'IT', '4001', '+15550004001', '', 'farid.fischer@valranix.test'),
    ('Grace', 'Garcia', 'Receptionist', 'Reception', '5000', '', '', 'grace.garcia@valranix.test'),
    ('Hugo', 'Hall', 'Visitor', '', '5999', '', '', 'hugo.hall@valranix.test'),
    ('Ines', 'Ito', 'Contractor', NULL, '6001', '', '', 'ines.ito@valranix.test');
CREATE USER '$DB_USER'@'127.0.0.1' IDENTIFIED BY '$SQL_PASSWORD';
CREATE USER '$DB_USER'@'localhost' IDENTIFIED BY '$SQL_PASSWORD';
GRANT SELECT ON directory.* TO '$DB_USER'@'127.0.0.1';
GRANT SELECT ON directory.* TO '$DB_USER'@'localhost';
SQL

echo "mariadbd (pid $(cat "$DIR/mariadbd.pid")) on 127.0.0.1:$PORT, database directory (table people),"
echo "user $DB_USER / $DB_PASSWORD, connection string server=127.0.0.1;port=$PORT;database=directory, data in $DIR"
