#!/usr/bin/env bash
# Stand-in for a Steam install with Garry's Mod, for runs and tests here.
# Lays out a Steam folder (steamapps/libraryfolders.vdf, steamapps/common/GarrysMod,
# steamapps/workshop/content/4000) and records it where Mono keeps
# HKEY_CURRENT_USER\Software\Valve\Steam (SteamPath), under $HOME/.mono/registry.
#     bash stubs/steam-install.sh <steam folder>
set -euo pipefail
steam=$(mkdir -p "$1" && cd "$1" && pwd)
mkdir -p "$steam/steamapps/common/GarrysMod/garrysmod" "$steam/steamapps/common/GarrysMod/bin/win64" \
         "$steam/steamapps/workshop/content/4000"
cat > "$steam/steamapps/libraryfolders.vdf" <<VDF
"libraryfolders"
{
	"0"
	{
		"path"		"$steam"
		"apps"
		{
			"4000"		"0"
		}
	}
}
VDF
reg="$HOME/.mono/registry/CurrentUser/software/valve/steam"
mkdir -p "$reg"
printf '<values>\n<value name="SteamPath"\ntype="string">%s</value>\n</values>\n' "$steam" > "$reg/values.xml"
