#!/usr/bin/env bash
# Runs a command (the tests, or the app) with the stand-ins' machine interfaces in place: in a
# private mount namespace, it sources each stubs/*/setup.sh, which lays out what its stand-in
# needs (device nodes, sysfs entries, the proxy's certificate authority), then runs the command.
# Nothing outside the namespace changes. Needs root (unshare -m).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
if [ -z "${STANDINS_NAMESPACE:-}" ]; then
    exec unshare -m --propagation private env STANDINS_NAMESPACE=1 "$0" "$@"
fi
export STANDINS_ROOT="$root"
for setup in "$root"/stubs/*/setup.sh; do
    [ -e "$setup" ] && . "$setup"
done
exec "$@"
