#!/usr/bin/env bash
# Builds the solution and runs the tests with the stand-ins and servers they need; stops them at the end.
set -euo pipefail
cd "$(dirname "$0")/.."
CLEANUP=()
trap 'for ((i=${#CLEANUP[@]}-1; i>=0; i--)); do eval "${CLEANUP[i]}" || true; done' EXIT
SERVERS=$(mktemp -d /tmp/valranix-test-servers.XXXXXX)
chmod 755 "$SERVERS"  # the SFTP test user reaches its folder below it
CLEANUP+=("rm -rf '$SERVERS'")

# MongoDB stand-in on 127.0.0.1:27017.
[ -d stubs/mongo/node_modules ] || (cd stubs/mongo && npm ci --no-audit --no-fund)
node stubs/mongo/server.mjs 27017 > "$SERVERS/mongo.log" 2>&1 &
CLEANUP+=("kill $! 2>/dev/null")
for i in $(seq 1 50); do grep -q listening "$SERVERS/mongo.log" && break; sleep 0.2; done

# Directory tests (tests/ValraNix.API.Tests/Directory): Debian's slapd on 127.0.0.1:3389 (stubs/ldap/directory.ldif)
# and MariaDB on 127.0.0.1:3307 (database directory).
CLEANUP+=("sh stubs/ldap/stop.sh '$SERVERS/ldap'" "sh stubs/mariadb/stop.sh '$SERVERS/mariadb'")
sh stubs/ldap/start.sh "$SERVERS/ldap" 3389
sh stubs/mariadb/start.sh "$SERVERS/mariadb" 3307

# FTP and SFTP backup targets (tests/ValraNix.API.Tests/Admin): Debian's pyftpdlib and OpenSSH sshd (stubs/ftp).
export VALRANIX_TEST_FTP_DIR="$SERVERS/ftp" VALRANIX_TEST_FTP_PORT=2121 VALRANIX_TEST_SFTP_PORT=2222
CLEANUP+=("sh stubs/ftp/stop.sh '$SERVERS/ftp' >/dev/null")
sh stubs/ftp/start.sh "$VALRANIX_TEST_FTP_DIR" "$VALRANIX_TEST_FTP_PORT" "$VALRANIX_TEST_SFTP_PORT"

# CUCM area (tests/ValraNix.API.Tests/Cucm; LDAP departments use the slapd above): stand-ins for CUCM (AXL, UDS) on
# 18443, the Selvedex web REST service on 18080, the ApplicationKit REST service (HTTPS) on 1111 and the console
# server peer on 6789.
for standin in "cucm 18443" "selvedexweb 18080" "applicationkit 1111" "consolepeer 6789"; do
    set -- $standin
    sh "stubs/$1/start.sh" "$2" > "$SERVERS/$1.log" 2>&1 &
    CLEANUP+=("kill $! 2>/dev/null")
    for i in $(seq 1 50); do grep -q listening "$SERVERS/$1.log" && break; sleep 0.2; done
done

dotnet build ValraNix.sln
dotnet test ValraNix.sln --no-build
