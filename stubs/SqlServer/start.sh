#!/usr/bin/env bash
# Stand-in for SQL Server: starts the local PostgreSQL it runs on (Debian's cluster 15/main) when it is not
# running, makes the role it connects as over the Unix socket, then starts the stand-in in the background on
# 127.0.0.1:PORT (default 1433) with a fresh database loaded from src/DB, and waits until it listens.
# Usage: stubs/SqlServer/start.sh [PORT]     Stop: kill "$(cat /tmp/sqlserver-stub-PORT.pid)"
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-1433}
if ! command -v pg_ctlcluster >/dev/null; then
  apt-get update -qq && apt-get install -y -qq postgresql-15 >/dev/null
fi
pg_lsclusters -h | grep -q '^15 *main .*online' || pg_ctlcluster 15 main start
role=$(id -un)
su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname='$role'\"" | grep -q 1 \
  || su postgres -c "createuser -s '$role'"
pidfile=/tmp/sqlserver-stub-$port.pid
[ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null && sleep 1
dotnet build -v q -nologo "$here" >/dev/null
log=/tmp/sqlserver-stub-$port.log
nohup dotnet "$here/bin/Debug/net10.0/SqlServer.dll" --port "$port" --script "$here/../../src/DB/Store.sql" >"$log" 2>&1 &
echo $! >"$pidfile"
for i in $(seq 1 60); do
  grep -q listening "$log" && { echo "SQL Server stand-in on 127.0.0.1:$port"; exit 0; }
  kill -0 "$(cat "$pidfile")" 2>/dev/null || break
  sleep 1
done
cat "$log"; exit 1
