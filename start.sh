#!/usr/bin/env bash
# The start: builds, starts the check-IP stand-in and then the host with http_proxy pointing at
# it. Usage: ./start.sh [port]  (the server's port, 4296 unless given; CHECKIP_PORT, 8245 unless set)
set -e
cd "$(dirname "$0")"
checkip_port=${CHECKIP_PORT:-8245}
dotnet build host/Host.csproj -v q --nologo
dotnet build stubs/CheckIp/CheckIp.csproj -v q --nologo
dotnet stubs/CheckIp/bin/Debug/net10.0/CheckIp.dll "$checkip_port" &
checkip=$!
trap 'kill $checkip 2>/dev/null' EXIT
http_proxy=http://127.0.0.1:$checkip_port dotnet host/bin/Debug/net10.0/Host.dll "$@"
