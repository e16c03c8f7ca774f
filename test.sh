#!/bin/bash
# Builds both programs and the engine stand-in, then runs the tests under Mono; the setup wizard's
# tests open real windows, so they run under Xvfb.
# Until the main app (001_IxterelApp) compiles, APP=false (the default for now) builds everything
# but the main app, and the setup's Payload.zip stays empty. APP=true builds all of Ixterel.sln.
set -euo pipefail
cd "$(dirname "$0")"
APP=${APP:-false}
if [ "$APP" = true ]; then
  dotnet build Ixterel.sln -nologo -v q
else
  # The test projects build the engine stand-in and the setup program as their references.
  for project in tests/AppTests/AppTests.csproj tests/SetupTests/SetupTests.csproj; do
    dotnet build "$project" -nologo -v q -p:WithApp=false
  done
fi
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
mono "$runner" tests/AppTests/bin/Debug/net48/AppTests.dll
timeout 600 xvfb-run -a -s "-screen 0 1280x900x24" mono "$runner" tests/SetupTests/bin/Debug/net48/SetupTests.dll
