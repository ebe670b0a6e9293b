#!/bin/bash
# Runs the setup (src/bin/Debug/net48/LogHarvestSetup.exe) with its arguments against the stand-ins that
# stubs/build.sh made: the signed installer served on 127.0.0.1 by python3's http.server, libwintrust.so and its root.
stubs="$(cd "$(dirname "$0")" && pwd)"
port=${LOGHARVEST_STUB_PORT:-8765}
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$stubs/out/www" >/dev/null 2>&1 &
trap 'kill $!' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.1; done
LD_LIBRARY_PATH="$stubs/out" LOGHARVEST_TRUST_ROOTS="$stubs/out/root.pem" LOGHARVEST_RUNTIME_DOWNLOAD="http://127.0.0.1:$port" \
    mono "$stubs/../src/bin/Debug/net48/LogHarvestSetup.exe" "$@"
