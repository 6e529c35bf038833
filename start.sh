#!/usr/bin/env bash
# Starts the services Chime needs, builds, then runs Chime.exe from out/.
set -euo pipefail
cd "$(dirname "$0")"
source ./services.sh
install_missing
start_services
dotnet build Chime.sln -v q -clp:NoSummary
cd out
sed -n 's:.*<\(BaseHttps\?Url\)>\(.*\)</.*:Chime serves \2 (\1):p' settings.xml
exec mono Chime.exe "$@"
