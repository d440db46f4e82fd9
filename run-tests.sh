#!/usr/bin/env bash
# Installs and starts Azurite (Azure Blob storage emulator) on 127.0.0.1:10000, builds and runs the
# tests against it, then stops the Azurite it started.
set -euo pipefail
cd "$(dirname "$0")"

npm ci --no-audit --no-fund
node_modules/.bin/azurite-blob --inMemoryPersistence --silent &
azurite_pid=$!
# Azurite does not exit promptly on SIGTERM or SIGINT.
trap 'kill -9 "$azurite_pid" 2>/dev/null || true' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/10000) 2>/dev/null; do
    kill -0 "$azurite_pid" 2>/dev/null || { echo "Azurite did not start." >&2; exit 1; }
    sleep 0.2
done

dotnet test tests
