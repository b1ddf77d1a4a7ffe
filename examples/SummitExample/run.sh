#!/usr/bin/env bash
# Runs SummitExample against the generator stand-in (stubs/GeneratorStandIn) over a socat
# pseudo-terminal pair, then stops what it started.
# Usage: bash examples/SummitExample/run.sh <kVp> <focal spot> <mAs> <mA>
set -euo pipefail
cd "$(dirname "$0")/../.."
dotnet build -nologo -v q stubs/GeneratorStandIn >/dev/null
dotnet build -nologo -v q examples/SummitExample >/dev/null

dir=$(mktemp -d)
stand_in=
socat pty,raw,echo=0,link="$dir/A" pty,raw,echo=0,link="$dir/B" &
socat=$!
trap '[ -n "$stand_in" ] && kill "$stand_in"; kill "$socat"; rm -rf "$dir"' EXIT
while [ ! -e "$dir/B" ]; do sleep 0.1; done

# The stand-in prints each packet it gets and sends into stand-in.log.
dotnet stubs/GeneratorStandIn/bin/Debug/net10.0/GeneratorStandIn.dll "$dir/B" > "$dir/stand-in.log" &
stand_in=$!
until grep -qs listening "$dir/stand-in.log"; do sleep 0.1; done

dotnet examples/SummitExample/bin/Debug/net10.0/SummitExample.dll "$dir/A" "$@"
