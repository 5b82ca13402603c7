#!/bin/sh
# Stand-in for the Selvedex web REST service (HTTP on 127.0.0.1). Usage: stubs/selvedexweb/start.sh [PORT]   (default 18080)
exec python3 "$(cd "$(dirname "$0")" && pwd)/selvedexweb_standin.py" "${1:-18080}"
