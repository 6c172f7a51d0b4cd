#!/usr/bin/env bash
# Builds everything and runs all tests under Mono (with Xvfb when no display is set).
set -euo pipefail
cd "$(dirname "$0")/.."
client=001_TordeVeldorvevelCAHelperWinClien
[ -f "$client/node_modules/jquery/package.json" ] || (cd "$client" && npm ci --no-audit --no-fund)
dotnet build CAHelper.sln -nologo -v q
export MONO_IOMAP=all LANG=C.UTF-8 PATH="$PWD/out/stubs:$PATH"
runner=out/tests/xunit.console.exe
xml=out/tests/results.xml
if [ -z "${DISPLAY:-}" ]; then
  set -- xvfb-run -a -s "-screen 0 1280x1024x24" mono "$runner" out/tests/CAHelper.Tests.dll -parallel none -xml "$xml" "$@"
else
  set -- mono "$runner" out/tests/CAHelper.Tests.dll -parallel none -xml "$xml" "$@"
fi
# A hung test must not take CI's whole time: the run is stopped after 20 minutes.
rm -f "$xml"; rc=0; timeout -k 30 1200 "$@" || rc=$?
if [ "$rc" -eq 124 ] || [ "$rc" -eq 137 ]; then
  echo "tests: the xunit run was stopped after 20 minutes: a test hangs" >&2
  exit "$rc"
fi
python3 - "$xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
print(f"{a.get('passed')} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed, {a.get('skipped')} skipped")
PY
exit $rc
