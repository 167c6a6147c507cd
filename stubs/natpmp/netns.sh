#!/usr/bin/env bash
# The stand-in home network for port forwarding (ValnoVik stubs/natpmp): a network namespace
# whose gateway is a NAT-PMP router (natpmp.py).  The program, or the test run, runs inside it.
#
#   netns.sh up       namespace valnovik-nat with a veth pair: vvnat-gw 10.77.0.1/24 here (the
#                     router, where natpmp.py answers on UDP 5351) and vvnat-lan 10.77.0.2/24
#                     inside (default route via 10.77.0.1); loopback up inside; relay.py makes
#                     127.0.0.1:443 inside reach the web stand-in outside (NATPMP_WEB_TARGET,
#                     default 127.0.0.1:443).
#   netns.sh down     stops both and removes the namespace.
#   netns.sh exec CMD...   runs CMD inside (same as: ip netns exec valnovik-nat CMD...).
# State (pids, logs, the mapping table the web stand-in's port checker reads): NATPMP_STATE,
# default /run/valnovik-natpmp.  Needs root (ip netns).
set -euo pipefail
DIR="$(cd "$(dirname "$0")" && pwd)"
NS=valnovik-nat
GW=10.77.0.1
LAN=10.77.0.2
STATE="${NATPMP_STATE:-/run/valnovik-natpmp}"
PUBLIC_IP="${NATPMP_PUBLIC_IP:-203.0.113.7}"
WEB_TARGET="${NATPMP_WEB_TARGET:-127.0.0.1:443}"

stop_pid() {
    local file="$STATE/$1.pid"
    if [ -s "$file" ] && kill -0 "$(cat "$file")" 2>/dev/null; then kill "$(cat "$file")" || true; fi
    rm -f "$file"
}

down() {
    stop_pid natpmp
    stop_pid relay
    ip netns del "$NS" 2>/dev/null || true
    ip link del vvnat-gw 2>/dev/null || true
}

up() {
    down
    mkdir -p "$STATE"
    ip netns add "$NS"
    ip link add vvnat-gw type veth peer name vvnat-lan
    ip link set vvnat-lan netns "$NS"
    ip addr add "$GW/24" dev vvnat-gw
    ip link set vvnat-gw up
    ip netns exec "$NS" ip link set lo up
    ip netns exec "$NS" ip addr add "$LAN/24" dev vvnat-lan
    ip netns exec "$NS" ip link set vvnat-lan up
    ip netns exec "$NS" ip route add default via "$GW"
    NATPMP_STATE="$STATE" nohup python3 -u "$DIR/natpmp.py" --listen "$GW" --public-ip "$PUBLIC_IP" >> "$STATE/natpmp.log" 2>&1 < /dev/null &
    echo $! > "$STATE/natpmp.pid"
    nohup python3 -u "$DIR/relay.py" "$NS" 127.0.0.1:443 "$WEB_TARGET" >> "$STATE/relay.log" 2>&1 < /dev/null &
    echo $! > "$STATE/relay.pid"
    for _ in $(seq 1 50); do
        if grep -q listening "$STATE/natpmp.log" 2>/dev/null && grep -q "\[relay\]" "$STATE/relay.log" 2>/dev/null; then
            echo "Namespace $NS up: router $GW (NAT-PMP, public address $PUBLIC_IP), this side $LAN; state $STATE"
            return 0
        fi
        sleep 0.1
    done
    echo "The NAT-PMP stand-in or the relay did not start; see $STATE/natpmp.log and $STATE/relay.log" >&2
    return 1
}

case "${1:-}" in
    up) up ;;
    down) down ;;
    exec) shift; exec ip netns exec "$NS" "$@" ;;
    *) echo "usage: $0 up|down|exec CMD..." >&2; exit 2 ;;
esac
