#!/usr/bin/env bash
# Builds both programs, the stand-ins and the tests, lays out an install folder
# (stubs/layout.sh), then runs the tests under Xvfb with the browser stand-in preloaded.
# The run has a HOME of its own, so the HKCU keys that Mono keeps there stay out of the user's.
# Arguments go on to `dotnet test` (for instance --filter Name).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
out=$root/out
"$root/stubs/layout.sh" "$out"
rm -rf "$out/test-home"
mkdir -p "$out/test-home"
export CYTEZO_TEST_INSTALL=$out/install
export CYTEZO_BROWSER=$root/stubs/browser/browser
HOME=$out/test-home LD_PRELOAD=$out/open-url-preload.so \
    xvfb-run -a dotnet test "$root/CyteZo.sln" --no-build "$@"
