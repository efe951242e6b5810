#!/usr/bin/env bash
# Builds the whole solution and runs every test, on a clean checkout of a new machine.
# Needs root once, for trusting the stand-in service's certificate (setup-cert.sh).
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/ObneTixService/setup-cert.sh
dotnet build WELROVO.BIM.sln
dotnet test tests/WELROVO.BIM.Tests/WELROVO.BIM.Tests.csproj --no-build
