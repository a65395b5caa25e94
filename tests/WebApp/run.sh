#!/usr/bin/env bash
# Builds the upload web app, its host example and these tests, then runs the tests with mono.
set -uo pipefail
cd "$(dirname "$0")/../.."
for p in src/WebCam/WebApp.csproj examples/WebHost/WebHost.csproj tests/WebApp/Tests.csproj; do
  dotnet build -nologo -v q "$p" > /tmp/webapp-build.log 2>&1 || { cat /tmp/webapp-build.log; echo "0 passed, 1 failed"; exit 1; }
done
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/WebApp/bin/Tests.dll | tee /tmp/webapp-tests.log
rc=${PIPESTATUS[0]}
sum=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' /tmp/webapp-tests.log | tail -n 1 | tr -cs '0-9' ' ')
read -r total errors failed skipped <<< "${sum:-0 1 0 0}"
echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed"
[ "$rc" -eq 0 ] && [ $((errors + failed)) -eq 0 ] && [ "$total" -gt 0 ]
