#!/usr/bin/env bash
# Stand-in for the exchange: certificates, trusted CA, /etc/hosts names, build and start on 127.0.0.1:443 (idempotent, as root).
set -euo pipefail
DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
cd "$DIR"
NAMES=(exchange.example exchange-api.exchange.example cloudflare.com www.ecb.europa.eu)
PIDFILE="$DIR/exchange.pid"
DLL="$DIR/bin/Release/net10.0/Exchange.dll"
export DOTNET_NOLOGO=1 DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_SKIP_FIRST_TIME_EXPERIENCE=1

[ "$(id -u)" = 0 ] || { echo "start.sh: run it as root" >&2; exit 1; }

# Tools: openssl, curl and update-ca-certificates; apt-get update only when the install needs it.
missing=()
command -v openssl >/dev/null || missing+=(openssl)
command -v curl >/dev/null || missing+=(curl)
command -v update-ca-certificates >/dev/null || missing+=(ca-certificates)
command -v setsid >/dev/null || missing+=(util-linux)
if [ ${#missing[@]} -gt 0 ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get install -y -qq "${missing[@]}" >/dev/null 2>&1 || { apt-get update -qq >/dev/null && apt-get install -y -qq "${missing[@]}" >/dev/null; }
fi

# A local CA, and a server certificate for the four names signed by it.
mkdir -p certs
if [ ! -s certs/ca.crt ] || [ ! -s certs/ca.key ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -sha256 -subj "/CN=Exchange stand-in local CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout certs/ca.key -out certs/ca.crt 2>/dev/null
  rm -f certs/server.crt
fi
SAN="$(printf 'DNS:%s,' "${NAMES[@]}")"; SAN="${SAN%,}"
if [ ! -s certs/server.crt ] || [ ! -s certs/server.key ] \
   || ! openssl verify -CAfile certs/ca.crt certs/server.crt >/dev/null 2>&1 \
   || ! openssl x509 -in certs/server.crt -noout -checkend 86400 >/dev/null \
   || [ "$(openssl x509 -in certs/server.crt -noout -ext subjectAltName 2>/dev/null | tail -n +2 | tr -d ' ')" != "$SAN" ]; then
  printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' "$SAN" > certs/server.ext
  openssl req -newkey rsa:2048 -nodes -subj "/CN=exchange.example" -keyout certs/server.key -out certs/server.csr 2>/dev/null
  openssl x509 -req -in certs/server.csr -CA certs/ca.crt -CAkey certs/ca.key -CAcreateserial -days 825 -sha256 \
    -extfile certs/server.ext -out certs/server.crt 2>/dev/null
fi

# Trust the CA system-wide (.NET on Linux reads /etc/ssl/certs).
if ! cmp -s certs/ca.crt /usr/local/share/ca-certificates/exchange-stand-in.crt; then
  mkdir -p /usr/local/share/ca-certificates
  cp certs/ca.crt /usr/local/share/ca-certificates/exchange-stand-in.crt
  update-ca-certificates >/dev/null 2>&1
fi

# The four names point at this machine.
for n in "${NAMES[@]}"; do
  grep -Eq "^[[:space:]]*127\.0\.0\.1[[:space:]](.*[[:space:]])?${n//./\\.}([[:space:]]|$)" /etc/hosts || echo "127.0.0.1 $n" >> /etc/hosts
done

answers() { curl -sf -o /dev/null --max-time 2 https://exchange.example/exchange; }

if [ -s "$PIDFILE" ] && kill -0 "$(cat "$PIDFILE")" 2>/dev/null; then
  echo "exchange stand-in already running (pid $(cat "$PIDFILE"))"
else
  rm -f "$PIDFILE"
  if ! dotnet build "$DIR/Exchange.csproj" -c Release -nologo -v q -clp:ErrorsOnly > build.log 2>&1; then
    cat build.log >&2; echo "start.sh: build failed" >&2; exit 1
  fi
  setsid -w nohup dotnet "$DLL" >> server.log 2>&1 < /dev/null &
  launched=$!
  for _ in $(seq 120); do
    answers && break
    if ! kill -0 "$launched" 2>/dev/null && [ ! -s "$PIDFILE" ]; then
      tail -n 20 server.log >&2; echo "start.sh: the server exited" >&2; exit 1
    fi
    sleep 0.5
  done
fi
if ! answers; then
  curl -sS -o /dev/null --max-time 2 https://exchange.example/exchange || true
  tail -n 20 server.log >&2; echo "start.sh: no answer from https://exchange.example" >&2; exit 1
fi
echo "exchange stand-in up on https://exchange.example (pid $(cat "$PIDFILE")); log: stubs/exchange/server.log"
echo "demo accounts:"
dotnet "$DLL" accounts
