#!/usr/bin/env bash
# Builds, starts the licence server stand-in on https://localhost:8443 (its log in
# .licence-server/server.log) and starts Crestron Home's stand-in with the driver, reading
# commands from standard input. The licence server stops when the host ends. Run as root: the
# driver uses the processor's licence folders.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ZalviZo.slnx -v q -nologo </dev/null >/dev/null
source stubs/LicenceServer/serve.sh
mkdir -p .licence-server
trap 'kill ${LICENCE_SERVER_PID:-} 2>/dev/null; wait' EXIT
start_licence_server 8443 .licence-server >.licence-server/server.log 2>&1
# The setting that points the licence check at the stand-in, not at CyteVo's address.
for dir in /ftp/.config/sysdata/cache /temp/sysdata/cache; do
    mkdir -p "$dir" && printf https://localhost:8443 >"$dir/ix_c3d5.dat"
done
dotnet stubs/CrestronHome/bin/Debug/net10.0/CrestronHome.dll src/bin/Debug/net10.0/ZalviZo.dll
