#!/usr/bin/env bash
# Starts the stand-ins: PostgreSQL (Debian's package) with the database blocox recreated from schema.sql (and
# sample.sql with --sample), then the stubs program in the background: SQL Server over TDS on 127.0.0.1:1433 and
# the SEFAZ Bloco X web service on 127.0.0.1:8090. Its pid is written to stubs/stubs.pid, its output to stubs/stubs.log.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v pg_ctlcluster >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
versao=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
pg_lsclusters -h | grep -q "^$versao main" || pg_createcluster "$versao" main
pg_ctlcluster "$versao" main status >/dev/null || pg_ctlcluster "$versao" main start
until pg_isready -q -h 127.0.0.1; do sleep 1; done

[ -f stubs.pid ] && kill "$(cat stubs.pid)" 2>/dev/null || true
su postgres -c "psql -q -v ON_ERROR_STOP=1" <<'SQL'
DROP DATABASE IF EXISTS blocox WITH (FORCE);
DO $$ BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'blocox') THEN CREATE ROLE blocox LOGIN; END IF; END $$;
ALTER ROLE blocox PASSWORD 'blocox';
CREATE DATABASE blocox OWNER blocox;
ALTER DATABASE blocox SET search_path = dbo, public;
SQL
export PGPASSWORD=blocox
psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U blocox -d blocox -f schema.sql
if [ "${1:-}" = "--sample" ]; then
    psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U blocox -d blocox -f sample.sql
fi

if ! saida=$(dotnet build -nologo -v q -o bin/stubs Stubs.csproj 2>&1); then echo "$saida"; exit 1; fi
nohup dotnet bin/stubs/Stubs.dll > stubs.log 2>&1 &
echo $! > stubs.pid
for porta in "${TDS_PORT:-1433}" "${SEFAZ_PORT:-8090}"; do
    for _ in $(seq 60); do
        (exec 3<>"/dev/tcp/127.0.0.1/$porta") 2>/dev/null && break
        sleep 1
    done
done
