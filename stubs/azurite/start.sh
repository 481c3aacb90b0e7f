#!/usr/bin/env bash
# Starts Azurite (npm), the stand-in for the storage service: only its queue service, in the
# background on 127.0.0.1:10001, installing it first when missing. A server that already answers
# there is reused. The pid of a server this script starts is left in azurite.pid.
set -eu
cd "$(dirname "$0")"
answers() { (exec 3<>/dev/tcp/127.0.0.1/10001) 2>/dev/null; }
answers && exit 0
[ -x node_modules/.bin/azurite-queue ] || npm ci --no-audit --no-fund
nohup node_modules/.bin/azurite-queue --queueHost 127.0.0.1 --queuePort 10001 \
  --inMemoryPersistence --disableTelemetry --skipApiVersionCheck --silent > azurite.log 2>&1 &
echo $! > azurite.pid
for _ in $(seq 1 60); do
  answers && exit 0
  sleep 0.5
done
echo "Azurite did not answer on 127.0.0.1:10001; see stubs/azurite/azurite.log" >&2
exit 1
