#!/usr/bin/env bash
# Installs what is missing, builds everything and runs the tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
bash build.sh
source env.sh
runner="$(dotnet nuget locals global-packages --list | sed 's/^[^:]*: *//')xunit.runner.console/2.9.3/tools/net472"
# The tests get a home of their own: the desktop, the shortcuts and the explorer stand-in's log.
# Their temp folder lies beside build/t, so the game folders are not temporary wherever the
# checkout is (the launcher treats a folder under the temp folder as an unpacked archive).
export HOME="$B/home" EXPLORER_LOG="$B/home/explorer.log" TMPDIR="$B/tmp"
rm -rf "$B/home" "$B/t" "$B/tmp" && mkdir -p "$B/home/Desktop" "$B/t" "$B/tmp"
set +e
xvfb-run -a -s "-screen 0 1280x800x24" mono "$runner/xunit.console.exe" "$B/tests/CyneTro.Tests.dll" -parallel none -noshadow | tee "$B/tests.log"
rc=${PIPESTATUS[0]}
set -e
# The runner's summary as the plain closing line.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$B/tests.log" |
  while read -r total errors failed skipped; do echo "$((total - errors - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"; done
exit $rc
