#!/usr/bin/env bash
# ./run.sh test   installs what is missing, builds, starts MariaDB, the SQL Server stand-in and the site,
#                 runs the tests and stops what it started, passing on the tests' result
# ./run.sh start  the same up to the site on http://127.0.0.1:8080/, kept up until stopped (Ctrl+C)
set -e
cd "$(dirname "$0")"
[ "$1" = test ] || [ "$1" = start ] || { echo "usage: $0 test|start" >&2; exit 2; }
which fastcgi-mono-server4 nginx mariadbd > /dev/null ||
    { apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-fastcgi-server4 nginx-light mariadb-server; }
dotnet build src
dotnet build stubs/SqlServer
mkdir -p run
pids=()
stop()
{
    nginx -p "$PWD" -c "$PWD/conf/nginx.conf" -s stop 2> /dev/null || true
    kill "${pids[@]}" 2> /dev/null || true
    [ -z "$started" ] || service mariadb stop
}
trap stop EXIT
trap "exit 130" INT TERM
mariadb-admin ping > /dev/null 2>&1 || { service mariadb start; started=1; }
# The database, user and password that src/Web.config and tests/App.config name
mariadb -e "CREATE DATABASE IF NOT EXISTS plants; CREATE USER IF NOT EXISTS 'plants'@'localhost' IDENTIFIED BY 'plants'; GRANT ALL ON plants.* TO 'plants'@'localhost';"
mariadb plants < db/schema.sql
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll > run/sqlserver.log 2>&1 &
pids+=($!)
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 > run/site.log 2>&1 &
pids+=($!)
nginx -p "$PWD" -c "$PWD/conf/nginx.conf"
for i in $(seq 60); do
    curl -sf -o /dev/null http://127.0.0.1:8080/update.aspx?req=all && break
    sleep 1
done
if [ "$1" = test ]; then
    dotnet test tests
else
    echo "Serving http://127.0.0.1:8080/update.aspx and http://127.0.0.1:8080/Callback.aspx; Ctrl+C stops"
    wait
fi
