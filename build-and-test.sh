#!/bin/bash
# Builds every part and runs all tests (see README.md).
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o stubs/GSMModem/ptyshim.so stubs/GSMModem/ptyshim.c -ldl
xbuild /nologo /verbosity:minimal SMSServer.sln
export MONO_IOMAP=all LD_PRELOAD=$PWD/stubs/GSMModem/ptyshim.so
cd Tests
status=0
xvfb-run -a nunit-console -nologo -noshadow bin/SMSServer.Tests.dll || status=$?
python3 - <<'PY'
import xml.etree.ElementTree as ET
r = ET.parse('TestResult.xml').getroot()
total, failed = int(r.get('total')), int(r.get('failures')) + int(r.get('errors'))
print('%d passed, %d failed' % (total - failed, failed))
PY
exit $status
