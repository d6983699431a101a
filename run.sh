#!/usr/bin/env bash
# Starts PictureDis under Mono with its stand-ins (see README): builds what is missing, serves the
# update-server stand-in on 127.0.0.1, and, where there is no DISPLAY, runs under xvfb-run with
# trayer as the notification area. Arguments such as /tray are passed on.
set -u
cd "$(dirname "$0")"
make -s -C stubs/user32 && dotnet build -nologo -v q src/PictureDis.csproj > /dev/null || exit 1
export LD_LIBRARY_PATH="$PWD/stubs/user32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_WINFORMS_XIM_STYLE=disabled   # Mono's X input method crashes on some key events
python3 stubs/update-server/serve.py > /dev/null 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
if [ -z "${DISPLAY:-}" ]; then
  xvfb-run -a -s "-screen 0 1280x800x24" bash -c \
    'trayer --edge bottom --align right --widthtype request --height 24 > /dev/null 2>&1 & sleep 1; mono src/bin/Debug/net48/PictureDis.exe "$@"' _ "$@"
else
  mono src/bin/Debug/net48/PictureDis.exe "$@"
fi
