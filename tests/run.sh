#!/usr/bin/env bash
# Installs what is missing (Debian packages), starts MariaDB for the database tests when it is
# not running (and stops it again at the end), creates the test database and user, then builds
# the solution and runs all tests. Run it as root from anywhere: bash tests/run.sh
set -eu
cd "$(dirname "$0")/.."

missing=()
for package in mono-complete libgdiplus mariadb-server odbc-mariadb unixodbc; do
    dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

if ! mysqladmin ping --silent >/dev/null 2>&1; then
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    mysqld_safe --user=mysql --bind-address=127.0.0.1 >/dev/null 2>&1 &
    trap 'mysqladmin shutdown >/dev/null 2>&1 || true' EXIT
    for _ in $(seq 60); do mysqladmin ping --silent >/dev/null 2>&1 && break; sleep 1; done
fi
mysql -e "CREATE DATABASE IF NOT EXISTS econnectsync_test;
          CREATE USER IF NOT EXISTS 'econnect'@'localhost' IDENTIFIED BY 'econnect';
          CREATE USER IF NOT EXISTS 'econnect'@'127.0.0.1' IDENTIFIED BY 'econnect';
          GRANT ALL ON econnectsync_test.* TO 'econnect'@'localhost';
          GRANT ALL ON econnectsync_test.* TO 'econnect'@'127.0.0.1';"

dotnet build econnectsync.slnx -nologo -v q
dotnet test econnectsync.slnx --no-build -nologo
