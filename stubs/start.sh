#!/bin/bash
# Starts the launcher on this machine against the stand-in feed (feed.py) and stand-in game (Game.cs).
# Usage: bash stubs/start.sh [RELEASE]   publishes RELEASE (default 1) first; run it with 2 for an update.
set -e
cd "$(dirname "$0")/.."
state=stubs/.state port=${FEED_PORT:-8443} release=${1:-1}
mkdir -p $state
dotnet build src -c Release -v q -nologo
mcs -out:$state/Game.exe stubs/Game.cs
echo "release $release data" > $state/Sternum.pck
python3 stubs/feed.py publish $state/feed "$release" V3 $state/Game.exe $state/Sternum.pck
python3 stubs/feed.py configure src/bin/Release/net48/Launcher.exe.config $port
python3 stubs/feed.py serve $state/feed $port & server=$!
trap 'kill $server' EXIT
until (exec 3<>/dev/tcp/localhost/$port) 2>/dev/null; do sleep 0.2; done
mono src/bin/Release/net48/Launcher.exe
