#!/usr/bin/env bash
# Installs what is missing and starts what the plug-in needs on this machine: Mono, MariaDB with
# the sample till database, CUPS with the PDF queue, and the refund service stand-in. Safe to run
# twice.
set -e
cd "$(dirname "$0")"

missing=""
for package in mono-complete libgdiplus mariadb-server cups printer-driver-cups-pdf poppler-utils iso-codes curl; do
  dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

# The plug-in's SQL spells its tables in both cases, as a Windows server takes them.
printf '[mysqld]\nlower_case_table_names=1\n' > /etc/mysql/mariadb.conf.d/60-ralnora.cnf
if [ "$(mariadb -uroot -N -e 'SELECT @@lower_case_table_names' 2>/dev/null)" != 1 ]; then
  service mariadb stop >/dev/null 2>&1 || true
  service mariadb start >/dev/null
fi
mariadb -uroot -e "CREATE DATABASE IF NOT EXISTS ralnora; CREATE USER IF NOT EXISTS 'ralnora'@'%' IDENTIFIED BY 'ralnora';
  CREATE USER IF NOT EXISTS 'ralnora'@'localhost' IDENTIFIED BY 'ralnora'; GRANT ALL ON ralnora.* TO 'ralnora'@'%'; GRANT ALL ON ralnora.* TO 'ralnora'@'localhost';"
mariadb -uroot ralnora < sample-till.sql

pgrep -x cupsd >/dev/null || /usr/sbin/cupsd
for _ in $(seq 100); do lpstat -r >/dev/null 2>&1 && break; sleep 0.2; done
lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd

# The refund service stand-in, in the background, on its port of stubs/GlobalBlueService/appsettings.json.
if ! curl -sf -o /dev/null http://127.0.0.1:5180/ui; then
  dotnet build -v q -nologo GlobalBlueService >/dev/null
  (cd GlobalBlueService/bin/Debug/net10.0 && setsid nohup dotnet GlobalBlueService.dll &) >/tmp/gbservice.log 2>&1
  for _ in $(seq 120); do curl -sf -o /dev/null http://127.0.0.1:5180/ui && break; sleep 0.5; done
  curl -sf -o /dev/null http://127.0.0.1:5180/ui
fi
echo "services ready"
