#!/bin/bash
# Start script: runs MicroInstaller.exe (or the given exe with its arguments, or any other
# command) under Mono with the stand-ins of this folder for Windows and the vendor's pieces.
# Settings: TEMP, PUBLIC, STATS_PORT (the stats stand-in's port).
here=$(cd "$(dirname "$0")" && pwd)
[ -n "$DISPLAY" ] || exec xvfb-run -a "$0" "$@"

export MONO_IOMAP=all
export TEMP=${TEMP:-/tmp/brilalix/temp}
export temp=$TEMP
export PUBLIC=${PUBLIC:-/tmp/brilalix/Public}
mkdir -p "$TEMP" "$PUBLIC/Desktop" "$here/lib"
for lib in shell32 HD-ShortcutHandler; do
    [ "$here/lib/lib$lib.so" -nt "$here/$lib.c" ] || gcc -shared -fPIC -o "$here/lib/lib$lib.so" "$here/$lib.c" || exit 1
done
export LD_LIBRARY_PATH=$here/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export PATH=$here/path:$PATH

case "$1" in
    ""|*.exe) ;;
    *) exec "$@" ;;
esac
exe=$(readlink -f "${1:-$here/../src/MicroInstaller/bin/Debug/net48/MicroInstaller.exe}")
[ $# -gt 0 ] && shift
port=${STATS_PORT:-8780}
sed -i "s|\"ChannelsUrl\" value=\"[^\"]*\"|\"ChannelsUrl\" value=\"http://127.0.0.1:$port\"|" "$exe.config"
if ! (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
    setsid python3 "$here/stats_server.py" "$port" "$TEMP/stats.log" > /dev/null 2>&1 &
    sleep 1
fi
exec mono "$exe" "$@"
