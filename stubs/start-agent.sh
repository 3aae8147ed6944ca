#!/usr/bin/env bash
# Starts the agent here: builds it and the libuser32.so stand-in (user32.c), then runs it under
# Mono on a virtual X display (Xvfb on :99 with the openbox window manager, unless DISPLAY names a
# running one) with the trayer tray host, which stands in for the Windows taskbar's notification area.
set -e
cd "$(dirname "$0")/.."
dotnet build src -c Release -o build/agent
gcc -shared -fPIC -o build/libuser32.so stubs/user32.c -lX11 -lXss -lXRes
export DISPLAY="${DISPLAY:-:99}"
if ! xdpyinfo >/dev/null 2>&1; then
    Xvfb "$DISPLAY" -screen 0 1280x800x24 &
    sleep 2
    openbox &
fi
pgrep -x trayer >/dev/null || trayer --edge top --align right --widthtype request --height 24 &
export LD_LIBRARY_PATH="$PWD/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
exec mono build/agent/HatarakiLog.Agent.exe
