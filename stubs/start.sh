#!/bin/sh
# Starts the program under Mono on Xvfb: creates the stand-in databases beside the exe when they are
# missing, starts the stand-in update server (the sample file's download) and puts the Notepad
# stand-in on PATH.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
out=$root/bin/Debug/net48
[ -f "$out/EvoDemo.db" ] || sh "$root/stubs/db/create-db.sh" "$out"
python3 -m http.server 8765 --bind 127.0.0.1 --directory "$root/stubs/update-server" >/dev/null 2>&1 &
server=$!
trap 'kill $server' EXIT
# The layout export and the sample download write to the desktop folder, which Windows always has.
mkdir -p "$HOME/Desktop"
cd "$out"
export PATH="$root/stubs/bin:$PATH" MONO_IOMAP=all
# On the display given in DISPLAY (e.g. an Xvfb already running), else on a new Xvfb.
if [ -n "$DISPLAY" ]; then mono TalneZo.exe; else xvfb-run -a -s "-screen 0 1600x1000x24" mono TalneZo.exe; fi
