#!/usr/bin/env bash
# Starts the program from source with its stand-ins for what cannot be had on this machine.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
export PATH="$root/stubs/bin:$PATH"
export PYTHONPATH="$root/stubs/python${PYTHONPATH:+:$PYTHONPATH}"
. "$root/stubs/cloud/start.sh"

# The product's web backend: stubs/backend/server.py on a free loopback port; the EXIT trap of stubs/cloud/start.sh
# stops it with the cloud servers when the program exits.
coproc BACKEND { exec python3 "$root/stubs/backend/server.py" 0; }
cloud_pids="$cloud_pids $BACKEND_PID"
read -r backend_port <&"${BACKEND[0]}"
export LORRINO_BACKEND_URL="http://127.0.0.1:$backend_port"

dotnet run --project "$root/001_Lorrino/src/Lorrino.csproj" -- "$@"
