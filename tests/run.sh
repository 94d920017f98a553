#!/bin/bash
# Builds and runs the tests against the stand-in feed (stubs/feed.py) with per-user folders in a
# temporary folder; ends with "N passed, N failed".
cd "$(dirname "$0")/.."
tmp=$(mktemp -d) port=8444 out=tests/bin/Release/net48
dotnet build tests -c Release -v q -nologo || exit 1
cp src/App.config $out/Launcher.Tests.exe.config
python3 stubs/feed.py configure $out/Launcher.Tests.exe.config $port
mkdir -p $tmp/feed
python3 stubs/feed.py serve $tmp/feed $port 2>/dev/null & server=$!
trap 'kill $server; rm -rf $tmp' EXIT
until (exec 3<>/dev/tcp/localhost/$port) 2>/dev/null; do sleep 0.2; done
FEED_DIR=$tmp/feed HOME=$tmp XDG_DATA_HOME=$tmp/data XDG_CONFIG_HOME=$tmp/config \
  mono ${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe \
  $out/Launcher.Tests.exe -noshadow -xml $tmp/results.xml
rc=$?
python3 -c 'import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).find("assembly"); print(a.get("passed"), "passed,", int(a.get("failed")) + int(a.get("errors")), "failed")' \
  $tmp/results.xml 2>/dev/null || echo "0 passed, 1 failed"
exit $rc
