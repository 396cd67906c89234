#!/usr/bin/env bash
# Starts the launcher as a player does: CyneTro.exe alone in a fresh game folder, pointed by
# updater.ini at the update server stand-in on 127.0.0.1, which serves the sample client.
# Usage: bash start.sh [GAME_FOLDER] [extra launcher arguments]; DISPLAY must be set.
set -euo pipefail
cd "$(dirname "$0")"
[ -f build/app/CyneTro.exe ] || bash build.sh
source env.sh
port=8470
game="${1:-$B/game-folder}"; shift || true
mono "$B/server/UpdateServer.exe" publish stubs/sample-client "$B/www" --port $port --game "$B/game/l2.exe"
mono "$B/server/UpdateServer.exe" serve "$B/www" --port $port &
server=$!
trap 'kill $server' EXIT
mkdir -p "$game"
cp "$B/app/CyneTro.exe" "$game/"
[ -f "$game/updater.ini" ] || echo "ConfigUrl=http://127.0.0.1:$port/config.xml" > "$game/updater.ini"
(cd "$game" && mono CyneTro.exe "$@")
