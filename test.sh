#!/usr/bin/env bash
# Builds the plug-in, the stand-ins and the tests, then runs the tests with xunit's console runner under Mono.
set -eo pipefail
cd "$(dirname "$0")"
dotnet build tests/WizardEmbreeUtils.Tests.csproj -c Release -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
# Windows Forms under Mono wants a display: give it a virtual one where xvfb-run is installed.
display=""
if [ -z "$DISPLAY" ] && command -v xvfb-run >/dev/null; then display="xvfb-run -a"; fi
$display mono "$runner" tests/bin/Release/net48/WizardEmbreeUtils.Tests.dll "$@"
