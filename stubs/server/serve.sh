#!/bin/sh
# Stand-in for the game's update server and its download host, on localhost:8080:
# serves the version data (version.json beside this script, or the file given second)
# and client.zip, the client stand-in packed as VALTAVO.exe and patcher/Patcher.exe.
# Usage: serve.sh [CLIENT_EXE [VERSION_JSON]]
set -e
here=$(cd "$(dirname "$0")" && pwd)
client=${1:-$here/../Client/bin/Debug/net48/Client.exe}
www=$(mktemp -d)
mkdir -p "$www/pack/patcher"
cp "$client" "$www/pack/VALTAVO.exe"
cp "$client" "$www/pack/patcher/Patcher.exe"
cp "${2:-$here/version.json}" "$www/version.json"
(cd "$www/pack" && python3 -m zipfile -c ../client.zip VALTAVO.exe patcher)
cd "$www"
exec python3 -m http.server 8080 --bind 127.0.0.1
