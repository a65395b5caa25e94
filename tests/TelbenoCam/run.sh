#!/usr/bin/env bash
# Builds Telbeno Cam with its stand-ins and these tests, then runs each test class (one file each) in a process of its own,
# since a started app stays in its process; a class that fails is run once more, as its timings on a loaded machine vary.
# The last line is "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
dotnet build TelbenoCam.Tests.csproj -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }
passed=0 failed=0
for file in $(grep -l '\[Fact' *.cs); do
  class=${file%.cs}
  for try in 1 2; do
    log=$(mktemp)
    dotnet test TelbenoCam.Tests.csproj --no-build -nologo --filter "FullyQualifiedName~TelbenoCam.Tests.$class." 2>&1 | tee "$log"
    sum=$(grep -Eo 'Failed: +[0-9]+, Passed: +[0-9]+' "$log" | tail -n 1 | tr -cs '0-9' ' ')
    rm -f "$log"
    read -r f p <<< "${sum:-1 0}"
    [ "$f" -eq 0 ] && [ "$p" -gt 0 ] && break
    [ "$try" = 1 ] && echo "== $class: $f failed; running it once more"
  done
  passed=$((passed + p)) failed=$((failed + f))
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] && [ "$passed" -gt 0 ]
