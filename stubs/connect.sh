#!/bin/sh
# Starts AlnoMex Connect under Mono with the stand-in pad (stubs/stubpad.c) loaded in place of
# setupapi.dll, kernel32.dll and xinput1_4.dll. Needs an X display (Xvfb) and the build of README.
here=$(cd "$(dirname "$0")" && pwd)
export LD_PRELOAD="$here/bin/libstubpad.so${LD_PRELOAD:+:$LD_PRELOAD}"
export LD_LIBRARY_PATH="$here/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
exec mono "$here/../AlnoMexConnect/bin/Debug/net48/AlnoMexConnect.exe" "$@"
