#!/usr/bin/env bash
# Builds and runs the tests against a redis-server of their own on loopback, stopped afterwards.
set -u
cd "$(dirname "$0")/.."
port=${REDIS_PORT:-6390}
redis-server --bind 127.0.0.1 --port "$port" --save '' --appendonly no --daemonize yes >/dev/null || exit 1
trap 'redis-cli -p "$port" shutdown nosave >/dev/null 2>&1' EXIT
for _ in $(seq 50); do redis-cli -p "$port" ping >/dev/null 2>&1 && break; sleep 0.1; done
REDIS_ADDRESS="127.0.0.1:$port" dotnet test tests/Wildcat.Cache.Tests.csproj "$@"
