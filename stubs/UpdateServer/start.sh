#!/usr/bin/env bash
# Stand-in for the Welmetia update server: makes updates.example resolve to 127.0.0.1, makes and
# trusts (system + Mono store) a self-signed certificate for it, builds and starts the server in
# the background, waits until it answers and prints its PID. Needs root.
#   start.sh [--version 9.9.9] [--bad-hash] [--port 443]   (re)start; args go to the server
#   start.sh stop                                          stop it
# State (certificate, installer, build, log, pid): $UPDATE_SERVER_STATE or /var/lib/welmetia-update-server.
set -euo pipefail
HOST=updates.example
DIR=$(cd "$(dirname "$0")" && pwd)
STATE=${UPDATE_SERVER_STATE:-/var/lib/welmetia-update-server}
mkdir -p "$STATE"

if [ -f "$STATE/server.pid" ]; then
  kill "$(cat "$STATE/server.pid")" 2>/dev/null && sleep 0.5 || true
  rm -f "$STATE/server.pid"
fi
[ "${1:-}" = stop ] && exit 0

PORT=443; prev=
for a in "$@"; do [ "$prev" = --port ] && PORT=$a; prev=$a; done

grep -qE "^127\.0\.0\.1[[:space:]]+$HOST([[:space:]]|$)" /etc/hosts || echo "127.0.0.1 $HOST" >> /etc/hosts

if [ ! -f "$STATE/cert.pem" ] || [ ! -f "$STATE/key.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$HOST" \
    -keyout "$STATE/key.pem" -out "$STATE/cert.pem" \
    -addext "basicConstraints=critical,CA:FALSE" -addext "subjectAltName=DNS:$HOST" \
    -addext "extendedKeyUsage=serverAuth" 2>/dev/null
fi
TRUSTED=/usr/local/share/ca-certificates/welmetia-update-server.crt
if ! cmp -s "$STATE/cert.pem" "$TRUSTED"; then
  cp "$STATE/cert.pem" "$TRUSTED"
  update-ca-certificates >/dev/null 2>&1
  # Mono's machine store (/usr/share/.mono), read whatever HOME is; Debian's hook may have done it already.
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null
fi

if [ ! -f "$STATE/WelmetiaKur.exe" ] || [ "$DIR/Installer.cs" -nt "$STATE/WelmetiaKur.exe" ]; then
  mcs -nologo -out:"$STATE/WelmetiaKur.exe" "$DIR/Installer.cs"
fi
DLL="$STATE/bin/UpdateServer.dll"
if [ ! -f "$DLL" ] || [ -n "$(find "$DIR/Program.cs" "$DIR/UpdateServer.csproj" -newer "$DLL")" ]; then
  dotnet build "$DIR/UpdateServer.csproj" -c Release -o "$STATE/bin" -nologo -v q >"$STATE/build.log" 2>&1 \
    || { cat "$STATE/build.log" >&2; exit 1; }
fi

setsid dotnet "$DLL" --cert "$STATE/cert.pem" --key "$STATE/key.pem" \
  --installer "$STATE/WelmetiaKur.exe" "$@" >"$STATE/server.log" 2>&1 < /dev/null &
PID=$!
echo "$PID" > "$STATE/server.pid"
for _ in $(seq 60); do
  if curl -sf -o /dev/null "https://$HOST:$PORT/indir/latest.json"; then echo "$PID"; exit 0; fi
  kill -0 "$PID" 2>/dev/null || break
  sleep 0.5
done
echo "update server stand-in did not answer; see $STATE/server.log" >&2
cat "$STATE/server.log" >&2
exit 1
