#!/usr/bin/env bash
# Builds Telbeno Cam with its stand-ins and these tests, runs them; the last line is "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
log=$(mktemp)
dotnet test TelbenoCam.Tests.csproj -nologo 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
sum=$(grep -Eo 'Failed: +[0-9]+, Passed: +[0-9]+' "$log" | tail -n 1 | tr -cs '0-9' ' ')
read -r failed passed <<< "${sum:-1 0}"
rm -f "$log"
[ "$rc" -eq 0 ] || [ "$failed" -gt 0 ] || failed=1
echo "$passed passed, $failed failed"
[ "$rc" -eq 0 ] && [ "$failed" -eq 0 ] && [ "$passed" -gt 0 ]
