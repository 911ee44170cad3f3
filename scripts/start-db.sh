#!/usr/bin/env bash
# Starts the PostgreSQL server that stands in for SQL Server and loads the schema into its database.
# Settings: PRODUCE_DB_PORT (55432), PRODUCE_DB_DIR (/var/tmp/produce-pg-<port>), PRODUCE_DB_NAME (produce).
# Running it again leaves a running server and an existing database as they are.
set -euo pipefail
cd "$(dirname "$0")/.."
port="${PRODUCE_DB_PORT:-55432}"
dir="${PRODUCE_DB_DIR:-/var/tmp/produce-pg-$port}"
name="${PRODUCE_DB_NAME:-produce}"

bin=$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -n 1 || true)
if [ -z "$bin" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
    bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
fi

if ! "$bin/pg_isready" -q -h 127.0.0.1 -p "$port"; then
    if [ ! -f "$dir/PG_VERSION" ]; then
        mkdir -p "$dir"
        chown postgres "$dir"
        su postgres -c "'$bin/initdb' -D '$dir' -U postgres -A trust -E UTF8" >/dev/null
    fi
    su postgres -c "'$bin/pg_ctl' -D '$dir' -l '$dir/server.log' -o '-p $port -k /tmp -c listen_addresses=127.0.0.1' -w start" >/dev/null
fi

export PGOPTIONS="-c client_min_messages=warning"
psql=("$bin/psql" -h 127.0.0.1 -p "$port" -U postgres -v ON_ERROR_STOP=1 -q)
if [ -z "$("${psql[@]}" -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname='$name'")" ]; then
    "${psql[@]}" -d postgres -c "CREATE DATABASE \"$name\""
    for f in stubs/sql/*.sql src/sql/schema.sql; do
        "${psql[@]}" -d "$name" -f "$f"
    done
fi
echo "PostgreSQL on 127.0.0.1:$port, database $name"
