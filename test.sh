#!/usr/bin/env bash
# Builds the library and runs its tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet test tests/Beltaro.BlocoX.Tests
