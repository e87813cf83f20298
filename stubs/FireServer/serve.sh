#!/usr/bin/env bash
# Starts the FIRE server stand-in as https://service.example on 127.0.0.1:443 in the background
# and prints its process id. Run as root: it adds a hosts line once and listens on port 443.
# It makes a certificate for service.example and has Mono trust it. Arguments are passed on to
# the stand-in as settings, for example --RequestLifetime=10 (seconds).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
grep -q ' service.example$' /etc/hosts || echo '127.0.0.1 service.example' >> /etc/hosts
mkdir -p "$here/bin"
if ! openssl x509 -checkend 86400 -noout -in "$here/bin/cert.pem" >/dev/null 2>&1; then
  openssl req -x509 -newkey rsa:2048 -nodes -keyout "$here/bin/key.pem" -out "$here/bin/cert.pem" -days 30 \
    -subj /CN=service.example -addext subjectAltName=DNS:service.example 2>/dev/null
fi
# Twice: for a new certificate whose subject Mono's BTLS store already holds, cert-sync adds the
# new one and then removes the old one, which has the same file name; the second run adds it again.
cert-sync --user "$here/bin/cert.pem" >/dev/null
cert-sync --user "$here/bin/cert.pem" >/dev/null
dotnet build -c Release "$here" >/dev/null
if (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; then echo "port 443 is already in use" >&2; exit 1; fi
dotnet "$here/bin/Release/net10.0/FireServer.dll" --urls https://127.0.0.1:443 \
  --Kestrel:Certificates:Default:Path="$here/bin/cert.pem" --Kestrel:Certificates:Default:KeyPath="$here/bin/key.pem" \
  "$@" >"$here/bin/server.log" 2>&1 &
echo $!
for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && exit 0; sleep 0.2; done
echo "the stand-in did not start; see $here/bin/server.log" >&2; exit 1
