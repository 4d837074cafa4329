#!/usr/bin/env bash
# Builds the stand-in server and the example, starts the server on 127.0.0.1:5080, waits until it
# answers, runs the example against it, then stops the server it started. Exits with the example's code.
set -e
cd "$(dirname "$0")/.."
url=http://127.0.0.1:5080
dotnet build stubs/CalvaRix.Stubs/CalvaRix.Stubs.csproj -nologo -v q
dotnet build example/CalvaRix.Ornek.csproj -nologo -v q
dotnet stubs/CalvaRix.Stubs/bin/Debug/net10.0/CalvaRix.Stubs.dll --urls "$url" &
pid=$!
trap 'kill "$pid" 2>/dev/null; wait "$pid" 2>/dev/null || true' EXIT
for _ in $(seq 1 60); do
  curl -fs -o /dev/null "$url/guncelleme/manifest.json" && break
  sleep 0.5
done
set +e
dotnet example/bin/Debug/net10.0/CalvaRix.Ornek.dll "$url"
exit $?
