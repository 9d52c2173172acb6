#!/bin/sh
# Builds into build/: uninstall.exe (setup.cs with the three lists, no payload), icon.ico (blank),
# RangerConverter.cer (self-signed), RangerConverter.msix (zip of src/AppxManifest.xml), payload.zip,
# setup.exe (setup.cs with payload.zip and the lists) and libshell32.dll.so.
set -e
cd "$(dirname "$0")"
rm -rf build; mkdir build
refs="-target:winexe -r:System.Windows.Forms.dll -r:System.IO.Compression.dll -r:System.IO.Compression.FileSystem.dll"
for l in extensions video-extensions audio-extensions; do refs="$refs -resource:src/$l.txt,$l.txt"; done
mcs $refs -out:build/uninstall.exe src/setup.cs
# Blank placeholder icon: one transparent 32-bit pixel.
printf '\0\0\1\0\1\0\1\1\0\0\1\0\40\0\60\0\0\0\26\0\0\0\50\0\0\0\1\0\0\0\2\0\0\0\1\0\40\0' > build/icon.ico
head -c 32 /dev/zero >> build/icon.ico
makecert -r -n "CN=Ranger 3D" build/RangerConverter.cer >/dev/null
zip -qj build/RangerConverter.msix src/AppxManifest.xml
zip -qj build/payload.zip build/uninstall.exe build/icon.ico build/RangerConverter.cer build/RangerConverter.msix
mcs $refs -resource:build/payload.zip,payload.zip -out:build/setup.exe src/setup.cs
gcc -shared -fPIC -o build/libshell32.dll.so stubs/shell32.c
