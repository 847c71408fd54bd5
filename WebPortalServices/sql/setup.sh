#!/usr/bin/env bash
# Installs MariaDB when absent, starts it, and loads the xLab database and one client database
# ("demo") afresh from the schemas beside this script, with the user of WEBPORTAL_DB's default.
set -e
cd "$(dirname "$0")"
if ! dpkg-query -W -f='${Status}' mariadb-server 2>/dev/null | grep -q 'ok installed'; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
service mariadb start >/dev/null
mariadb <<'SQL'
DROP DATABASE IF EXISTS xlab;
DROP DATABASE IF EXISTS demo;
CREATE DATABASE xlab;
CREATE DATABASE demo;
CREATE USER IF NOT EXISTS webportal@localhost IDENTIFIED BY 'webportal';
GRANT ALL ON xlab.* TO webportal@localhost;
GRANT ALL ON demo.* TO webportal@localhost;
SQL
mariadb xlab < xlab.sql
mariadb demo < client.sql
