#!/bin/bash
# 여기(Mono)에서 앱을 띄운다: 대역을 제자리에 두고, DISPLAY가 없으면 xvfb-run으로. 뒤의 인자는 앱으로 (--pty-test, --workspace).
set -e
cd "$(dirname "$0")"
dotnet build memo_gallebex3.csproj -nologo -v q -clp:ErrorsOnly
out=$PWD/bin/Debug/net48
bash stubs/install.sh "$out"
export MEMO_ONLINE_PROBE=${MEMO_ONLINE_PROBE:-127.0.0.1:9}   # 온라인 확인은 이 기계로 (듣는 곳이 없으면 오프라인)
if [ -n "$DISPLAY" ]; then exec mono "$out/memo_gallebex3.exe" "$@"; fi
exec xvfb-run -a -s "-screen 0 1280x800x24" mono "$out/memo_gallebex3.exe" "$@"
