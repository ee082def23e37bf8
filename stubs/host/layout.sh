#!/usr/bin/env bash
# Stand-in host: lays out a working directory for the DNP3 configuration loader, keeping the
# database and CIM export that are already there so that a user's own export and later runs work on
# them; the config file, console and templates are refreshed. On Linux the
# program's fixed Windows paths are file names in its working directory: the config file is checked
# under the install path as a directory and read as one file whose name holds a doubled backslash,
# and the console is one file named as the program's console path.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
repo=$(cd "$here/../.." && pwd)
dir=${1:?usage: layout.sh DIR}
install='C:\Program Files\openPDC\'
config='openPDC.exe.config'

mkdir -p "$dir/$install"
cd "$dir"
cp "$here/host.config" "$install/$config"
ln -sfn "$install/$config" "$install\\$config"
cp "$here/console.sh" "${install}openPDCConsole.exe"
chmod +x "${install}openPDCConsole.exe"
rm -f console-commands.log
[ -e host.db ] || sqlite3 host.db < "$here/schema.sql"
rm -rf template && cp -r "$repo/DNP3ConfigLoader/template" template
[ -e DNP_openPDC_config_from_CIM.csv ] || cp "$here/cim-export.csv" DNP_openPDC_config_from_CIM.csv
