#!/usr/bin/env bash
# Builds the native stand-ins, starts the stand-in website and runs every test under Mono.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v mono >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete >/dev/null
fi
bash stubs/native/build.sh

# A home of its own, so tests never touch the user's settings, licence or registry; the package
# and SDK caches stay where they are.
export NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
export DOTNET_CLI_HOME="${DOTNET_CLI_HOME:-$HOME}"
HOME="$(mktemp -d)"
export HOME
site=""
trap '[ -n "$site" ] && kill "$site"; rm -rf "$HOME"' EXIT

# Mono sends gdi32.dll to libgdiplus by itself; this sends it to the stand-in instead.
mkdir -p "$HOME/.mono"
echo '<configuration><dllmap dll="gdi32.dll" target="libgdi32.so" os="!windows"/></configuration>' > "$HOME/.mono/config"
# The display DLLs, and no GPU driver: tests that want one add nvidia/ or amd/ for a run of their own.
export COLORTUNER_STUBS="$PWD/stubs/native/build"
export LD_LIBRARY_PATH="$COLORTUNER_STUBS${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

python3 stubs/website.py --port 0 --reports "$HOME/reports" > "$HOME/website.out" &
site=$!
for _ in $(seq 50); do [ -s "$HOME/website.out" ] && break; sleep 0.1; done
COLORTUNER_API="$(head -n 1 "$HOME/website.out")"
export COLORTUNER_API

dotnet test tests/ColorTuner.Tests "$@"
