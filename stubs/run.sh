#!/usr/bin/env bash
# Starts a command with the stand-ins for Steam: a Steam install with Garry's Mod (steam-install.sh),
# Steam's web API (steam_web_api.py) and the Steam client (steam_api.c, loaded through the
# kernel32.c shim), then stops them again.
#     bash stubs/run.sh <command> [args...]
# GCFORGE_WORKSHOP   the folder that plays the Workshop (default: <stub home>/workshop)
# GCFORGE_STUB_HOME  where the Steam install goes (default: a new temporary folder); steam-install.sh
#                    records it in $HOME/.mono/registry
# GCFORGE_STEAM_RUNNING=0  Steam isn't running
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
stub=${GCFORGE_STUB_HOME:-$(mktemp -d)}
mkdir -p "$stub"
stub=$(cd "$stub" && pwd)
export GCFORGE_WORKSHOP=${GCFORGE_WORKSHOP:-$stub/workshop}
mkdir -p "$GCFORGE_WORKSHOP"
export GCFORGE_STEAM_ROOT=$stub/steam
bash "$here/steam-install.sh" "$GCFORGE_STEAM_ROOT"
gcc -shared -fPIC -o "$stub/libkernel32stub.so" "$here/kernel32.c" -ldl
gcc -shared -fPIC -o "$GCFORGE_STEAM_ROOT/steamapps/common/GarrysMod/bin/win64/steam_api64.dll" "$here/steam_api.c"

python3 "$here/steam_web_api.py" "$GCFORGE_WORKSHOP" > "$stub/port" &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 100); do [ -s "$stub/port" ] && break; sleep 0.05; done
export GCFORGE_STEAM_WEB_API=http://127.0.0.1:$(cat "$stub/port")
export LD_PRELOAD=$stub/libkernel32stub.so${LD_PRELOAD:+:$LD_PRELOAD}
set +e
"$@"
rc=$?
exit $rc
