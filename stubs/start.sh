#!/usr/bin/env bash
# Installs what is missing and starts the stand-in servers on this machine:
# MariaDB in place of Oracle (loaded with oracle.sql), and the SQL Server stand-in in SqlServer/ on port 14330,
# backed by PostgreSQL (loaded with sqlserver.sql). Safe to run twice.
set -euo pipefail
cd "$(dirname "$0")"

missing=()
command -v mono >/dev/null || missing+=(mono-devel)
command -v mariadbd >/dev/null || missing+=(mariadb-server)
command -v pg_ctlcluster >/dev/null || missing+=(postgresql)
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}"
fi

mariadb-admin ping --silent >/dev/null 2>&1 || service mariadb start
mariadb < oracle.sql

pg_isready -q -h 127.0.0.1 || service postgresql start
for _ in $(seq 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
PGOPTIONS="-c client_min_messages=warning" runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 < sqlserver.sql

listening() { (echo > /dev/tcp/127.0.0.1/14330) 2>/dev/null; }
if ! listening; then
    dotnet build -v q -nologo SqlServer/SqlServerStub.csproj
    setsid nohup dotnet SqlServer/bin/Debug/net10.0/SqlServerStub.dll --port 14330 > /tmp/sqlserver-stub.log 2>&1 < /dev/null &
    for _ in $(seq 60); do listening && break; sleep 1; done
    listening || { cat /tmp/sqlserver-stub.log; exit 1; }
fi
