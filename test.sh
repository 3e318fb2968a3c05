#!/usr/bin/env bash
# Builds the whole solution and runs every test; starts the local PostgreSQL first when it is not running.
set -euo pipefail
cd "$(dirname "$0")"
if ! pg_isready -q -h localhost; then
  pg_ctlcluster "$(ls /usr/lib/postgresql | sort -n | tail -1)" main start
fi
dotnet test Melteria.Management.sln
