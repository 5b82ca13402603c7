#!/usr/bin/env bash
# Builds the solution and runs the tests with the stand-ins they need (MongoDB stand-in on 127.0.0.1:27017).
set -euo pipefail
cd "$(dirname "$0")/.."
[ -d stubs/mongo/node_modules ] || (cd stubs/mongo && npm ci --no-audit --no-fund)
node stubs/mongo/server.mjs 27017 > /tmp/valranix-mongo-test.log 2>&1 &
MONGO_PID=$!
trap 'kill $MONGO_PID 2>/dev/null || true' EXIT
for i in $(seq 1 50); do grep -q listening /tmp/valranix-mongo-test.log && break; sleep 0.2; done
# --- FTP and SFTP backup targets for tests/ValraNix.API.Tests/Admin: Debian's pyftpdlib and OpenSSH sshd,
# started by stubs/ftp/start.sh (it installs them if missing) and stopped at the end.
export VALRANIX_TEST_FTP_DIR=/tmp/valranix-ftp-test VALRANIX_TEST_FTP_PORT=2121 VALRANIX_TEST_SFTP_PORT=2222
sh stubs/ftp/start.sh "$VALRANIX_TEST_FTP_DIR" "$VALRANIX_TEST_FTP_PORT" "$VALRANIX_TEST_SFTP_PORT"
trap 'kill $MONGO_PID 2>/dev/null || true; sh stubs/ftp/stop.sh "$VALRANIX_TEST_FTP_DIR" >/dev/null || true' EXIT
# ---
dotnet build ValraNix.sln
dotnet test ValraNix.sln --no-build
