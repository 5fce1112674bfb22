#!/usr/bin/env bash
# Installs and starts Debian's Firebird 3 server, sets SYSDBA's password to the one in
# src/office.settings and creates the office database afresh from db/office.sql.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
settings="$here/../src/office.settings"
setting() { sed -n "s/^$1=//p" "$settings" | tr -d '\r'; }
password=$(setting Password)
database=$(setting Default)
database=${database#*:}

if ! command -v isql-fb >/dev/null || [ ! -x /usr/sbin/fbguard ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q firebird3.0-server firebird3.0-utils
fi

listening() { (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null; }
if ! listening; then
  install -d -o firebird -g firebird /run/firebird3.0 /tmp/firebird
  su -s /bin/sh firebird -c "/usr/sbin/fbguard -daemon -forever"
  for _ in $(seq 60); do listening && break; sleep 0.5; done
  listening || { echo "Firebird did not start on localhost:3050" >&2; exit 1; }
fi

if ! gsec -user SYSDBA -password "$password" -display SYSDBA >/dev/null 2>&1; then
  . /etc/firebird/3.0/SYSDBA.password
  gsec -user SYSDBA -password "$ISC_PASSWORD" -modify SYSDBA -pw "$password"
  sed -i "s/^ISC_PASSWORD=.*/ISC_PASSWORD=\"$password\"/" /etc/firebird/3.0/SYSDBA.password
fi

if [ -e "$database" ]; then
  echo "DROP DATABASE;" | isql-fb -q -b -user SYSDBA -password "$password" "localhost:$database"
fi
{ echo "SET SQL DIALECT 3;"
  echo "CREATE DATABASE 'localhost:$database' USER 'SYSDBA' PASSWORD '$password' DEFAULT CHARACTER SET UTF8;"
  cat "$here/office.sql"; } | isql-fb -q -b -user SYSDBA -password "$password"
echo "Office database ready: localhost:$database"
