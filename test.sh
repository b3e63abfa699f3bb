#!/usr/bin/env bash
# Builds every project of KBot.sln and runs its tests (Linux: .NET SDK, Mono, gcc, socat).
# The serial tests run over socat pseudo-terminals, which Mono's SerialPort opens only with the
# preload library built here from stubs/ptyshim.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p obj
gcc -shared -fPIC -o obj/ptyshim.so stubs/ptyshim/ptyshim.c -ldl
LD_PRELOAD="$PWD/obj/ptyshim.so" dotnet test KBot.sln
