#!/usr/bin/env bash
# Stand-in for the token's certificate: makes a self-signed test certificate with its key
# (CN "Test JALDALIX Director", title Director) with openssl and imports it into Mono's user
# store (CurrentUser\My) with certmgr. The code's test mode (ZENNELOR_TEST=1) selects it.
set -e
certmgr -list -c My | grep 'CN=Test JALDALIX' >/dev/null && { echo "Certificatul de test există deja."; exit 0; }
dir=$(mktemp -d); trap 'rm -rf "$dir"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout "$dir/key.pem" -out "$dir/cert.pem" \
  -subj "/O=Scoala Test/title=Director/CN=Test JALDALIX Director" 2>/dev/null
# Mono reads only the older PKCS#12 algorithms.
openssl pkcs12 -export -inkey "$dir/key.pem" -in "$dir/cert.pem" -out "$dir/cert.pfx" -passout pass:test \
  -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
certmgr -add -c -p test My "$dir/cert.pfx" >/dev/null
echo "Certificat de test importat: Test JALDALIX Director"
