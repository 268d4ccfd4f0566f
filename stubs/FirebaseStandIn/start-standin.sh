# Sourced by start.sh and test.sh: builds and starts the Firebase stand-in on 127.0.0.1:$STANDIN_PORT,
# points the POP_FIREBASE_* settings at it, waits until it answers and stops it when the shell exits.
export STANDIN_PORT POP_FIREBASE_API_KEY=local-api-key POP_FIREBASE_PROJECT_ID=pop-local
dotnet build "$(dirname "${BASH_SOURCE[0]}")" -nologo -v q
dotnet "$(dirname "${BASH_SOURCE[0]}")/bin/Debug/net10.0/FirebaseStandIn.dll" > "${TMPDIR:-/tmp}/pop-standin-$STANDIN_PORT.log" 2>&1 &
STANDIN_PID=$!
trap 'kill $STANDIN_PID' EXIT
export POP_FIREBASE_AUTH_BASE_URL=http://127.0.0.1:$STANDIN_PORT/identitytoolkit/v1
export POP_FIREBASE_FIRESTORE_BASE_URL=http://127.0.0.1:$STANDIN_PORT/firestore/v1
for _ in $(seq 100); do (echo > /dev/tcp/127.0.0.1/$STANDIN_PORT) 2>/dev/null && break; sleep 0.2; done
