#!/usr/bin/env bash
# Starts the stand-in SEL device on a free port of 127.0.0.1 and runs the example against it over
# telnet, logging in at levels 1 and 2.
set -euo pipefail
repo=$(cd "$(dirname "$0")/../.." && pwd)
dotnet build "$repo/stubs/SELDevice" -v q -nologo -o "$repo/stubs/SELDevice/bin/run" >/dev/null
exec 3< <(exec dotnet "$repo/stubs/SELDevice/bin/run/SELDevice.dll" --telnet 0)
device=$!
trap 'kill $device' EXIT
read -r _ _ address <&3
dotnet build "$repo/examples/SELExample" -v q -nologo >/dev/null
dotnet run --no-build --project "$repo/examples/SELExample" -- "hostname=${address%:*}; port=${address##*:}; passwordLevel1=OTTER; passwordLevel2=TAIL; timeout=5" "${@:-ID}"
