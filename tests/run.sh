#!/usr/bin/env bash
# Builds the solution and runs the tests with the stand-ins they need (MongoDB stand-in on 127.0.0.1:27017).
set -euo pipefail
cd "$(dirname "$0")/.."
[ -d stubs/mongo/node_modules ] || (cd stubs/mongo && npm ci --no-audit --no-fund)
node stubs/mongo/server.mjs 27017 > /tmp/valranix-mongo-test.log 2>&1 &
MONGO_PID=$!
trap 'kill $MONGO_PID 2>/dev/null || true' EXIT
for i in $(seq 1 50); do grep -q listening /tmp/valranix-mongo-test.log && break; sleep 0.2; done
# Directory tests (tests/ValraNix.API.Tests/Directory): Debian's slapd on 127.0.0.1:3389 (stubs/ldap/directory.ldif)
# and MariaDB on 127.0.0.1:3307 (database directory), in a throw-away folder; stopped at the end with the Mongo stand-in.
DIRECTORY_SERVERS=$(mktemp -d /tmp/valranix-test-directory.XXXXXX)
trap 'kill $MONGO_PID 2>/dev/null || true; sh stubs/ldap/stop.sh "$DIRECTORY_SERVERS/ldap"; sh stubs/mariadb/stop.sh "$DIRECTORY_SERVERS/mariadb"; rm -rf "$DIRECTORY_SERVERS"' EXIT
sh stubs/ldap/start.sh "$DIRECTORY_SERVERS/ldap" 3389
sh stubs/mariadb/start.sh "$DIRECTORY_SERVERS/mariadb" 3307
dotnet build ValraNix.sln
dotnet test ValraNix.sln --no-build
