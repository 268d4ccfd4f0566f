#!/usr/bin/env bash
# Builds everything and runs every test: the Firebase stand-in runs for the tests, the tests run
# under Xvfb with a data folder of their own, and the stand-in stops after them.
set -euo pipefail
cd "$(dirname "$0")"
STANDIN_PORT=9398
source stubs/FirebaseStandIn/start-standin.sh
export POP_UPDATE_MANIFEST_URL=http://127.0.0.1:9397/latest.json
export XDG_DATA_HOME=$(mktemp -d)
xvfb-run -a dotnet test tests/Meldaza.Tests "$@"
