#!/usr/bin/env bash
# Builds the solution and runs all its tests on a clean checkout. Installs, when missing, the Debian
# packages that the tests' stand-in peers use.
set -euo pipefail
cd "$(dirname "$0")"

missing=()
command -v sqlite3 >/dev/null || missing+=(sqlite3)
command -v socat >/dev/null || missing+=(socat)
[ -x /usr/sbin/sshd ] || missing+=(openssh-server)
if ((${#missing[@]})); then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

log=$(mktemp)
trap 'rm -f "$log"' EXIT
status=0
dotnet test Gemstone.slnx 2>&1 | tee "$log" || status=$?

# One closing line for the whole solution, summed over the test projects.
awk -F'[:,]' '/(Passed|Failed)! +- Failed:/ { failed += $2; passed += $4 } END { printf "Tests: %d passed, %d failed\n", passed, failed }' "$log"
exit $status
