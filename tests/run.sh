#!/usr/bin/env bash
# The test command: builds everything, starts the AI service stand-in (stubs/AiServiceStandIn),
# runs the tests through it with the user folders pointed at a temporary one, then stops it.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build SubtitleTranslator.sln
work=$(mktemp -d)
mkdir "$work/data" "$work/config"
trap 'kill "${standin:-}" 2>/dev/null || true; rm -rf "$work"' EXIT
dotnet stubs/AiServiceStandIn/bin/Debug/net10.0/AiServiceStandIn.dll "$work" test-key-1,test-key-2 &
standin=$!
for _ in $(seq 300); do [ -s "$work/port" ] && break; sleep 0.1; done
HTTPS_PROXY="http://127.0.0.1:$(cat "$work/port")" SSL_CERT_FILE="$work/ca.pem" \
XDG_DATA_HOME="$work/data" XDG_CONFIG_HOME="$work/config" \
  dotnet test SubtitleTranslator.sln --no-build
