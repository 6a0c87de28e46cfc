#!/usr/bin/env bash
# Builds LiuYanban and serves it at http://127.0.0.1:8080/MessageNew.ashx: the SQL Server stand-in
# with the schema, fastcgi-mono-server4 serving src/, and nginx in front. Ctrl-C stops them all.
set -e
cd "$(dirname "$0")"
dotnet build LiuYanban.slnx -nologo -v q
mkdir -p obj/nginx
trap 'kill $(jobs -p) 2>/dev/null' EXIT
trap exit INT TERM
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll src/App_Data/LiuYan.sql 1433 &
fastcgi-mono-server4 /applications=/:"$PWD/src/" /socket=tcp:127.0.0.1:9000 &
nginx -c "$PWD/nginx.conf" -p "$PWD/obj/nginx/" &
wait -n
