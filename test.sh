#!/usr/bin/env bash
# Installs what is missing, starts the services, builds everything and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
source ./services.sh
install_missing
start_services
# The tests' own database, made anew from create.sql on every run, behind its own stand-in on port 14331
pkill -f "SqlServer.dll --port 14331" || true
runuser -u postgres -- dropdb --if-exists chime_test
start_sqlserver 14331 chime_test
dotnet build Chime.sln -v q -clp:NoSummary
# The configuration wizard's test opens its Windows Forms dialog: give it a display
display=()
[ -n "${DISPLAY:-}" ] || display=(xvfb-run -a -s "-screen 0 1024x768x24")
set +e
"${display[@]}" dotnet test tests/Chime.Tests/Chime.Tests.csproj --no-build "$@" 2>&1 | tee /tmp/chime-test.log
status=${PIPESTATUS[0]}
set -e
# The plain closing line: N passed, N failed
grep -E "^(Passed|Failed)!" /tmp/chime-test.log | tail -1 | sed -E 's/.*Failed: *([0-9]+), Passed: *([0-9]+).*/\2 passed, \1 failed/'
exit $status
