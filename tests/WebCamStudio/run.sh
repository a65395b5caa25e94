#!/usr/bin/env bash
# WebCam Studio's tests: builds the program (with its native stand-in engine, by gcc) and the tests, runs them
# with Mono under Xvfb, and ends with the line "N passed, N failed".
cd "$(dirname "$0")"
root=$(cd ../.. && pwd)
log=$(mktemp)
if ! dotnet build WebCamStudio.Tests.csproj -c Release -nologo >"$log" 2>&1; then
  cat "$log"; rm -f "$log"; echo "0 passed, 1 failed"; exit 1
fi
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
# No sound card under Xvfb: ALSA's null device stands in, or Mono's SoundPlayer never returns.
export ALSA_CONFIG_PATH="$root/stubs/iecCam/alsa-null.conf"
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  bin/Release/net48/WebCamStudio.Tests.dll -noshadow 2>&1 | tee "$log"
summary=$(grep -E 'Total: [0-9]+' "$log" | tail -n 1)
rm -f "$log"
total=$(echo "$summary" | sed -nE 's/.*Total: ([0-9]+).*/\1/p')
failed=$(echo "$summary" | sed -nE 's/.*Errors: ([0-9]+), Failed: ([0-9]+).*/\1 + \2/p')
skipped=$(echo "$summary" | sed -nE 's/.*Skipped: ([0-9]+).*/\1/p')
if [ -z "$total" ]; then echo "0 passed, 1 failed"; exit 1; fi
failed=$((failed))
echo "$((total - failed - skipped)) passed, $failed failed"
[ "$failed" = 0 ]
