#!/usr/bin/env bash
# Stand-in for the exchange: stops the server that start.sh started, by its pid file.
DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
PIDFILE="$DIR/exchange.pid"
pid="$(cat "$PIDFILE" 2>/dev/null || true)"
if [ -n "$pid" ] && kill -0 "$pid" 2>/dev/null && grep -q "Exchange.dll" "/proc/$pid/cmdline" 2>/dev/null; then
  kill "$pid"
  for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
  kill -0 "$pid" 2>/dev/null && kill -9 "$pid"
  echo "exchange stand-in stopped (pid $pid)"
else
  echo "exchange stand-in not running"
fi
rm -f "$PIDFILE"
