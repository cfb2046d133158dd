#!/usr/bin/env bash
# Builds everything, starts the stand-in microservice on 127.0.0.1:8085 and then the FrontHost example.
set -e
cd "$(dirname "$0")/.."
dotnet build Zavod.slnx -nologo -v q
mono stubs/ZavodMicroservice/bin/Debug/net48/ZavodMicroservice.exe http://127.0.0.1:8085/ > stubs/ZavodMicroservice/bin/microservice.log 2>&1 &
server=$!
trap 'kill $server' EXIT
sleep 1
mono examples/FrontHost/bin/Debug/net48/FrontHost.exe
