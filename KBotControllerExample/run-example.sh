#!/usr/bin/env bash
# Runs the KBotController example against the board stand-in (stubs/KBotBoard) over a pseudo-terminal
# pair made by socat, then stops them. Needs the .NET SDK, Mono, gcc and socat.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
work=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null || true; rm -rf "$work"' EXIT

gcc -shared -fPIC -o "$work/ptyshim.so" "$root/stubs/ptyshim/ptyshim.c" -ldl
dotnet build -nologo -v q "$root/stubs/KBotBoard/KBotBoard.csproj" -o "$work/board"
dotnet build -nologo -v q "$root/KBotControllerExample/KBotControllerExample.csproj" -o "$work/example"

socat pty,raw,echo=0,link="$work/board.tty" pty,raw,echo=0,link="$work/kbot.tty" &
while [ ! -e "$work/board.tty" ] || [ ! -e "$work/kbot.tty" ]; do sleep 0.1; done
# Board's distances: IR left 30, IR center 40, IR right 50, ping left 100, ping center 120, ping right 140.
LD_PRELOAD="$work/ptyshim.so" mono "$work/board/KBotBoard.exe" "$work/board.tty" 30 40 50 100 120 140 &
sleep 1
LD_PRELOAD="$work/ptyshim.so" mono "$work/example/KBotControllerExample.exe" "$work/kbot.tty"
