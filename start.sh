#!/usr/bin/env bash
# Builds and starts POP Punto de Venta under Mono, with the Firebase stand-in running beside it.
# Local login is the default; POP_FIREBASE_ENABLED=true chooses cloud login against the stand-in.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/meldaza/meldaza.csproj -nologo -v q
STANDIN_PORT=${STANDIN_PORT:-9399}
source stubs/FirebaseStandIn/start-standin.sh
mono src/meldaza/bin/Debug/net48/meldaza.exe
