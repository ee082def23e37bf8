#!/usr/bin/env bash
# Starts the stand-in ION device on a free port of 127.0.0.1 and runs the example against it.
set -euo pipefail
repo=$(cd "$(dirname "$0")/../.." && pwd)
dotnet build "$repo/stubs/IONDevice" -v q -nologo -o "$repo/stubs/IONDevice/bin/run" >/dev/null
exec 3< <(exec dotnet "$repo/stubs/IONDevice/bin/run/IONDevice.dll" --tcp 0)
device=$!
trap 'kill $device' EXIT
read -r _ _ address <&3
dotnet build "$repo/examples/IONExample" -v q -nologo >/dev/null
dotnet run --no-build --project "$repo/examples/IONExample" -- "server=$address; password=${1:-1234}"
