#!/usr/bin/env bash
# Stops the stand-in AD directory (the slapd started by slapd-start.sh, found by its pid file).
# The data folder (LORDALIN_LDAP_DIR, default /tmp/lordalin-ldap) stays; the next start seeds it anew.
set -uo pipefail
DIR="${LORDALIN_LDAP_DIR:-/tmp/lordalin-ldap}"
PIDFILE="$DIR/slapd.pid"
[ -f "$PIDFILE" ] || { echo "stand-in slapd not running (no $PIDFILE)"; exit 0; }
PID="$(cat "$PIDFILE")"
if kill "$PID" 2>/dev/null; then
  for _ in $(seq 1 50); do kill -0 "$PID" 2>/dev/null || break; sleep 0.1; done
fi
rm -f "$PIDFILE"
echo "stand-in slapd stopped"
