#!/usr/bin/env bash
# Stand-in for the IR transmitter board: builds stubs/IRBoard and puts it behind a pseudo-terminal
# at LINK (made by socat, Debian package socat), which ircmd then opens as its serial port.
# Usage: stubs/irboard.sh LINK
set -e
[ $# -eq 1 ] || { echo "Usage: stubs/irboard.sh LINK" >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/IRBoard" -o "$here/IRBoard/bin/out" -v q -nologo >&2
exec socat pty,rawer,link="$1" EXEC:"dotnet $here/IRBoard/bin/out/IRBoard.dll"
