#!/usr/bin/env bash
# The README's test command: builds everything and runs the tests (net48, under Mono).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet test BrilaTro.FromERP.YS.sln
