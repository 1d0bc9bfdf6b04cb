#!/usr/bin/env bash
# Starts the capture service stand-in (its console stays here for typing) and the service under
# mono-service with the simulated devices. `quit` stops the service with SIGTERM, then the stand-in.
set -e
top=$(cd "$(dirname "$0")" && pwd)
dotnet build "$top/BleService.slnx" -v q -nologo >/dev/null
export CAPTURE_SERVICE_URL=${CAPTURE_SERVICE_URL:-http://localhost:18481}
export MONO_IOMAP=all
run=$(mktemp -d)
mkfifo "$run/console"
dotnet "$top/stubs/CaptureService/bin/Debug/net10.0/CaptureService.dll" < "$run/console" &
exec 3> "$run/console"
sleep 2
mono-service --no-daemon -l:"$run/service.lock" -d:"$top/BleService/bin/Debug/net48" BleService.exe > "$run/service.log" 2>&1 &
service=$!
echo "service log: $run/service.log"
while read -r line && [ "$line" != quit ]; do echo "$line" >&3; done
kill -TERM $service; wait $service || true
sleep 1; echo quit >&3; wait
