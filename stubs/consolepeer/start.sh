#!/bin/sh
# Stand-in for the console server peer (TCP on 127.0.0.1). Usage: stubs/consolepeer/start.sh [PORT]   (default 6789)
exec python3 "$(cd "$(dirname "$0")" && pwd)/consolepeer_standin.py" "${1:-6789}"
