#!/usr/bin/env bash
# Starts the CyteZo tray as its users run it: builds and lays out the install folder
# (out/install, see layout.sh), starts Xvfb and trayer when there is no display, and runs
# `mono CyteZoTray.exe` with the browser stand-in preloaded. Arguments pass through to the
# tray (--open, --apply-installer-payload, a DeepLink URL, ...). The runtime home is
# CYTEZO_HOME, else ~/.cytezo; the URLs the tray opens are appended to CYTEZO_BROWSER_LOG,
# else out/browser.log.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
"$root/stubs/layout.sh" "$root/out"

if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:${CYTEZO_XVFB_DISPLAY:-99}
    if [ ! -e "/tmp/.X11-unix/X${DISPLAY#:}" ]; then
        Xvfb "$DISPLAY" -screen 0 1280x800x24 > /dev/null 2>&1 &
        sleep 1
        trayer --edge top --align right --widthtype request --height 32 > /dev/null 2>&1 &
        sleep 1
    fi
fi
export CYTEZO_BROWSER=$root/stubs/browser/browser
export CYTEZO_BROWSER_LOG=${CYTEZO_BROWSER_LOG:-$root/out/browser.log}
LD_PRELOAD=$root/out/open-url-preload.so exec mono "$root/out/install/CyteZoTray.exe" "$@"
