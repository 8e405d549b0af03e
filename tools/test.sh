#!/usr/bin/env bash
# Builds the library and runs every test: installs the FFmpeg 7 host once, puts stubs/ first on PATH.
set -euo pipefail
cd "$(dirname "$0")/.."
bash tools/ffmpeg-host.sh > /dev/null
export PATH="$PWD/stubs:$PATH"
dotnet test tests/Editing.Tests.csproj --nologo "$@"
