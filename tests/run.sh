#!/usr/bin/env bash
# Builds everything and runs all tests, as root: the tests bring up the virtual serial link
# (/dev links) and the patient-manager stand-in themselves; the link is ended here.
set -euo pipefail
cd "$(dirname "$0")/.."
(cd stubs/patient-manager && npm ci --no-audit --no-fund --silent)
mkdir -p stubs/serial/build
gcc -shared -fPIC -o stubs/serial/build/libptyshim.so stubs/serial/ptyshim.c -ldl
trap 'bash stubs/serial/link.sh down > /dev/null' EXIT
LD_PRELOAD="$PWD/stubs/serial/build/libptyshim.so" dotnet test tests/Tests.csproj
