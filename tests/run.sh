#!/usr/bin/env bash
# The README's test command: builds every program and runs each test suite (tests/*/run.sh, each ending
# with a line "N passed, N failed"); ends with one line summing them all.
cd "$(dirname "$0")/.."
passed=0 failed=0 rc=0
for suite in tests/*/run.sh; do
  echo "== $suite"
  log=$(mktemp)
  bash "$suite" 2>&1 | tee "$log"
  [ "${PIPESTATUS[0]}" = 0 ] || rc=1
  line=$(grep -E '^[0-9]+ passed, [0-9]+ failed' "$log" | tail -n 1)
  [ -n "$line" ] || { echo "$suite: no result line"; rc=1; failed=$((failed + 1)); }
  passed=$((passed + $(echo "${line:-0 passed}" | sed -E 's/^([0-9]+) passed.*/\1/')))
  failed=$((failed + $(echo "${line:-0 passed, 0 failed}" | sed -E 's/.* ([0-9]+) failed.*/\1/')))
  rm -f "$log"
done
[ "$failed" = 0 ] || rc=1
echo "$passed passed, $failed failed"
exit $rc
