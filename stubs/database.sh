#!/bin/bash
# Stand-in for the King database (Sybase SQL Anywhere 17): MariaDB on 127.0.0.1:3307 with its own data
# folder (KING_DB_DATA, default /tmp/kingdb), the schema of schema.sql and the user dba / sql.
# Reached over unixODBC with ODBCSYSINI pointing at this folder (odbcinst.ini, odbc.ini).
# Usage: bash stubs/database.sh start|stop
set -e
here=$(cd "$(dirname "$0")" && pwd)
data=${KING_DB_DATA:-/tmp/kingdb}
case "$1" in
start)
    if [ ! -d "$data/db" ]; then
        mkdir -p "$data"
        mariadb-install-db --user=root --datadir="$data/db" --auth-root-authentication-method=normal > "$data/install.log"
    fi
    mariadbd --user=root --datadir="$data/db" --socket="$data/mysqld.sock" --pid-file="$data/mysqld.pid" \
        --bind-address=127.0.0.1 --port=3307 --lower-case-table-names=1 --log-error="$data/error.log" > "$data/server.log" 2>&1 &
    for i in $(seq 60); do
        mariadb-admin --socket="$data/mysqld.sock" -uroot ping > /dev/null 2>&1 && break
        sleep 1
    done
    mariadb --socket="$data/mysqld.sock" -uroot < "$here/schema.sql"
    echo "King database stand-in: 127.0.0.1:3307, DSN KingDataDigger_Demo (export ODBCSYSINI=$here)"
    ;;
stop)
    mariadb-admin --socket="$data/mysqld.sock" -uroot shutdown
    ;;
*)
    echo "Usage: $0 start|stop"
    exit 1
    ;;
esac
