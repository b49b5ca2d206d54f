#!/bin/bash
# Starts the stand-in services (stubs/services.py) for license-service.example and update.example:
# maps both hosts to 127.0.0.1 in /etc/hosts, makes a self-signed certificate for them that Mono
# trusts system-wide (cert-sync), and serves HTTPS on 127.0.0.1:443 in the background.
# Usage: bash stubs/start.sh [releases-folder]   (default: stubs/releases/). Needs root.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
releases=$(mkdir -p "${1:-$here/releases}" && cd "${1:-$here/releases}" && pwd)
state=/tmp/bd2-stubs
mkdir -p "$state"
for host in license-service.example update.example; do
  grep -q "[[:space:]]$host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done
if [ ! -s "$state/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=bd2-stubs" \
    -addext "subjectAltName=DNS:license-service.example,DNS:update.example" \
    -keyout "$state/key.pem" -out "$state/cert.pem" 2>/dev/null
fi
cert-sync "$state/cert.pem" > /dev/null
if [ -s "$state/pid" ]; then kill "$(cat "$state/pid")" 2>/dev/null || true; sleep 0.5; fi
nohup python3 "$here/services.py" --cert "$state/cert.pem" --key "$state/key.pem" \
  --releases "$releases" > "$state/log" 2>&1 &
echo $! > "$state/pid"
for _ in $(seq 50); do
  if (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; then echo "stand-ins up (releases: $releases)"; exit 0; fi
  sleep 0.2
done
echo "stand-ins did not start; see $state/log" >&2
exit 1
