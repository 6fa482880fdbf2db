#!/bin/bash
# Builds FH_wsWMS and starts it: PostgreSQL with the database FH_ADS (loaded from db/ when it isn't there yet),
# the SQL Server stand-in (stubs/SqlServer), fastcgi-mono-server4 and nginx on http://127.0.0.1:8080/.
# Returns once the WSDL answers; what already runs is left running. Logs in /tmp/fh_wswms.
set -e
cd "$(dirname "$0")"
logs=/tmp/fh_wswms
mkdir -p $logs
dotnet build src --nologo -v q
dotnet build stubs/SqlServer --nologo -v q

pg_ctlcluster 15 main status >/dev/null || pg_ctlcluster 15 main start
sql() { runuser -u postgres -- psql -qAtX -v ON_ERROR_STOP=1 "$@"; }
user=$(grep -o 'User ID=[^;"]*' src/Web.config | cut -d= -f2)
password=$(grep -o 'Password=[^;"]*' src/Web.config | cut -d= -f2)
if [ -z "$(sql -c "SELECT 1 FROM pg_database WHERE datname = 'FH_ADS'")" ]; then
    [ -n "$(sql -c "SELECT 1 FROM pg_roles WHERE rolname = '$user'")" ] || sql -c "CREATE ROLE $user LOGIN PASSWORD '$password'"
    sql -c "CREATE DATABASE \"FH_ADS\" OWNER $user"
    sql -d FH_ADS -c "SET ROLE $user" -f - < db/FH_ADS.sql
fi

start() { pgrep -f "$1" >/dev/null || (setsid nohup "$@" >>$logs/$(basename $1).log 2>&1 &); }
start stubs/SqlServer/bin/SqlServer
start fastcgi-mono-server4 /applications=/:$PWD/src /socket=tcp:127.0.0.1:9000
[ -f $logs/nginx.pid ] && kill -0 "$(cat $logs/nginx.pid)" 2>/dev/null || nginx -p "$PWD" -c nginx.conf

for i in $(seq 60); do
    curl -sf 'http://127.0.0.1:8080/WebService1.asmx?wsdl' >/dev/null && exit 0
    sleep 1
done
echo "The service did not answer; see $logs" >&2
exit 1
