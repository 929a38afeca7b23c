#!/usr/bin/env bash
# Builds the three programs and the stand-ins, then runs the tests under Mono and Xvfb with the
# stand-ins from stubs/ on PATH, as the README's start commands do.
set -eu -o pipefail
cd "$(dirname "$0")/.."
dotnet build Program.slnx -nologo -v q
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
export PATH="$PWD/stubs:$PATH" BROWSER="$PWD/stubs/browser" LD_PRELOAD="$PWD/stubs/bin/browser-handoff.so" MONO_IOMAP=all
# The output goes to a file, not a pipe, so that no process a test leaves behind can hold the run open.
output=tests/bin/test-output.txt
status=0
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net452/xunit.console.exe" tests/bin/Debug/net48/Program.Tests.dll "$@" >"$output" 2>&1 || status=$?
cat "$output"
awk -F'[:,] *' '/Total: / { print "tests: " $2 - $4 - $6 - $8 " passed, " $4 + $6 " failed, " $8 " skipped" }' "$output"
exit "$status"
