#!/usr/bin/env bash
# Stand-in host: lays out a working directory (default: run/ at the repository root) and starts the
# DNP3 configuration loader there.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
repo=$(cd "$here/../.." && pwd)
dir=$(realpath -m "${1:-$repo/run}")
"$here/layout.sh" "$dir"
dotnet build "$repo/DNP3ConfigLoader" -v q -nologo -o "$dir/.bin" -clp:ErrorsOnly
cd "$dir"
exec dotnet .bin/DNP3ConfigLoader.dll
