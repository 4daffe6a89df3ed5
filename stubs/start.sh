#!/usr/bin/env bash
# Starts the launcher window (built with -p:LocalBuild=true) against the stand-in update server, which publishes the
# stand-in Obtenix game (or the game folder $2) as release ${1:-1} on 127.0.0.1. Without a DISPLAY it starts Xvfb on :99.
set -e; cd "$(dirname "$0")/.."
for project in "Godtier.csproj -p:LocalBuild=true -o out/launcher" "stubs/UpdateServer.csproj -o out/server" "stubs/game/Obtenix.csproj -o out/game"; do dotnet build $project -v q -nologo; done
port=${GODTIER_STUB_PORT:-8765}; export GODTIER_HOME_ORIGIN=http://127.0.0.1:$port GODTIER_PUBLIC_ORIGIN=http://127.0.0.1:$port
mono out/server/UpdateServer.exe "${2:-out/game}" out/web "$port" "${1:-1}" > out/server.log & trap "kill $!" EXIT; sleep 3
if [ -z "${DISPLAY:-}" ]; then Xvfb :99 -screen 0 1400x800x24 & export DISPLAY=:99; sleep 1; fi
mono out/launcher/Godtier.exe
