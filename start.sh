#!/usr/bin/env bash
# Starts the retail stand-in on 127.0.0.1 and the app (stubs/Host) against it. Each line typed
# on standard input is a hardware scan. Settings: see README.
set -euo pipefail
cd "$(dirname "$0")"
port="${GALTATIA_RETAIL_PORT:-5080}"
export GALTATIA_API_URL="http://127.0.0.1:$port/"
dotnet build GaltaTia.sln -v q -nologo >/dev/null
dotnet stubs/RetailApi/bin/Debug/net10.0/RetailApi.dll --urls "http://127.0.0.1:$port" &
retail=$!
trap 'kill $retail 2>/dev/null' EXIT
for _ in $(seq 100); do
  curl -sf "${GALTATIA_API_URL}api/appversion" >/dev/null && break
  sleep 0.1
done
dotnet stubs/Host/bin/Debug/net10.0/Host.dll
