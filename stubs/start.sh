#!/usr/bin/env bash
# Installs what is missing and starts the stand-in servers on this machine:
# MariaDB in place of Oracle (loaded with oracle.sql). Safe to run twice.
set -euo pipefail
cd "$(dirname "$0")"

missing=()
command -v mono >/dev/null || missing+=(mono-devel)
command -v mariadbd >/dev/null || missing+=(mariadb-server)
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}"
fi

mariadb-admin ping --silent 2>/dev/null || service mariadb start
mariadb < oracle.sql
