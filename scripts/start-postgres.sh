#!/usr/bin/env bash
# Starts PostgreSQL on 127.0.0.1:5432 (as the postgres user, which it requires) when nothing answers
# there, then creates the service's database and the mother database with the stand-in's tables.
# Can run again harmlessly.
set -euo pipefail
cd "$(dirname "$0")/.."
export PATH="$PATH:/usr/lib/postgresql/15/bin"
command -v initdb >/dev/null || { apt-get update -q && apt-get install -y -q postgresql; }
PGDATA="${PGDATA:-/var/tmp/bidding-tag-api-pg}"
if ! pg_isready -q -h 127.0.0.1 -p 5432; then
  mkdir -p "$PGDATA" && chown postgres "$PGDATA" && chmod 700 "$PGDATA"
  [ -f "$PGDATA/PG_VERSION" ] || runuser -u postgres -- initdb -D "$PGDATA" -U postgres -A trust >/dev/null
  runuser -u postgres -- pg_ctl -D "$PGDATA" -l "$PGDATA/server.log" -w \
    -o "-c listen_addresses=127.0.0.1 -p 5432 -k /tmp" start
fi
run_psql() { psql -h 127.0.0.1 -U postgres -v ON_ERROR_STOP=1 -q "$@"; }
for db in bidding_tag biding; do
  [ -n "$(run_psql -tAc "SELECT 1 FROM pg_database WHERE datname = '$db'")" ] || run_psql -c "CREATE DATABASE $db"
done
run_psql -d biding -f stubs/Biding.Database/mother.sql
