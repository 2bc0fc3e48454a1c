#!/usr/bin/env bash
# The README's test command: starts the stand-ins (stubs/start.sh), loads db/ into the test databases
# WMSTEST and YSMIDTEST afresh, then builds everything and runs the tests (net48, under Mono).
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/start.sh
for db in WMSTEST:main YSMIDTEST:middle; do
    psql -q -h 127.0.0.1 -p 55432 -U postgres -d sqlserver -c "DROP SCHEMA IF EXISTS $(echo "${db%%:*}" | tr A-Z a-z) CASCADE"
    dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll load "${db%%:*}" "db/${db##*:}.sql"
done
dotnet test BrilaTro.FromERP.YS.sln
