#!/usr/bin/env bash
# Builds the Windows stand-in (winapi.c) into the folder of a built TaskPreview.exe, where Mono finds
# it: libuser32.so, with libdwmapi.so, libshell32.so and libkernel32.so as links to it. Mono maps
# kernel32.dll into its own runtime, so the exe's config gets a dllmap that sends it to the stand-in.
# Usage: stubs/build.sh <folder of TaskPreview.exe>
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out=$(cd "$1" && pwd)
if [ ! -f "$out/libuser32.so" ] || [ "$here/winapi.c" -nt "$out/libuser32.so" ]; then
  gcc -shared -fPIC -O2 -Wall -o "$out/libuser32.so" "$here/winapi.c" -lX11 -lXext -lXRes -lpthread
fi
for name in dwmapi shell32 kernel32; do ln -sf libuser32.so "$out/lib$name.so"; done
config="$out/TaskPreview.exe.config"
[ -f "$config" ] || printf '<?xml version="1.0" encoding="utf-8"?>\n<configuration>\n</configuration>\n' > "$config"
grep -q 'libkernel32.so' "$config" ||
  sed -i 's#</configuration>#  <dllmap dll="i:kernel32.dll" target="libkernel32.so" os="!windows" />\n</configuration>#' "$config"
