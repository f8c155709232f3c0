#!/usr/bin/env bash
# The README's test command: builds everything and runs the tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/setup-cups.sh
xvfb-run -a dotnet test tests/PelsaTor.Tests.csproj
