#!/usr/bin/env bash
# Starts Welmetia under Mono: builds it if needed, passes the arguments on.
# Uses the current DISPLAY, or xvfb-run when there is none.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
exe="$here/src/bin/Debug/net48/Welmetia.exe"
if [ ! -f "$exe" ] || [ -n "$(find "$here/src" "$here/stubs" -newer "$exe" \( -name '*.cs' -o -name '*.csproj' \) -not -path '*/obj/*' -print -quit)" ]; then
    dotnet build "$here/src/Welmetia.csproj" -nologo -v q >&2
fi
export PATH="$here/stubs/bin:$PATH"
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then
    exec mono "$exe" "$@"
else
    exec xvfb-run -a mono "$exe" "$@"
fi
