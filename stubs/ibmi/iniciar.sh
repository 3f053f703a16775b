#!/usr/bin/env bash
# Stand-in for the IBM i (AS/400): starts a PostgreSQL 15 server with the objects of ibmi.sql,
# reached through the SharpSeries.Data stand-in, and TCP listeners on 127.0.0.1 at 449 (server
# mapper) and 8471 (database server), the ports IbmiSpoolSource.ProbarAsync probes; socat hands
# them on to PostgreSQL. Needs the Debian packages postgresql and socat; runs as root; safe to
# run twice. Returns when everything listens, then prints the settings the service must use.
set -euo pipefail

DIR_SCRIPT="$(cd "$(dirname "$0")" && pwd)"
BIN=/usr/lib/postgresql/15/bin
RAIZ=/tmp/ibmi-pg
DATOS="$RAIZ/datos"
PUERTO=5433
USUARIO=ibmi
CLAVE=ibmi
BASE=ibmi

escucha() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

mkdir -p "$RAIZ"
chown postgres:postgres "$RAIZ"

if [ ! -f "$DATOS/PG_VERSION" ]; then
    runuser -u postgres -- "$BIN/initdb" -D "$DATOS" -E UTF8 --locale=C.UTF-8 \
        --auth-local=peer --auth-host=scram-sha-256 > "$RAIZ/initdb.log"
fi

if ! runuser -u postgres -- "$BIN/pg_ctl" -D "$DATOS" status > /dev/null 2>&1; then
    runuser -u postgres -- "$BIN/pg_ctl" -D "$DATOS" -l "$RAIZ/postgres.log" -w start \
        -o "-c listen_addresses=127.0.0.1 -c port=$PUERTO -c unix_socket_directories=$RAIZ"
fi

psql_pg() { runuser -u postgres -- "$BIN/psql" -h "$RAIZ" -p "$PUERTO" -v ON_ERROR_STOP=1 -qAt "$@"; }

if [ -z "$(psql_pg -d postgres -c "SELECT 1 FROM pg_roles WHERE rolname = '$USUARIO'")" ]; then
    psql_pg -d postgres -c "CREATE ROLE $USUARIO LOGIN PASSWORD '$CLAVE'"
fi
if [ -z "$(psql_pg -d postgres -c "SELECT 1 FROM pg_database WHERE datname = '$BASE'")" ]; then
    psql_pg -d postgres -c "CREATE DATABASE $BASE OWNER $USUARIO"
fi
PGPASSWORD="$CLAVE" PGOPTIONS="-c client_min_messages=warning" "$BIN/psql" -h 127.0.0.1 -p "$PUERTO" -U "$USUARIO" -d "$BASE" \
    -v ON_ERROR_STOP=1 -q -f "$DIR_SCRIPT/ibmi.sql"

for p in 449 8471; do
    if ! escucha "$p"; then
        setsid socat "TCP-LISTEN:$p,bind=127.0.0.1,reuseaddr,fork" "TCP:127.0.0.1:$PUERTO" \
            > "$RAIZ/socat-$p.log" 2>&1 < /dev/null &
    fi
done
for _ in $(seq 50); do
    escucha 449 && escucha 8471 && break
    sleep 0.2
done
escucha 449 && escucha 8471

cat <<EOF
IBM i stand-in ready (PostgreSQL 15 on 127.0.0.1:$PUERTO, database $BASE; ports 449 and 8471 listen).
AS/400 settings: Sistema=127.0.0.1  Puerto=8471  Usuario=$USUARIO  Clave=$CLAVE  Controlador=Integrado
                 OpcionesAdicionales=Port=$PUERTO;Database=$BASE
EOF
