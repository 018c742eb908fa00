#!/usr/bin/env bash
# Builds the program and the stand-in server, starts the stand-in on loopback and the program
# pointed at it (MYDATADOCS_SERVICES), under Mono. The stand-in stops when the program ends.
set -uo pipefail
cd "$(dirname "$0")/.."
port=${PORT:-8790}
dotnet build src/MyDataDocs.csproj -nologo -v q || exit 1
dotnet build stubs/StandIn/StandIn.csproj -nologo -v q || exit 1
# SMTP on the standard ports, so the e-mail settings' presets (465 SSL, 587 STARTTLS) reach it.
dotnet stubs/StandIn/bin/Debug/net10.0/StandIn.dll --port "$port" --smtp-tls 465 --smtp-starttls 587 &
standin=$!
trap 'kill $standin 2>/dev/null' EXIT
sleep 1
export MYDATADOCS_SERVICES="http://127.0.0.1:$port/" MONO_IOMAP=all PATH="$PWD/stubs/bin:$PATH"
mono src/bin/Debug/net48/MyDataDocs.exe
