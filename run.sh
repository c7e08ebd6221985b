#!/usr/bin/env bash
# Builds the storage handler and serves it on http://127.0.0.1:8080/hyper/server/storage/
# (fastcgi-mono-server4 on 127.0.0.1:9000 behind nginx); stops both when nginx ends.
set -e
cd "$(dirname "$0")"
dotnet build src -nologo -v q
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 &
trap "kill $!" EXIT
nginx -p "$PWD" -c nginx.conf
