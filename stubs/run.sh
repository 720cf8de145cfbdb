#!/bin/bash
# Runs a command against the local services: a real OpenStack Swift (swift-local.sh) and the stand-in of
# the Telmeria web service (telmeria_ws.py), both on 127.0.0.1, then stops both whatever happens.
# Installs Swift's Debian packages when they are missing. The command gets TELMERIA_WS_URL (the root of
# the Dispatcher URLs) and TELMERIA_WS_STATE (what the stand-in keeps).
# Usage: stubs/run.sh COMMAND [ARGS...]
set -e
HERE=$(dirname "$(realpath "$0")")
command -v swift-ring-builder >/dev/null && command -v memcached >/dev/null && command -v curl >/dev/null || {
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq \
    swift swift-proxy swift-account swift-container swift-object memcached curl >/dev/null; }
D=$(mktemp -d)
WS_PORT=${WS_PORT:-8090}
stop() {
  [ -n "$WS_PID" ] && kill $WS_PID 2>/dev/null
  bash "$HERE/swift-local.sh" "$D/swift" stop
  rm -rf "$D"
}
trap stop EXIT
bash "$HERE/swift-local.sh" "$D/swift"
export TELMERIA_WS_URL=http://127.0.0.1:$WS_PORT/ TELMERIA_WS_STATE=$D/ws-state.json
/usr/bin/python3 "$HERE/telmeria_ws.py" $WS_PORT 2>"$D/ws.log" & WS_PID=$!
for i in $(seq 100); do curl -so /dev/null -d session= "${TELMERIA_WS_URL}x" && break; sleep 0.1; done
set +e
"$@"
