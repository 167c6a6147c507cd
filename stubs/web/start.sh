#!/usr/bin/env bash
# Starts the web stand-in (ValnoVik stubs/web): stands in for the fixed HTTPS hosts the program
# calls (cloud sign-in, Discord webhooks, Mojang, update feeds, GitHub releases; see server.py).
# Run as root:  bash stubs/web/start.sh        (stop with: bash stubs/web/stop.sh)
#  1. makes a local CA (kept in the state folder, made once) and a server certificate whose SANs
#     are every host name the server answers for (python3 server.py --hosts);
#  2. trusts the CA: /usr/local/share/ca-certificates + update-ca-certificates, then cert-sync
#     (Mono's machine store) when present;
#  3. maps the host names to 127.0.0.1 in /etc/hosts (one marked block, replaced on each run);
#  4. starts server.py in the background (pid file, log file) and waits until
#     https://api.relay.example/__health answers through the trusted certificate.
# Environment: WEBSTUB_STATE (state folder, default run/ beside this script: CA, certificate,
# server.pid, server.log, records, sessions), WEBSTUB_PORT (default 443).
set -euo pipefail

DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
STATE="${WEBSTUB_STATE:-$DIR/run}"
export WEBSTUB_STATE="$STATE"
PORT="${WEBSTUB_PORT:-443}"
CA_NAME="valnovik-stub-ca"
MARK_BEGIN="# BEGIN ValnoVik web stand-in"
MARK_END="# END ValnoVik web stand-in"

if [ "$(id -u)" -ne 0 ]; then
    echo "start.sh must run as root (it edits /etc/hosts and the trusted CA store)." >&2
    exit 1
fi
for tool in openssl python3 curl; do
    command -v "$tool" >/dev/null || { echo "start.sh needs $tool" >&2; exit 1; }
done

mkdir -p "$STATE"
bash "$DIR/stop.sh" --keep-hosts >/dev/null 2>&1 || true

mapfile -t HOSTS < <(python3 "$DIR/server.py" --hosts)

# 1. CA and server certificate.
if [ ! -s "$STATE/ca.key" ] || [ ! -s "$STATE/ca.crt" ]; then
    openssl req -x509 -new -nodes -newkey rsa:2048 -sha256 -days 3650 \
        -keyout "$STATE/ca.key" -out "$STATE/ca.crt" \
        -subj "/CN=ValnoVik stand-in local CA" \
        -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
fi
SAN=""
for h in "${HOSTS[@]}"; do SAN="${SAN:+$SAN,}DNS:$h"; done
cat > "$STATE/server.ext" <<EOF
basicConstraints=CA:FALSE
keyUsage=critical,digitalSignature,keyEncipherment
extendedKeyUsage=serverAuth
subjectAltName=$SAN
EOF
openssl req -new -nodes -newkey rsa:2048 -keyout "$STATE/server.key" -out "$STATE/server.csr" \
    -subj "/CN=${HOSTS[0]}" 2>/dev/null
openssl x509 -req -sha256 -days 365 -in "$STATE/server.csr" -CA "$STATE/ca.crt" -CAkey "$STATE/ca.key" \
    -CAcreateserial -out "$STATE/server.crt" -extfile "$STATE/server.ext" 2>/dev/null
chmod 600 "$STATE/ca.key" "$STATE/server.key"

# 2. Trust the CA (system store, then Mono's).
TRUSTED="/usr/local/share/ca-certificates/$CA_NAME.crt"
if ! cmp -s "$STATE/ca.crt" "$TRUSTED"; then
    mkdir -p /usr/local/share/ca-certificates
    cp "$STATE/ca.crt" "$TRUSTED"
    update-ca-certificates >/dev/null 2>&1 || update-ca-certificates
    if command -v cert-sync >/dev/null; then
        cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || echo "cert-sync failed; Mono may not trust the stand-in CA" >&2
    fi
fi

# 3. /etc/hosts block.
TMP_HOSTS="$(mktemp)"
awk -v b="$MARK_BEGIN" -v e="$MARK_END" '$0==b{skip=1;next} $0==e{skip=0;next} !skip' /etc/hosts > "$TMP_HOSTS"
{
    echo "$MARK_BEGIN"
    for h in "${HOSTS[@]}"; do echo "127.0.0.1 $h"; done
    echo "$MARK_END"
} >> "$TMP_HOSTS"
cat "$TMP_HOSTS" > /etc/hosts
rm -f "$TMP_HOSTS"

# 4. Start and wait.
cd "$DIR"
nohup python3 -u "$DIR/server.py" >> "$STATE/server.log" 2>&1 < /dev/null &
echo $! > "$STATE/server.pid"
URL="https://api.relay.example"
[ "$PORT" = "443" ] || URL="$URL:$PORT"
for _ in $(seq 1 100); do
    if curl -fsS --max-time 2 "$URL/__health" >/dev/null 2>&1; then
        echo "Web stand-in running (pid $(cat "$STATE/server.pid"), log $STATE/server.log), hosts:"
        printf '  %s\n' "${HOSTS[@]}"
        exit 0
    fi
    if ! kill -0 "$(cat "$STATE/server.pid")" 2>/dev/null; then
        echo "The web stand-in exited; see $STATE/server.log:" >&2
        tail -n 30 "$STATE/server.log" >&2
        exit 1
    fi
    sleep 0.3
done
echo "The web stand-in did not answer on $URL; see $STATE/server.log" >&2
exit 1
