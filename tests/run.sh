#!/usr/bin/env bash
# Builds everything, starts the stand-ins (stubs/) on a fresh data folder with the db/ scripts,
# runs the tests, then stops the stand-ins.
set -e
cd "$(dirname "$0")/.."
dotnet build stubs
dotnet build tests
data=$(mktemp -d)
dotnet stubs/bin/Debug/net10.0/Stubs.dll "$data" AmbassadorProgram=db/AmbassadorProgram.sql AmbassadorProgramLogs=db/AmbassadorProgramLogs.sql &
stubs=$!
trap 'kill $stubs' EXIT
for i in $(seq 60); do (echo > /dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 1; done
STUBS_DATA="$data" dotnet test tests --no-build
