#!/bin/bash
# Builds both programs and the engine stand-in, then runs the tests under Mono; the setup wizard's
# tests open real windows, so they run under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Ixterel.sln -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
mono "$runner" tests/AppTests/bin/Debug/net48/AppTests.dll
timeout 600 xvfb-run -a -s "-screen 0 1280x900x24" mono "$runner" tests/SetupTests/bin/Debug/net48/SetupTests.dll
