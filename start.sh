#!/usr/bin/env bash
# Starts the program with its stand-ins on 127.0.0.1: the stand-in hosts (stubs/Hosts: APS controller, POA OpenAPI,
# YYY provider). Ports: APP_PORT (18080), APS_PORT (18081), POA_PORT (18082), YYY_PORT (18083).
# Usage: ./start.sh          start everything (state and logs in .run/)
#        ./start.sh stop     stop everything
set -e
cd "$(dirname "$0")"
run="$PWD/.run"
APS_PORT=${APS_PORT:-18081} POA_PORT=${POA_PORT:-18082} YYY_PORT=${YYY_PORT:-18083}

stop() {
  for pidfile in "$run"/*.pid; do
    [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null || true
    rm -f "$pidfile"
  done
}

wait_port() {
  for _ in $(seq 1 120); do
    curl -s -o /dev/null "http://127.0.0.1:$1/" && return 0
    sleep 0.5
  done
  echo "nothing answers on port $1" >&2
  return 1
}

stop
[ "$1" = "stop" ] && exit 0
mkdir -p "$run"

dotnet build stubs/Hosts -nologo -v q -o "$run/hosts" >/dev/null
nohup dotnet "$run/hosts/Hosts.dll" "$APS_PORT" "$POA_PORT" "$YYY_PORT" > "$run/hosts.log" 2>&1 &
echo $! > "$run/hosts.pid"
wait_port "$APS_PORT" && wait_port "$POA_PORT" && wait_port "$YYY_PORT"
