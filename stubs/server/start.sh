#!/bin/sh
# Starts the stand-in service (stubs/server/service.py) on https://localhost:PORT (default 8443):
# makes a self-signed certificate for localhost once and trusts it for Mono (cert-sync --user).
set -e
port="${1:-8443}"
dir="${DORTAZA_STUB_DIR:-${HOME}/.cache/dortaza-stub}"
mkdir -p "$dir"
if [ ! -f "$dir/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=localhost \
        -addext subjectAltName=DNS:localhost -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
    cert-sync --quiet --user "$dir/cert.pem"
fi
exec python3 "$(dirname "$0")/service.py" "$port" "$dir/cert.pem" "$dir/key.pem"
