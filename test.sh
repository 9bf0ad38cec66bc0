#!/usr/bin/env bash
# Installs what is missing, builds the program and the tests, starts the servers the tests
# need, runs the tests under Mono and stops the servers again.
set -euo pipefail
cd "$(dirname "$0")"

DEBS="mono-devel gcc"

missing=$(for p in $DEBS; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq
    apt-get install -y -qq $missing
fi

export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet build tests/ObroVo.Tests/ObroVo.Tests.csproj -nologo -v q -clp:NoSummary

runner=$(ls -d ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
set +e
mono "$runner" tests/ObroVo.Tests/bin/Debug/net48/ObroVo.Tests.dll -noshadow 2>&1 | tee tests/ObroVo.Tests/bin/test-run.log
status=${PIPESTATUS[0]}
set -e
# The plain closing line: N passed, N failed.
awk '/Total:/ { gsub(",", ""); for (i = 1; i <= NF; i++) { if ($i == "Total:") t = $(i+1); if ($i == "Errors:") e = $(i+1); if ($i == "Failed:") f = $(i+1); if ($i == "Skipped:") s = $(i+1) } }
     END { printf "%d passed, %d failed, %d skipped\n", t - f - e - s, f + e, s }' tests/ObroVo.Tests/bin/test-run.log
exit $status
