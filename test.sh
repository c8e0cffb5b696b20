#!/usr/bin/env bash
# Builds and starts everything (start.sh), then runs the tests against the running page.
set -o pipefail
cd "$(dirname "$0")"
./start.sh || exit 1
dotnet test tests/ElleVia.WA.Tests -nologo 2>&1 | tee run/test.log
rc=$?
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\),.*/\2 passed, \1 failed/p' run/test.log | tail -n 1
exit $rc
