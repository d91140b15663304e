#!/usr/bin/env bash
# Builds everything and runs the tests. The tests use the processor's licence folders
# (/ftp/.config/sysdata/cache and /temp/sysdata/cache), so run this as root.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ZalviZo.slnx
dotnet test ZalviZo.slnx --no-build
