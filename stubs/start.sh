#!/usr/bin/env bash
# Starts this machine's stand-ins, each only if it is not already up:
#   PostgreSQL 15 (a cluster in a temporary folder, on 127.0.0.1:55432), which stores the data;
#   stubs/SqlServer, the SQL Server stand-in (TDS on 127.0.0.1:1433), with db/main.sql and the demo
#   rows of example/demo.sql loaded into WMS and db/middle.sql with example/demo-middle.sql into YSMiddle;
#   stubs/YsApi, the YS open API's replacement (HTTP on 127.0.0.1:8089), serving example/ys-data.json.
set -euo pipefail
cd "$(dirname "$0")/.."
PG=/usr/lib/postgresql/15/bin
PGDIR=${TMPDIR:-/tmp}/brilatro-pg
LOGS=${TMPDIR:-/tmp}

up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_up() { for _ in $(seq 1 120); do up "$1" && return 0; sleep 0.5; done; echo "port $1 did not come up" >&2; return 1; }
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

if ! up 55432; then
    if [ ! -d "$PGDIR/data" ]; then
        mkdir -p "$PGDIR"
        [ "$(id -u)" = 0 ] && chown postgres "$PGDIR"
        as_pg "$PG/initdb" -D "$PGDIR/data" -U postgres --auth=trust -E UTF8 --locale=C.UTF-8 >/dev/null
    fi
    as_pg "$PG/pg_ctl" -D "$PGDIR/data" -o "-p 55432 -k $PGDIR -c listen_addresses=127.0.0.1" -l "$PGDIR/log" start >/dev/null
    wait_up 55432
    as_pg "$PG/psql" -h 127.0.0.1 -p 55432 -U postgres -tAc "SELECT 1 FROM pg_database WHERE datname='sqlserver'" | grep -q 1 \
        || as_pg "$PG/createdb" -h 127.0.0.1 -p 55432 -U postgres sqlserver
fi

dotnet build stubs/SqlServer/SqlServer.csproj -v q -nologo >/dev/null
dotnet build stubs/YsApi/YsApi.csproj -v q -nologo >/dev/null
SQLSERVER="dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll"

if ! up 1433; then
    nohup $SQLSERVER 1433 > "$LOGS/brilatro-sqlserver.log" 2>&1 &
    wait_up 1433
fi
for db in WMS:main YSMiddle:middle; do
    if ! as_pg "$PG/psql" -h 127.0.0.1 -p 55432 -U postgres -d sqlserver -tAc "SELECT 1 FROM pg_namespace WHERE nspname=lower('${db%%:*}')" | grep -q 1; then
        $SQLSERVER load "${db%%:*}" "db/${db##*:}.sql"
        if [ "${db%%:*}" = WMS ]; then $SQLSERVER load WMS example/demo.sql; else $SQLSERVER load YSMiddle example/demo-middle.sql; fi
    fi
done

if ! up 8089; then
    nohup dotnet stubs/YsApi/bin/Debug/net10.0/YsApi.dll 8089 example/ys-data.json > "$LOGS/brilatro-ysapi.log" 2>&1 &
    wait_up 8089
fi
