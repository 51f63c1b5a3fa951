#!/usr/bin/env bash
# Builds everything for net48 (run under Mono); `./build.sh test` also runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build TalreRia.slnx -c Release -v q -nologo
case "$(uname -m)" in aarch64|arm64) rid=linux-arm64 ;; *) rid=linux-x64 ;; esac
packages="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
for out in TalreRia/bin/Release/net48 tests/bin/Release/net48; do
  cp "$packages/microsoft.ml.onnxruntime/1.20.1/runtimes/$rid/native/libonnxruntime.so" "$out/"
  cp "$packages/skiasharp.nativeassets.linux/2.88.9/runtimes/$rid/native/libSkiaSharp.so" "$out/"
  gcc -shared -fPIC -o "$out/libuser32.so" stubs/user32.c
done
if [ "${1:-}" = test ]; then
  export MONO_IOMAP=all
  xvfb-run -a mono "$packages/nunit.consolerunner/3.22.0/tools/nunit3-console.exe" \
    tests/bin/Release/net48/TalreRia.Tests.dll --noresult --inprocess
fi
