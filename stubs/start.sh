#!/bin/bash
# Starts the add-on (addon: runner.exe) or the module updater (updater [--noupdate|--safeupdate]:
# skill.adept.exe) from bin/ with the stand-ins: the portal stand-in on 127.0.0.1:$PORTAL_PORT (8089)
# serving bin/portal-data (a copy of stubs/Portal/data made on first use), the cmd.exe stand-in on
# PATH, MONO_IOMAP=all, under xvfb-run. The client stand-in reads its commands on stdin.
here=$(cd "$(dirname "$0")" && pwd)
bin="$here/../bin"
port=${PORTAL_PORT:-8089}
[ -d "$bin/portal-data" ] || cp -r "$here/Portal/data" "$bin/portal-data"
mono "$bin/Portal.exe" "$bin/portal-data" "$port" --wait >> "$bin/portal.log" &
portal=$!
trap 'kill $portal' EXIT
sleep 1
export PATH="$here/cmd:$PATH" MONO_IOMAP=all ADEPT_PORTAL_URL="http://127.0.0.1:$port/" ADEPT_TOKEN="${ADEPT_TOKEN:-demo-token}"
cd "$bin" || exit 1
case "$1" in
    updater) shift; set -- skill.adept.exe "$@" ;;
    *) set -- runner.exe console ;;
esac
# The pipe ends when the last process holding it does, so a restarted add-on keeps the display.
xvfb-run -a bash -c 'mono "$@" | cat' _ "$@"
