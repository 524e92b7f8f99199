#!/usr/bin/env bash
# Setup on a fresh Debian machine (as root): packages, PostgreSQL with the queue's database, and
# www.google.com mapped to this machine (the queue treats the machine as offline unless it resolves).
set -euo pipefail
cd "$(dirname "$0")"
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq mono-complete gcc libpq-dev postgresql >/dev/null
grep -q "www.google.com" /etc/hosts || echo "127.0.0.1 www.google.com" >> /etc/hosts
pg_ctlcluster 15 main start 2>/dev/null || pg_ctlcluster 15 main status >/dev/null
su postgres -c "psql -q -c \"DROP DATABASE IF EXISTS taskqueue\" -c \"DROP ROLE IF EXISTS tq\" -c \"CREATE ROLE tq LOGIN PASSWORD 'tq'\" -c \"CREATE DATABASE taskqueue OWNER tq\""
PGPASSWORD=tq psql -q -h 127.0.0.1 -U tq -d taskqueue -v ON_ERROR_STOP=1 -f src/PTQModel/schema.sql
