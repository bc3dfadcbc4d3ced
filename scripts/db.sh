#!/usr/bin/env bash
# Installs MariaDB from Debian's packages when it is missing, starts it, and gives it the database and
# user that host/appsettings.json names (ConnectionStrings:scmwms). Table names are case-insensitive
# (lower_case_table_names=1), as the code's SQL names tables in upper case. --fresh drops the database
# first, so that the host's start creates the schema anew.
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
if ! command -v mysqld >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
cnf=/etc/mysql/mariadb.conf.d/99-scmwms.cnf
if [ ! -f "$cnf" ]; then
  printf '[mysqld]\nlower_case_table_names=1\n' > "$cnf"
  service mariadb stop >/dev/null 2>&1 || true
fi
if ! mariadb-admin ping >/dev/null 2>&1; then
  service mariadb start >/dev/null
fi
for _ in $(seq 1 30); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
conn=$(python3 -c "import json;print(json.load(open('$here/host/appsettings.json'))['ConnectionStrings']['scmwms'])")
get() { printf '%s' "$conn" | tr ';' '\n' | awk -F= -v k="$1" 'tolower($1)==tolower(k){print $2}'; }
db=$(get Database); user=$(get User); pass=$(get Password)
[ "${1:-}" = "--fresh" ] && mariadb -uroot -e "DROP DATABASE IF EXISTS \`$db\`"
mariadb -uroot <<SQL
CREATE DATABASE IF NOT EXISTS \`$db\` CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
CREATE USER IF NOT EXISTS '$user'@'localhost' IDENTIFIED BY '$pass';
CREATE USER IF NOT EXISTS '$user'@'127.0.0.1' IDENTIFIED BY '$pass';
GRANT ALL PRIVILEGES ON \`$db\`.* TO '$user'@'localhost';
GRANT ALL PRIVILEGES ON \`$db\`.* TO '$user'@'127.0.0.1';
FLUSH PRIVILEGES;
SQL
echo "MariaDB is up with database $db for $user"
