#!/usr/bin/env bash
# Peldevik server stand-in (community learning API, licence endpoint that always refuses, update
# feed) on https://peldevik.example (127.0.0.1:443). Makes its certificate once, has the system
# and Mono trust it, maps peldevik.example to 127.0.0.1 in /etc/hosts, then runs in the foreground.
# Usage (as root): stubs/peldevik.sh [admin-key] [client-key] [updates-folder]
# Defaults: admin-test-key, client-test-key, /tmp/peldevik/updates (installers named
# TrackPixel-Setup-<version>.<extension>).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=/tmp/peldevik
mkdir -p "$state" "${3:-$state/updates}"
if [ ! -f "$state/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=peldevik.example" \
    -addext "subjectAltName=DNS:peldevik.example" -addext "basicConstraints=critical,CA:TRUE" \
    -keyout "$state/key.pem" -out "$state/cert.pem" 2>/dev/null
fi
if ! cmp -s "$state/cert.pem" /usr/local/share/ca-certificates/peldevik-example.crt; then
  cp "$state/cert.pem" /usr/local/share/ca-certificates/peldevik-example.crt
  update-ca-certificates > /dev/null
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
grep -q "peldevik.example" /etc/hosts || echo "127.0.0.1 peldevik.example" >> /etc/hosts
dotnet build "$here/PeldevikServer" -v quiet -nologo > /dev/null
exec dotnet "$here/PeldevikServer/bin/Debug/net10.0/PeldevikServer.dll" --cert "$state/cert.pem" --key "$state/key.pem" \
  --admin-key "${1:-admin-test-key}" --client-key "${2:-client-test-key}" --data "$state" --updates "${3:-$state/updates}"
