#!/usr/bin/env bash
# Stops the web stand-in (ValnoVik stubs/web) started by start.sh: ends the process named in the
# pid file and removes the stand-in's block from /etc/hosts (unless --keep-hosts). The CA stays
# trusted and the state folder stays, so the next start reuses them.
# Run as root:  bash stubs/web/stop.sh [--keep-hosts]
set -uo pipefail

DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
STATE="${WEBSTUB_STATE:-$DIR/run}"
MARK_BEGIN="# BEGIN ValnoVik web stand-in"
MARK_END="# END ValnoVik web stand-in"

if [ -s "$STATE/server.pid" ]; then
    PID="$(cat "$STATE/server.pid")"
    if kill -0 "$PID" 2>/dev/null; then
        kill "$PID"
        for _ in $(seq 1 50); do
            kill -0 "$PID" 2>/dev/null || break
            sleep 0.1
        done
        kill -0 "$PID" 2>/dev/null && kill -9 "$PID"
        echo "Web stand-in stopped (pid $PID)."
    fi
    rm -f "$STATE/server.pid"
fi

if [ "${1:-}" != "--keep-hosts" ] && grep -qxF "$MARK_BEGIN" /etc/hosts 2>/dev/null; then
    TMP_HOSTS="$(mktemp)"
    awk -v b="$MARK_BEGIN" -v e="$MARK_END" '$0==b{skip=1;next} $0==e{skip=0;next} !skip' /etc/hosts > "$TMP_HOSTS"
    cat "$TMP_HOSTS" > /etc/hosts
    rm -f "$TMP_HOSTS"
fi
exit 0
