#!/usr/bin/env bash
# Starts the program from source with its stand-ins for what cannot be had on this machine.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
export PATH="$root/stubs/bin:$PATH"
. "$root/stubs/cloud/start.sh"
dotnet run --project "$root/001_Lorrino/src/Lorrino.csproj" -- "$@"
