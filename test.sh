#!/usr/bin/env bash
# Builds everything, starts the site and the SQL Server stand-in with start.sh, runs all the tests,
# then stops what start.sh started.
set -e
cd "$(dirname "$0")"
./start.sh &
trap 'kill $!' EXIT
for i in $(seq 120); do
    curl -sf -o /dev/null http://127.0.0.1:8080/MessageNew.ashx && break
    sleep 1
done
dotnet test tests/LiuYanban.Tests.csproj --no-build
