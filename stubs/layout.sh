#!/usr/bin/env bash
# Builds both programs and the stand-ins, then lays out in OUT/install the folder that Setup
# installs: the tray with its data files, the bootstrapper and the runtime payload (the
# stand-in runtime, the DWS launcher bundled into a native file with mkbundle, its
# build-info, and a placeholder for the managed Galrinor CLI). The browser stand-in's
# preload library goes to OUT/open-url-preload.so. Usage: stubs/layout.sh OUT
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
out=$(mkdir -p "$1" && cd "$1" && pwd)
dotnet build "$root/CyteZo.sln" -nologo -v q > "$out/build.log" || { cat "$out/build.log"; exit 1; }

tray=$root/CyteZo.Tray/bin/Debug/net48
install=$out/install
mkdir -p "$install/payload/qodercli" "$install/payload/resources/build-info"
cp -u "$tray/CyteZoTray.exe" "$tray/payload-manifest.json" "$install/"
cp -ru "$tray/i18n" "$install/"
cp -u "$root/stubs/cytezo-bootstrapper/bin/Debug/net48/cytezo-bootstrapper.exe" "$install/"
cp -u "$root/stubs/cytezo/bin/Debug/net48/cytezo-runtime.exe" "$install/payload/"
cp -u "$root/stubs/cytezo/cytezo.sh" "$install/payload/cytezo.exe"
launcher=$root/cytezo-dws/bin/Debug/net48/cytezo-dws.exe
if [ "$launcher" -nt "$install/payload/cytezo-dws.exe" ]; then
    mkbundle --simple --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config \
        -L /usr/lib/mono/4.5 -o "$install/payload/cytezo-dws.exe" "$launcher" > /dev/null
fi
echo cytezo > "$install/payload/resources/build-info/binary_name"
printf '#!/bin/sh\n# Placeholder for the managed Galrinor CLI: the tray only checks that it is there.\n' \
    > "$install/payload/qodercli/qodercli.exe"
chmod +x "$install/payload/qodercli/qodercli.exe"
if [ "$root/stubs/browser/open-url-preload.c" -nt "$out/open-url-preload.so" ]; then
    gcc -shared -fPIC -O2 -o "$out/open-url-preload.so" "$root/stubs/browser/open-url-preload.c" -ldl
fi
