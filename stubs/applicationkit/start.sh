#!/bin/sh
# Stand-in for the ApplicationKit REST service (HTTPS on 127.0.0.1, self-signed certificate made once in a temp folder).
# Usage: stubs/applicationkit/start.sh [PORT] [VERSION]   (defaults: 1111, the port the code calls; 12-5_1)
HERE=$(cd "$(dirname "$0")" && pwd)
CERTS="${TMPDIR:-/tmp}/valranix-applicationkit-cert"
if [ ! -f "$CERTS/cert.pem" ]; then
    mkdir -p "$CERTS"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
        -keyout "$CERTS/key.pem" -out "$CERTS/cert.pem" >/dev/null 2>&1 || exit 1
fi
exec python3 "$HERE/applicationkit_standin.py" "${1:-1111}" "$CERTS/cert.pem" "$CERTS/key.pem" "${2:-12-5_1}"
