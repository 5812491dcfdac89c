#!/usr/bin/env bash
# Builds the plug-in and the host example, then runs the example: it loads the plug-in as the host does,
# lists its components and solves a Sun Path Calculator feeding a Sun Hour Analysis.
set -eo pipefail
cd "$(dirname "$0")"
dotnet build example/Example.csproj -c Release -nologo -v q
mono example/bin/Release/net48/Example.exe
