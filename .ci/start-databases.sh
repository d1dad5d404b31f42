#!/usr/bin/env bash
# Starts Debian's PostgreSQL and MariaDB on 127.0.0.1 and creates the test login and database
# (user lordalin, password lordalin, database lordalin_test) on each. Used by .ci/run and the README.
set -euo pipefail
service postgresql start >/dev/null
service mariadb start >/dev/null 2>&1 || service mysql start >/dev/null
for i in $(seq 1 30); do pg_isready -h 127.0.0.1 -q && break; sleep 1; done
su postgres -c "psql -qtc \"SELECT 1 FROM pg_roles WHERE rolname='lordalin'\"" | grep -q 1 \
  || su postgres -c "psql -qc \"CREATE ROLE lordalin LOGIN SUPERUSER PASSWORD 'lordalin'\""
su postgres -c "psql -qtc \"SELECT 1 FROM pg_database WHERE datname='lordalin_test'\"" | grep -q 1 \
  || su postgres -c "createdb -O lordalin lordalin_test"
for i in $(seq 1 30); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
mysql -e "CREATE DATABASE IF NOT EXISTS lordalin_test; CREATE USER IF NOT EXISTS 'lordalin'@'127.0.0.1' IDENTIFIED BY 'lordalin'; CREATE USER IF NOT EXISTS 'lordalin'@'localhost' IDENTIFIED BY 'lordalin'; GRANT ALL ON *.* TO 'lordalin'@'127.0.0.1'; GRANT ALL ON *.* TO 'lordalin'@'localhost'; FLUSH PRIVILEGES;"
