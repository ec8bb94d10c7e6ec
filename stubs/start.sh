#!/bin/sh
# Starts the watchdog in DIR (default run/), which setup.sh lays out when it is missing,
# with the stand-in wininet library and WININET_HOST (default 127.0.0.1:80).
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
dir=${1:-$root/run}
[ -d "$dir" ] || "$root/stubs/setup.sh" "$dir"
cd "$dir"
export LD_LIBRARY_PATH="$PWD${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export WININET_HOST="${WININET_HOST:-127.0.0.1:80}"
exec dotnet run --project "$root/src"
