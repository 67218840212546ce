#!/usr/bin/env bash
# Starts the SQL Server stand-in, the module's host (Mono FastCGI serving src/) and nginx on
# 127.0.0.1:8080, and shows the host's console; Ctrl-C stops all three.
# Usage: ./run.sh [database-file]   (default: evradex.db, created from src/Schema.sql when new)
cd "$(dirname "$0")" || exit 1
database=${1:-evradex.db}
temp=$(mktemp -d)
trap 'kill $pids 2>/dev/null; rm -rf "$temp"' EXIT
trap 'exit 0' INT TERM
python3 stubs/sqlserver.py "$database" 1433 & pids=$!
until (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; do sleep 0.2; done
fastcgi-mono-server4 --applications=/:"$PWD/src" --socket=tcp:127.0.0.1:9000 --printlog & pids="$pids $!"
nginx -p "$PWD/" -c "$PWD/nginx.conf" -g "daemon off; pid $temp/nginx.pid; error_log stderr;" & pids="$pids $!"
wait
