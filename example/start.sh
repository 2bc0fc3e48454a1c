#!/usr/bin/env bash
# The README's start command: starts the stand-ins with the demo data, builds, then runs the jobs
# named on the command line once each, in order.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/start.sh
dotnet build BrilaTro.FromERP.YS.sln -v q -nologo
mono example/bin/Debug/net48/Example.exe "$@"
