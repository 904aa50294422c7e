#!/bin/bash
# 빠진 것을 설치하고, 빌드하고, 테스트를 돌린다 (Debian · Mono · Xvfb).
set -e
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v gcc >/dev/null || ! command -v curl >/dev/null || ! command -v xclip >/dev/null || ! command -v osslsigncode >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb curl gcc xclip osslsigncode >/dev/null
fi
dotnet build tests/memo_gallebex3.Tests.csproj -nologo -v q -clp:ErrorsOnly
runner=$(echo ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
out=$PWD/tests/bin/Debug/net48
export HOME=$(mktemp -d)   # 사용자의 파일은 건드리지 않는다
bash stubs/install.sh "$out"
xvfb-run -a -s "-screen 0 1280x800x24" mono "$runner" "$out/memo_gallebex3.Tests.dll" -noshadow "$@"
