#!/usr/bin/env bash
# Makes sure Debian's PostgreSQL is installed and running with the development
# role, password and database, exports DBMS_CONNECTION, then runs its arguments.
set -euo pipefail

if ! dpkg -s postgresql >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi

version=$(ls /etc/postgresql | sort -n | tail -n 1)
if ! pg_ctlcluster "$version" main status >/dev/null 2>&1; then
    pg_ctlcluster "$version" main start
fi
pg_isready -q -h localhost -p 5432 -t 30

as_postgres() { runuser -u postgres -- "$@"; }
as_postgres psql -q -c "ALTER ROLE postgres WITH PASSWORD 'postgres'"
if [ "$(as_postgres psql -tAc "SELECT 1 FROM pg_database WHERE datname = 'erpapi'")" != "1" ]; then
    as_postgres createdb erpapi
fi

export DBMS_CONNECTION="${DBMS_CONNECTION:-Host=localhost;Port=5432;Database=erpapi;Username=postgres;Password=postgres}"
exec "$@"
