#!/usr/bin/env bash
# Builds the solution and runs the tests with the stand-ins they need (MongoDB stand-in on 127.0.0.1:27017).
set -euo pipefail
cd "$(dirname "$0")/.."
[ -d stubs/mongo/node_modules ] || (cd stubs/mongo && npm ci --no-audit --no-fund)
node stubs/mongo/server.mjs 27017 > /tmp/valranix-mongo-test.log 2>&1 &
MONGO_PID=$!
trap 'kill $MONGO_PID 2>/dev/null || true' EXIT
for i in $(seq 1 50); do grep -q listening /tmp/valranix-mongo-test.log && break; sleep 0.2; done
dotnet build ValraNix.sln
dotnet test ValraNix.sln --no-build
