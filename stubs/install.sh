#!/bin/bash
# 대역을 제자리에 둔다. $1 = 앱 출력 폴더 (memo_gallebex3.exe가 있는 곳).
# Win32 대역 .so 다섯을 빌드해 $1에 두고, kernel32는 ~/.mono/config의 dllmap으로,
# Gallebex CLI 대역은 ~/.local/bin/gallebex.exe로.
set -e
s=$(cd "$(dirname "$0")" && pwd)
for n in kernel32 user32 dwmapi secur32 wintrust; do
  gcc -shared -fPIC -O2 -o "$s/win32/lib$n.so" "$s/win32/win32.c" -lutil
  cp "$s/win32/lib$n.so" "$1/"
done
mkdir -p ~/.mono ~/.local/bin
echo "<configuration><dllmap dll=\"i:kernel32.dll\" target=\"$s/win32/libkernel32.so\" os=\"!windows\"/></configuration>" > ~/.mono/config
cp "$s/gallebex/gallebex" ~/.local/bin/gallebex.exe
chmod +x ~/.local/bin/gallebex.exe
