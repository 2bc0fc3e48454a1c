#!/usr/bin/env bash
# The README's start command: builds, then runs the jobs named on the command line once each, in order.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build BrilaTro.FromERP.YS.sln -v q -nologo
mono example/bin/Debug/net48/Example.exe "$@"
