#!/usr/bin/env bash
# Menyiapkan yang dibutuhkan TorqueBackend di mesin ini: MariaDB dengan database dan user torque,
# lalu stand-in geo-check (stubs/geocheck.py) di 127.0.0.1:1317. Aman dijalankan berulang kali.
set -e
cd "$(dirname "$0")"

if ! dpkg -s mariadb-server >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
mariadb-admin ping --silent >/dev/null 2>&1 || service mariadb start
mariadb -e "CREATE DATABASE IF NOT EXISTS torque;
  CREATE USER IF NOT EXISTS 'torque'@'localhost' IDENTIFIED BY 'torque';
  GRANT ALL PRIVILEGES ON torque.* TO 'torque'@'localhost';"

if ! (exec 3<>/dev/tcp/127.0.0.1/1317) 2>/dev/null; then
  nohup python3 geocheck.py > /tmp/geocheck.log 2>&1 &
  for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/1317) 2>/dev/null && break; sleep 0.1; done
fi
