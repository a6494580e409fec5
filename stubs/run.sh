#!/usr/bin/env bash
# Starts a head on the stand-in device: serves the local site and points the app's hosts at it.
# Usage: bash stubs/run.sh android|ios   (then type the device's input lines; `quit` ends)
set -euo pipefail
cd "$(dirname "$0")/.."
case "${1:-}" in
  android) project=002_AlviNoDroid/AlviNoDroid.csproj ;;
  ios) project=003_AlviNoiOS/AlviNoiOS.csproj ;;
  *) echo "usage: bash stubs/run.sh android|ios" >&2; exit 2 ;;
esac
dotnet build -v q --nologo "$project" >&2
coproc SITE { exec python3 stubs/site/serve.py; }
trap 'kill $SITE_PID 2>/dev/null || true' EXIT
read -r port <&"${SITE[0]}"
export DEVICE_HOSTS="${DEVICE_HOSTS:-peldato.com.cy=http://127.0.0.1:$port,portal.example=http://127.0.0.1:$port}"
dotnet run --no-build --project "$project"
