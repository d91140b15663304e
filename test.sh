#!/usr/bin/env bash
# Builds everything, starts the licence server stand-in and runs the tests against it. The tests
# use the processor's licence folders (/ftp/.config/sysdata/cache and /temp/sysdata/cache), so
# run this as root.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ZalviZo.slnx
source stubs/LicenceServer/serve.sh
folder=$(mktemp -d)
trap 'kill ${LICENCE_SERVER_PID:-} 2>/dev/null; wait; rm -rf "$folder"' EXIT
start_licence_server 18443 "$folder"
# The setting that points the driver's licence check at this machine.
export LICENCE_SERVER=https://localhost:18443 LICENCE_SERVER_REPORTS="$folder/reports"
dotnet test ZalviZo.slnx --no-build
