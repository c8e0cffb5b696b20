#!/usr/bin/env bash
# Builds the site and starts, all on 127.0.0.1: MariaDB with db/, the CP receiver stub (its file run/cp.txt),
# fastcgi-mono-server4 and nginx in front of it; then prints the page's URL. Run it again to restart.
set -e
cd "$(dirname "$0")"
run=$PWD/run site=$PWD/src/ElleVia.WA
url=http://127.0.0.1:8090/app/edis/edisnsdlgatewayresponse.aspx
mkdir -p "$run" "$site/App_Data"
dotnet build "$site" -nologo -v q
mysqladmin ping >/dev/null 2>&1 || { (mysqld_safe --user=mysql >"$run/mariadb.log" 2>&1 &); sleep 1; }
for i in $(seq 30); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
mysql -e "CREATE DATABASE IF NOT EXISTS webadmin; CREATE USER IF NOT EXISTS webadmin@'127.0.0.1' IDENTIFIED BY 'webadmin';
GRANT ALL ON webadmin.* TO webadmin@'127.0.0.1';"
mysql webadmin <db/webadmin.sql
pkill -f 'stubs/cp_receiver.py|fastcgi-mono-server4|run/nginx.conf' || true
sleep 1
nohup python3 stubs/cp_receiver.py 8091 "$run/cp.txt" >"$run/cp_receiver.log" 2>&1 &
nohup fastcgi-mono-server4 /applications=/:"$site"/ /socket=tcp:127.0.0.1:9000 >"$run/fastcgi.log" 2>&1 &
sed "s|@RUN@|$run|g; s|@SITE@|$site|g" nginx.conf >"$run/nginx.conf"
nginx -c "$run/nginx.conf"
# the first request starts the application and compiles the page
for i in $(seq 120); do [ "$(curl -s -o /dev/null -w '%{http_code}' "$url")" = 200 ] && break; sleep 1; done
echo "$url"
