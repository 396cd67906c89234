#!/usr/bin/env bash
# Installs what this machine lacks, then builds the launcher, the stand-ins and the tests into build/.
set -euo pipefail
cd "$(dirname "$0")"
need=()
for p in mono-devel libmono-system-windows-forms4.0-cil libgdiplus xvfb xauth gcc libx11-dev; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${need[@]}"
fi
B="$PWD/build"
mkdir -p "$B/win32"
dotnet build CyneTro.csproj -c Release -o "$B/app" -nologo -v q
# A newer updater for the self-update runs: the same code as version 1.0.0.1.
dotnet build CyneTro.csproj -c Release -o "$B/app-next" -nologo -v q -p:Version=1.0.0.1 -p:BaseIntermediateOutputPath=obj/next/
dotnet build stubs/Game/Game.csproj -c Release -o "$B/game" -nologo -v q
dotnet build stubs/UpdateServer/UpdateServer.csproj -c Release -o "$B/server" -nologo -v q
dotnet build tests/CyneTro.Tests.csproj -c Release -o "$B/tests" -nologo -v q
gcc -shared -fPIC -O2 -Wall -o "$B/win32/libwin32.so" stubs/win32/win32.c -lX11
# Mono reads this config instead of its own: the Windows DLLs go to the stand-in library.
L="$B/win32/libwin32.so"
sed "s#</configuration>#\t<dllmap dll=\"kernel32.dll\" target=\"$L\"/>\n\t<dllmap dll=\"user32.dll\" target=\"$L\"/>\n\t<dllmap dll=\"ole32.dll\" target=\"$L\"/>\n</configuration>#" \
  /etc/mono/config > "$B/win32/mono.config"
