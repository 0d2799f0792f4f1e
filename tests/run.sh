#!/bin/sh
# Builds the host and its tests, starts the stand-in service (a second one with 3-second pairing
# codes for expiry, a third whose pairing polls outlast the client's timeout), runs the tests under
# Xvfb and ends with "N passed, N failed".
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$root/tests/DortaZa.Tests/DortaZa.Tests.csproj" -nologo -v q
"$root/stubs/server/start.sh" 8443 >/dev/null 2>&1 &
main=$!
trap 'kill $main $short $slow 2>/dev/null || true' EXIT
# The first start makes and trusts the certificate; the others start once it is there.
sleep 3
STUB_PAIRING_TTL=3 "$root/stubs/server/start.sh" 8444 >/dev/null 2>&1 &
short=$!
STUB_POLL_DELAY=40 "$root/stubs/server/start.sh" 8445 >/dev/null 2>&1 &
slow=$!
sleep 1
export GARNEZA_RD_BASE_URL=https://localhost:8443 DORTAZA_STUB_SHORT_URL=https://localhost:8444 DORTAZA_STUB_SLOW_URL=https://localhost:8445
out="$root/tests/DortaZa.Tests/bin/Debug/net48"
status=0
xvfb-run -a -s "-screen 0 1280x800x24" mono "$(find ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48 -name xunit.console.exe)" \
    "$out/DortaZa.Tests.dll" -noshadow -xml "$out/results.xml" || status=$?
python3 - "$out/results.xml" <<'PY'
import sys, xml.etree.ElementTree as et
a = et.parse(sys.argv[1]).getroot().find("assembly")
print(f"{a.get('passed')} passed, {int(a.get('failed')) + int(a.get('errors') or 0)} failed")
PY
exit $status
