#!/usr/bin/env bash
# Starts the ValraNix API with the stand-ins it needs, from a clean checkout: the MongoDB stand-in on
# 127.0.0.1:27017 first, the stand-ins for CUCM (18443), the Selvedex web service (18080), ApplicationKit (1111)
# and the console server peer (6789), then the program on 127.0.0.1:5005 (working folder: its output folder).
# Ctrl+C stops the program; the stand-ins are stopped with it.
set -euo pipefail
cd "$(dirname "$0")"
[ -d stubs/mongo/node_modules ] || (cd stubs/mongo && npm ci --no-audit --no-fund)
PIDS=()
trap 'kill "${PIDS[@]}" 2>/dev/null || true' EXIT
node stubs/mongo/server.mjs 27017 &
PIDS+=($!)
for standin in "cucm 18443" "selvedexweb 18080" "applicationkit 1111" "consolepeer 6789"; do
    set -- $standin
    sh "stubs/$1/start.sh" "$2" &
    PIDS+=($!)
done
dotnet run --project src/ValraNix.API.csproj
