#!/bin/bash
# Builds the native stand-ins into stubs/build/ (see README.md): the Windows loader, the USB key's
# SKF driver (as SKF_APP.dll and GEA.dll), the CA library JSZY_CATool.dll and the CSP (advapi32).
set -e
cd "$(dirname "$0")"
mkdir -p build
CC="gcc -shared -fPIC -O2 -Wall"
$CC -o build/libkernel32.so kernel32.c -ldl
$CC -o build/SKF_APP.dll skf.c token.c -lcrypto
cp build/SKF_APP.dll build/GEA.dll
$CC -o build/JSZY_CATool.dll catool.c token.c -lcrypto
$CC -o build/libadvapi32.so advapi32.c token.c -lcrypto
cp SyteTro.dll.config build/
