#!/usr/bin/env bash
# Starts the stand-in servers in the background unless they already listen: S3 (s3-server.js,
# 127.0.0.1:4568) and the portal's websocket (ws-server.js, 127.0.0.1:8765). Their output goes to
# s3-standin.log and ws-standin.log in the temp folder, where the tests read it.
cd "$(dirname "$0")" || exit 1
[ -d node_modules ] || npm install --no-audit --no-fund >/dev/null || exit 1
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
for server in s3:4568 ws:8765; do
  name=${server%:*} port=${server#*:}
  log="${TMPDIR:-/tmp}/$name-standin.log"
  listening "$port" || { nohup node "$name-server.js" > "$log" 2>&1 < /dev/null & }
  for i in $(seq 50); do listening "$port" && break; sleep 0.2; done
  listening "$port" || { echo "$name stand-in did not start:"; cat "$log"; exit 1; }
done
