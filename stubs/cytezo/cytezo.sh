#!/bin/sh
# Stand-in for cytezo.exe, the CyteZo runtime: runs the C# stand-in beside it
# (cytezo-runtime.exe) under Mono. It is a script, not the managed program itself,
# because a launcher bundled with mkbundle (cytezo-dws.exe) can start only a native
# program: Mono would start a managed one through the bundle again.
exec mono "$(dirname "$0")/cytezo-runtime.exe" "$@"
