#!/usr/bin/env bash
# Builds the program, the stand-in server and the tests, then runs the tests with the xunit
# console runner under Mono, inside Xvfb when there is no display. Ends with "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build stubs/StandIn/StandIn.csproj -nologo -v q || exit 1
dotnet build tests/MyDataDocs.Tests/MyDataDocs.Tests.csproj -nologo -v q || exit 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
results=$(mktemp)
rm -rf "${TMPDIR:-/tmp}/mdd-tests"   # the data folders of the previous run
export MONO_IOMAP=all
run=(mono "$runner" tests/MyDataDocs.Tests/bin/Debug/net48/MyDataDocs.Tests.dll -noshadow -noappdomain -xml "$results" "$@")
if [ -z "${DISPLAY:-}" ]; then xvfb-run -a -s "-screen 0 1600x1000x24" "${run[@]}"; else "${run[@]}"; fi
code=$?
python3 - "$results" <<'PY' || code=1
import sys, xml.etree.ElementTree as ET
try:
    a = ET.parse(sys.argv[1]).getroot().find("assembly")
    passed, failed = int(a.get("passed")), int(a.get("failed")) + int(a.get("errors"))
except Exception:
    passed, failed = 0, 1
print(f"{passed} passed, {failed} failed")
sys.exit(1 if failed or not passed else 0)
PY
exit $code
