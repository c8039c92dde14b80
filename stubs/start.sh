#!/usr/bin/env bash
# Starts the program with its stand-ins: creates the three SQLite databases in data/ from the
# schema files when they are absent, serves the openXDA stand-in on loopback (port of the
# "openXDA" setting in src/App.config), builds the program and runs it under Mono.
set -e
cd "$(dirname "$0")/.."
mkdir -p data
[ -f data/systemSettings.db ] || cat stubs/Database/systemSettings.sql src/Schema.sql | sqlite3 data/systemSettings.db
[ -f data/itoaDB.db ] || sqlite3 data/itoaDB.db < stubs/Database/itoaDB.sql
[ -f data/pqData.db ] || sqlite3 data/pqData.db < stubs/Database/pqData.sql
python3 -m http.server 8988 --bind 127.0.0.1 --directory stubs/openXDA/server > /dev/null 2>&1 &
trap "kill $!" EXIT
dotnet build src/LSCVSReport.csproj -nologo -v q
mono src/bin/Debug/net48/LSCVSReport.exe
