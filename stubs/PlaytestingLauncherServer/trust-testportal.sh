#!/bin/sh
# Makes this machine (not the code) reach the launcher stand-in at https://testportal.example/,
# the base URL of the updater's embedded default configuration, which alone gets the app-update
# row. It needs root: it adds "127.0.0.1 testportal.example" to /etc/hosts, makes a certificate
# for testportal.example with openssl and trusts it system-wide (update-ca-certificates; .NET on
# Linux reads the OpenSSL store). Then start the stand-in on 127.0.0.1:443 with that certificate:
#
#   Kestrel__Certificates__Default__Path=DIR/testportal.crt \
#   Kestrel__Certificates__Default__KeyPath=DIR/testportal.key \
#   dotnet run --project stubs/PlaytestingLauncherServer -- --data DATA --urls https://127.0.0.1:443
#
# usage: trust-testportal.sh [DIR]      (certificate and key go to DIR, default /tmp/testportal-tls)
#        trust-testportal.sh --remove   (drops the hosts line and the trusted certificate)
set -eu
anchor=/usr/local/share/ca-certificates/testportal-example.crt
if [ "${1:-}" = "--remove" ]; then
    sed -i '/^127\.0\.0\.1 testportal\.example$/d' /etc/hosts
    rm -f "$anchor"
    update-ca-certificates --fresh >/dev/null
    exit 0
fi
dir=${1:-/tmp/testportal-tls}
mkdir -p "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -days 7 -subj "/CN=testportal.example" \
    -addext "subjectAltName=DNS:testportal.example" -addext "basicConstraints=critical,CA:TRUE" \
    -keyout "$dir/testportal.key" -out "$dir/testportal.crt" 2>/dev/null
chmod 0600 "$dir/testportal.key"
grep -q '[[:space:]]testportal\.example$' /etc/hosts || echo "127.0.0.1 testportal.example" >> /etc/hosts
cp "$dir/testportal.crt" "$anchor"
update-ca-certificates >/dev/null
echo "certificate: $dir/testportal.crt  key: $dir/testportal.key"
