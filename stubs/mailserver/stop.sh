#!/bin/bash
# Stand-in mail servers for tests and the README (not part of the program).
# Stops the dovecot and aiosmtpd that start.sh DATA_DIR started. Usage: stop.sh DATA_DIR
[ -n "$1" ] || { echo "usage: $0 DATA_DIR" >&2; exit 2; }
DATA=$1
for f in dovecot smtp; do
  if [ -f "$DATA/$f.pid" ]; then
    pid=$(cat "$DATA/$f.pid")
    kill "$pid" 2>/dev/null
    for i in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    kill -9 "$pid" 2>/dev/null
    rm -f "$DATA/$f.pid"
  fi
done
if [ -f "$DATA/rundir" ]; then
  run=$(cat "$DATA/rundir")
  case "$run" in /tmp/dovecot.*) rm -rf "$run" ;; esac
  rm -f "$DATA/rundir"
fi
exit 0
