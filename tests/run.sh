#!/usr/bin/env bash
# Builds the solution and runs the tests with the stand-ins they need (MongoDB stand-in on 127.0.0.1:27017).
set -euo pipefail
cd "$(dirname "$0")/.."
[ -d stubs/mongo/node_modules ] || (cd stubs/mongo && npm ci --no-audit --no-fund)
node stubs/mongo/server.mjs 27017 > /tmp/valranix-mongo-test.log 2>&1 &
MONGO_PID=$!
trap 'kill $MONGO_PID 2>/dev/null || true' EXIT
for i in $(seq 1 50); do grep -q listening /tmp/valranix-mongo-test.log && break; sleep 0.2; done

# --- CUCM area (configurations, sync triggers, providers, devices, hunts, departments) ---
# Stand-ins: CUCM (AXL, UDS) on 18443, Selvedex web REST on 18080, ApplicationKit REST (HTTPS) on 1111, console
# server peer on 6789; and Debian's slapd on 3389 (installed by stubs/ldap/start.sh when missing) for LDAP
# departments. All stopped at the end.
CUCM_AREA_TMP=$(mktemp -d /tmp/valranix-cucm-area.XXXXXX)
sh stubs/cucm/start.sh 18443 > "$CUCM_AREA_TMP/cucm.log" 2>&1 & CUCM_AREA_PIDS="$!"
sh stubs/selvedexweb/start.sh 18080 > "$CUCM_AREA_TMP/selvedexweb.log" 2>&1 & CUCM_AREA_PIDS="$CUCM_AREA_PIDS $!"
sh stubs/applicationkit/start.sh 1111 > "$CUCM_AREA_TMP/applicationkit.log" 2>&1 & CUCM_AREA_PIDS="$CUCM_AREA_PIDS $!"
sh stubs/consolepeer/start.sh 6789 > "$CUCM_AREA_TMP/consolepeer.log" 2>&1 & CUCM_AREA_PIDS="$CUCM_AREA_PIDS $!"
sh stubs/ldap/start.sh "$CUCM_AREA_TMP/ldap" 3389 > "$CUCM_AREA_TMP/ldap.log" 2>&1
trap 'kill $MONGO_PID $CUCM_AREA_PIDS 2>/dev/null || true; sh stubs/ldap/stop.sh "$CUCM_AREA_TMP/ldap" >/dev/null 2>&1 || true; rm -rf "$CUCM_AREA_TMP"' EXIT
for log in cucm selvedexweb applicationkit consolepeer; do
    for i in $(seq 1 50); do grep -q listening "$CUCM_AREA_TMP/$log.log" && break; sleep 0.2; done
done
# --- end of the CUCM area ---
dotnet build ValraNix.sln
dotnet test ValraNix.sln --no-build
