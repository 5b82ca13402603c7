#!/bin/sh
# Stand-in for Cisco CUCM (AXL SOAP, PerfMon SOAP, UDS REST over plain HTTP on 127.0.0.1).
# Usage: stubs/cucm/start.sh PORT [DATA_FILE]   (DATA_FILE defaults to data.json beside this script)
if [ -z "$1" ]; then
    echo "usage: $0 PORT [DATA_FILE]" >&2
    exit 2
fi
HERE=$(cd "$(dirname "$0")" && pwd)
exec python3 "$HERE/cucm_standin.py" "$1" "${2:-$HERE/data.json}"
