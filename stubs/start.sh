#!/usr/bin/env bash
# Starts torvaBex against the stand-ins: builds the launcher and the stand-in forms, writes the stand-in
# update server's updateFiles/deploy/ (GF.SCM.Login, GF.SCM.Updater and torvaBex.exe with a fresh date, so the
# launcher updates itself and restarts), puts GF.SCM.Main.dll beside torvaBex.exe (what the real updater installs),
# serves stubs/site on 127.0.0.1:8080 and runs torvaBex.exe with this script's arguments.
set -e
cd "$(dirname "$0")/.."
dotnet build -v q -nologo stubs/GF.SCM.Login
dotnet build -v q -nologo stubs/GF.SCM.Updater
dotnet build -v q -nologo stubs/GF.SCM.Main
exe=$PWD/src/bin/Debug/net48/torvaBex.exe
deploy=stubs/site/updateFiles/deploy
mkdir -p $deploy
now=$(date +%Y-%m-%dT%H:%M:%S)
rows=
for f in stubs/GF.SCM.Login/bin/Debug/net48/GF.SCM.Login.dll stubs/GF.SCM.Updater/bin/Debug/net48/GF.SCM.Updater.dll "$exe"; do
    name=$(basename "$f")
    gzip -c "$f" > $deploy/$name.gz
    rows="$rows<File><FileName>$name</FileName><FilePath></FilePath><DateTimeLastModified>$now</DateTimeLastModified></File>"
done
echo "<RecentFileList>$rows</RecentFileList>" > $deploy/RecentFileList.xml
cp stubs/GF.SCM.Main/bin/Debug/net48/GF.SCM.Main.dll "$(dirname "$exe")"
python3 -m http.server --bind 127.0.0.1 8080 --directory stubs/site > /dev/null 2>&1 &
trap "kill $!" EXIT
sleep 1
mono "$exe" "$@"
# a self-update starts the launcher again: wait for that run too
while pgrep -f "mono $exe" > /dev/null; do sleep 1; done
