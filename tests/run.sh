#!/usr/bin/env bash
# Installs what is missing (Debian packages), starts MariaDB and PostgreSQL for the database tests
# when they are not running (and stops them again at the end), creates the test databases and
# user, then builds the solution and runs all tests. Run it as root from anywhere: bash tests/run.sh
set -eu
cd "$(dirname "$0")/.."

missing=()
for package in mono-complete libgdiplus mariadb-server odbc-mariadb unixodbc postgresql; do
    dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

stop=()
trap 'for command in "${stop[@]}"; do $command >/dev/null 2>&1 || true; done' EXIT
if ! mysqladmin ping --silent >/dev/null 2>&1; then
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    mysqld_safe --user=mysql --bind-address=127.0.0.1 >/dev/null 2>&1 &
    stop+=("mysqladmin shutdown")
    for _ in $(seq 60); do mysqladmin ping --silent >/dev/null 2>&1 && break; sleep 1; done
fi
cluster=$(pg_lsclusters -h | awk 'NR == 1 { print $1 " " $2 }')
if ! pg_isready -q -h 127.0.0.1; then
    pg_ctlcluster $cluster start -- -o "-c listen_addresses=127.0.0.1"
    stop+=("pg_ctlcluster $cluster stop")
fi
mysql -e "CREATE DATABASE IF NOT EXISTS econnectsync_test;
          CREATE USER IF NOT EXISTS 'econnect'@'localhost' IDENTIFIED BY 'econnect';
          CREATE USER IF NOT EXISTS 'econnect'@'127.0.0.1' IDENTIFIED BY 'econnect';
          GRANT ALL ON econnectsync_test.* TO 'econnect'@'localhost';
          GRANT ALL ON econnectsync_test.* TO 'econnect'@'127.0.0.1';"
runuser -u postgres -- psql -q -c "DO \$\$ BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'econnect')
          THEN CREATE ROLE econnect LOGIN PASSWORD 'econnect'; END IF; END \$\$;"
runuser -u postgres -- psql -tAc "SELECT 1 FROM pg_database WHERE datname = 'econnectsync_test'" | grep -q 1 ||
    runuser -u postgres -- createdb -O econnect econnectsync_test

dotnet build econnectsync.slnx -nologo -v q
dotnet test econnectsync.slnx --no-build -nologo
