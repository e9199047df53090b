#!/bin/bash
# The README's test command: builds the program and the tests, then runs the tests under Mono on Xvfb
# with xunit's console runner copied beside them (so the program's start folder is the tests' folder).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build TalneZo.csproj
dotnet build tests/TalneZo.Tests.csproj
out=tests/bin/Debug/net48
packages=$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: *//')
cp "$packages"/xunit.runner.console/2.9.3/tools/net48/* "$out"/
cd "$out"
MONO_IOMAP=all xvfb-run -a -s "-screen 0 1600x1000x24" mono xunit.console.exe TalneZo.Tests.dll -parallel none -noshadow "$@"
