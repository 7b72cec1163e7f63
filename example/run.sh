#!/bin/bash
# The start: builds the library, the stand-ins and the script host, prepares a run folder as the
# controls see it under Mono (system folder "": `\hrpdfca.json`, `\csjconfig.json`, `\SKF_APP.dll`
# in the working folder) with a fresh USB key token, and reads `Class.Member arg ...` lines.
set -e
cd "$(dirname "$0")/.."
bash stubs/build.sh
dotnet build example/ScriptHost.csproj -c Release -o example/bin -nologo -v q >&2
rm -rf run && mkdir run
cp src/hrpdfca.json 'run/\hrpdfca.json'
cp src/csjconfig.json 'run/\csjconfig.json'
cp stubs/build/SKF_APP.dll 'run/\SKF_APP.dll'
bash stubs/make-token.sh run/token "${1-111111}"
cd run
SYTETRO_TOKEN="$PWD/token" exec mono ../example/bin/ScriptHost.exe
