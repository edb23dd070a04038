#!/usr/bin/env bash
# Builds, starts everything from a fresh deployed copy (scripts/start.sh), runs the test project against
# it, stops what it started and exits with the tests' result.
set -uo pipefail
cd "$(dirname "$0")/.."
export PORT=${PORT:-8080}
mkdir -p .run
dotnet build cyvaRa.sln -nologo -v q || exit 1
SKIP_BUILD=1 setsid scripts/start.sh > .run/test-site.log 2>&1 &
site=$!
trap 'kill -- -$site 2>/dev/null; wait $site 2>/dev/null' EXIT
for i in $(seq 1 120); do
  curl -s -o /dev/null "http://127.0.0.1:$PORT/Install/default.aspx" && break
  sleep 1
done
export CYVARA_URL="http://127.0.0.1:$PORT" CYVARA_SITE_DIR="$(pwd)/.run/site-$PORT/site"
dotnet test tests/cyvaRa.Tests --no-build -nologo
