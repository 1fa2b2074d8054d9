#!/bin/sh
# Part of the Microsoft.Data.SqlClient stand-in: prepares PostgreSQL to stand for SQL Server.
# Starts the cluster if needed, creates database "master" (master.sql), the SQL login
# ZAM_SQL_USER (default sa) with password ZAM_SQL_PASSWORD (default Haslo123!), a role for
# Windows authentication named like the OS user (ZAM_OS_USER, default the current user; member of
# the SQL login, no password: peer authentication on the local socket), and the Subiekt GT company
# database named by $1 (default DEMO) as a schema owned by the SQL login (company.sql). Idempotent.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
# One run at a time: parallel runs (test classes) clash on the shared catalog ("tuple concurrently updated").
exec 9<"$here/setup-db.sh"; flock 9
db=${1:-DEMO}
user=${ZAM_SQL_USER:-sa}
pass=${ZAM_SQL_PASSWORD:-Haslo123!}
osuser=${ZAM_OS_USER:-$(id -un)}
cluster=${ZAM_PG_CLUSTER:-15 main}

pg_lsclusters -h | awk -v c="$cluster" '$1" "$2 == c && $4 == "online" {f=1} END {exit !f}' \
  || pg_ctlcluster $cluster start 9<&-
if [ "$(id -u)" = 0 ]; then psql() { runuser -u postgres -- psql "$@"; }; fi
export PGOPTIONS="-c client_min_messages=warning"
q() { psql -X -q -v ON_ERROR_STOP=1 "$@"; }

q -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname = 'master'" | grep -q 1 \
  || q -d postgres -c "CREATE DATABASE master"
q -d master -f - < "$here/master.sql"
q -d master -v u="$user" -v p="$pass" -v o="$osuser" <<'SQL'
SELECT format('CREATE ROLE %I LOGIN', r) FROM unnest(ARRAY[:'u', :'o']) r
WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = r) \gexec
ALTER ROLE :"u" LOGIN PASSWORD :'p';
SELECT format('GRANT %I TO %I', :'u', :'o')
WHERE :'o' <> :'u' AND :'o' <> 'postgres' \gexec
SQL
q -d master -v db="$db" -v owner="$user" -f - < "$here/company.sql"
echo "master + schema $db ready: SQL login $user, Windows login $osuser (127.0.0.1:5432)"
