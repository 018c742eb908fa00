#!/usr/bin/env bash
# Builds the program, the stand-in server and the tests, then runs the tests with the xunit
# console runner under Mono, inside Xvfb when there is no display. Ends with "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build stubs/StandIn/StandIn.csproj -nologo -v q || exit 1
dotnet build tests/MyDataDocs.Tests/MyDataDocs.Tests.csproj -nologo -v q || exit 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
# This run's own folder, removed at its end: its temp files and a home of its own, so that nothing
# an earlier or a parallel run left (Mono's file dialog keeps its last folder in ~/.mono) reaches it.
work=$(mktemp -d "${TMPDIR:-/tmp}/mdd-tests.XXXXXX")
trap 'rm -rf "$work"' EXIT
export MYDATADOCS_STANDIN_CERT="${MYDATADOCS_STANDIN_CERT:-$HOME/.mydatadocs-standin/smtp.pfx}"
export HOME="$work/home" TMPDIR="$work" MONO_IOMAP=all
mkdir -p "$HOME"
results="$work/results.xml"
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
