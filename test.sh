#!/bin/bash
# Builds every project (and the stand-ins in stubs/) and runs all tests under Mono.
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build All.slnx -nologo -v q
RUNNER=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
rm -f tests/bin/result.xml
set +e
# Without an AppDomain, so Mono does not abort unloading one while the servers' threads still run; the runner
# sits beside the tests so that their base directory stays tests/bin/Debug.
cp -n "$(dirname "$RUNNER")"/* tests/bin/Debug/
mono tests/bin/Debug/xunit.console.exe tests/bin/Debug/Tests.dll -noshadow -appdomains denied -xml tests/bin/result.xml "$@"
rc=$?
set -e
python3 - <<'PY'
import xml.etree.ElementTree as E
a = E.parse('tests/bin/result.xml').getroot().find('assembly')
print('%s passed, %s failed' % (a.get('passed'), int(a.get('failed')) + int(a.get('errors') or 0)))
PY
exit $rc
