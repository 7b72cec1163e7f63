#!/bin/bash
# Test helper for the stand-ins in this folder (not part of any product): makes a token folder that
# plays the USB key's storage (see token.h), with a test CA and one container holding an RSA
# signing and encryption key pair and their certificates.
# Usage: make-token.sh DIR [PIN]   (PIN defaults to 111111; "" gives an empty PIN)
set -e -o pipefail
if [ $# -lt 1 ] || [ -z "$1" ]; then
    echo "usage: $0 DIR [PIN]" >&2
    exit 2
fi
dir=$1
pin=${2-111111}
con=$dir/containers/SyteTroContainer
mkdir -p "$con"

sn=TK$(openssl rand -hex 4 | tr a-f A-F)
printf '%s' "$sn" > "$dir/sn"
printf '%s' SyteTroApp > "$dir/app"
printf '%s' "$pin" > "$dir/pin"
printf '%s' 10 > "$dir/tries"
printf '%s' 10 > "$dir/maxtries"
openssl rand -hex 16 | tr -d '\n' > "$dir/sessionkey"

openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout "$dir/ca.key" -outform DER \
    -out "$dir/ca.crt" -subj "/C=CN/O=JSZY Test CA/CN=JSZY Test Root CA" 2>/dev/null

# issue NAME KEYUSAGE: containers/SyteTroContainer/NAME.key and NAME.crt, issued by the test CA.
issue()
{
    local ext=$dir/$1.ext
    printf 'keyUsage = critical, %s\n' "$2" > "$ext"
    openssl req -new -newkey rsa:2048 -nodes -keyout "$con/$1.key" \
        -subj "/C=CN/O=JSZY Test User/CN=Test User $sn" 2>/dev/null |
        openssl x509 -req -CA "$dir/ca.crt" -CAkey "$dir/ca.key" \
            -set_serial "0x$(openssl rand -hex 8)" -days 730 -extfile "$ext" -outform DER \
            -out "$con/$1.crt" 2>/dev/null || { rm -f "$ext"; return 1; }
    rm -f "$ext"
}
issue sign digitalSignature,nonRepudiation
issue enc keyEncipherment,dataEncipherment
