#!/usr/bin/env bash
# Starts the stand-ins (stubs/up.sh), builds and runs the tests, then stops the stubs program.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/up.sh
export BLOCOX_URL="http://127.0.0.1:${SEFAZ_PORT:-8090}/"
trap 'kill "$(cat stubs/stubs.pid)" 2>/dev/null || true' EXIT
dotnet test tests/Beltaro.BlocoX.Tests
