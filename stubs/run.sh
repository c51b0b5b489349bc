#!/usr/bin/env bash
# Starts the agent on a machine without a desktop or the services it watches: the desktop session
# (session.sh), the stand-ins config.example.json points at (OBS, Home Assistant, llama-swap, the
# Docker engine, adb), then the agent on a copy of that config. Stops the stand-ins when it ends.
#   bash stubs/run.sh [PORT]
set -euo pipefail
cd "$(dirname "$0")/.."
port="${1:-8765}"
work="$(mktemp -d)"
. stubs/session.sh
python3 stubs/obs/obs_stub.py --port 4455 --password example --scenes "Desk,Game" & pids=($!)
python3 stubs/homeassistant/ha.py stubs/example/homeassistant.json 8123 & pids+=($!)
python3 stubs/llamaswap/llamaswap.py stubs/example/llamaswap.json 8080 & pids+=($!)
python3 stubs/docker/docker_engine.py --socket "$work/docker.sock" --containers stubs/example/containers.json & pids+=($!)
trap 'kill "${pids[@]}" 2>/dev/null' EXIT
export DOCKER_HOST="unix://$work/docker.sock" PATH="$PWD/stubs/adb:$PATH"
cp stubs/config.example.json "$work/config.json"
dotnet run --project src -- --config "$work/config.json" --port "$port"
