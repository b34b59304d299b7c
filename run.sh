#!/usr/bin/env bash
# ./run.sh test: builds the solution and runs the tests.
# ./run.sh start [storage connection string [Service Bus connection string]]: starts the program.
# Either first starts Azurite on 127.0.0.1 when it isn't running, with azurite-no-content.js loaded and a
# keep-alive longer than Mono's 100 s, so that Mono never sends on a connection that Azurite has closed.
set -euo pipefail
cd "$(dirname "$0")"
azurite_up() { (exec 3<>/dev/tcp/127.0.0.1/10000 && exec 4<>/dev/tcp/127.0.0.1/10002) 2>/dev/null; }
if ! azurite_up; then
  NODE_OPTIONS="--require $PWD/azurite-no-content.js" azurite --silent --inMemoryPersistence --blobHost 127.0.0.1 --queueHost 127.0.0.1 --tableHost 127.0.0.1 --blobKeepAliveTimeout 300 --tableKeepAliveTimeout 300 > "${TMPDIR:-/tmp}/azurite.log" 2>&1 &
  for _ in $(seq 60); do azurite_up && break; sleep 1; done
fi
case "${1:-test}" in
  test) dotnet test ReportingAzure.slnx ;;
  start) shift; dotnet run --project start -- "$@" ;;
  *) echo "usage: ./run.sh test | start [storage [serviceBus]]" >&2; exit 2 ;;
esac
