#!/usr/bin/env bash
# The README's start command: builds the program and its stand-ins, sets up the CUPS PDF printer,
# starts the licence, support, update and network-printer stand-ins on 127.0.0.1, puts the
# SumatraPDF stand-in beside the exe, points the program at the stand-ins and runs it (under Xvfb
# when there is no display). The stand-ins stop with the program.
set -euo pipefail
cd "$(dirname "$0")/.."
for project in src/PelsaTor.csproj stubs/StandIns/StandIns.csproj stubs/SumatraPDF/SumatraPDF.csproj; do dotnet build "$project" -nologo -v q; done
bash stubs/setup-cups.sh
bin=src/bin/Debug/net48
cp stubs/SumatraPDF/bin/Debug/net48/SumatraPDF.exe "$bin/"
data=${STANDINS_DATA:-${TMPDIR:-/tmp}/pelsator-standins}
mkdir -p "$data"
standins=stubs/StandIns/bin/Debug/net48/StandIns.exe
mono "$standins" licence 8761 &
mono "$standins" support 8762 "$data/support" &
mono "$standins" updates 8763 stubs/feed &
mono "$standins" printer 9100 "$data/printer" &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
export PELSATOR_LICENSE_URL=http://127.0.0.1:8761 PELSATOR_SUPPORT_URL=http://127.0.0.1:8762 PELSATOR_UPDATE_URL=http://127.0.0.1:8763
if [ -n "${DISPLAY:-}" ]; then mono "$bin/PelsaTor.exe" "$@"; else xvfb-run -a mono "$bin/PelsaTor.exe" "$@"; fi
