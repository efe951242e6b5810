#!/usr/bin/env bash
# Stands in for the TLS certificates of the ObneTix service's public hosts: makes a self-signed
# certificate for localhost, trusts it system-wide (so MSAL, HttpClient and curl accept the
# stand-in service) and writes certs/localhost.pfx beside this script, which the service loads.
# Run once, as root; --force makes a new certificate.
set -euo pipefail
dir="$(cd "$(dirname "$0")" && pwd)/certs"
mkdir -p "$dir"
if [ ! -f "$dir/localhost.pfx" ] || [ "${1:-}" = "--force" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 825 -subj "/CN=localhost" \
    -keyout "$dir/localhost.key" -out "$dir/localhost.crt" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1,IP:::1" \
    -addext "extendedKeyUsage=serverAuth" 2>/dev/null
  openssl pkcs12 -export -inkey "$dir/localhost.key" -in "$dir/localhost.crt" \
    -out "$dir/localhost.pfx" -passout pass:
fi
cp "$dir/localhost.crt" /usr/local/share/ca-certificates/obnetix-localhost.crt
update-ca-certificates >/dev/null
echo "Trusted $dir/localhost.crt; Kestrel certificate: $dir/localhost.pfx"
