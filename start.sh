#!/usr/bin/env bash
# Starts the ValraNix API with the stand-ins it needs, from a clean checkout: the MongoDB stand-in on
# 127.0.0.1:27017 first, then the program on 127.0.0.1:5005 (working folder: its output folder).
# Ctrl+C stops the program; the stand-ins are stopped with it.
set -euo pipefail
cd "$(dirname "$0")"
[ -d stubs/mongo/node_modules ] || (cd stubs/mongo && npm ci --no-audit --no-fund)
node stubs/mongo/server.mjs 27017 &
MONGO_PID=$!
trap 'kill $MONGO_PID 2>/dev/null || true' EXIT
dotnet run --project src/ValraNix.API.csproj
