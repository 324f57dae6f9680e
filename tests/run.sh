#!/usr/bin/env bash
# Builds the solution and runs the tests. Unless JALNOVEL_TEST_SERVER holds a connection string
# (server only, no Database part), a throwaway MariaDB is started on 127.0.0.1 from its own data
# folder and stopped afterwards. The tests (re)create the `jalnovel` database on that server.
set -euo pipefail
cd "$(dirname "$0")/.."
export PATH="$PATH:/usr/sbin"
dotnet build JalnoVel.sln
if [ -z "${JALNOVEL_TEST_SERVER:-}" ]; then
  data=$(mktemp -d)
  port=3399
  while (echo >/dev/tcp/127.0.0.1/$port) 2>/dev/null; do port=$((port + 1)); done
  mariadb-install-db --no-defaults --datadir="$data/db" --auth-root-authentication-method=normal >"$data/install.log" 2>&1
  mariadbd --no-defaults --datadir="$data/db" --socket="$data/sock" --port="$port" --bind-address=127.0.0.1 \
    --user="$(id -un)" >"$data/server.log" 2>&1 &
  server=$!
  trap 'kill $server; wait $server 2>/dev/null; rm -rf "$data"' EXIT
  for i in $(seq 60); do mariadb-admin --no-defaults -S "$data/sock" -uroot ping >/dev/null 2>&1 && break; sleep 0.5; done
  mariadb-admin --no-defaults -S "$data/sock" -uroot ping >/dev/null || { cat "$data/server.log"; exit 1; }
  export JALNOVEL_TEST_SERVER="Server=127.0.0.1;Port=$port;Uid=root;Pwd="
fi
dotnet test tests/JalnoVel.Tests/JalnoVel.Tests.csproj --no-build "$@"
