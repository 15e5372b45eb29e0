#!/usr/bin/env bash
# Stand-in for the USB signing token: the token exposes its signer certificate through the
# user's certificate store, so this script puts software test certificates into .NET's own
# stores for the current user instead. On Linux .NET keeps those stores as folders of PFX
# files named by SHA-1 thumbprint under ~/.dotnet/corefx/cryptography/x509stores/.
#   root/: "Esigner Test CA", trusted
#   my/:   "Esigner Test Signer" (nonRepudiation and keyEncipherment, for login too),
#          "Esigner Test Signer Two" (nonRepudiation), both with private keys,
#          "Esigner Test No NonRepudiation" (must not be listed by the agent)
# Running it again replaces the certificates it made before.
set -euo pipefail
stores="${HOME}/.dotnet/corefx/cryptography/x509stores"
installed="${HOME}/.esigner-test-certs"
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
mkdir -p "$stores/my" "$stores/root"

if [ -f "$installed" ]; then
  while read -r f; do rm -f "$f"; done < "$installed"
fi
: > "$installed"

put() {  # put <store> <name> [key]: add the certificate (and key) as <thumbprint>.pfx
  local thumb
  thumb=$(openssl x509 -in "$work/$2.crt" -noout -fingerprint -sha1 | sed 's/.*=//; s/://g')
  if [ -n "${3:-}" ]; then
    openssl pkcs12 -export -in "$work/$2.crt" -inkey "$work/$2.key" -passout pass: -out "$stores/$1/$thumb.pfx"
  else
    openssl pkcs12 -export -in "$work/$2.crt" -nokeys -passout pass: -out "$stores/$1/$thumb.pfx"
  fi
  echo "$stores/$1/$thumb.pfx" >> "$installed"
  echo "$1: $thumb $(openssl x509 -in "$work/$2.crt" -noout -subject)"
}

openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Esigner Test CA/O=Esigner Test" \
  -keyout "$work/ca.key" -out "$work/ca.crt" \
  -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
put root ca

signer() {  # signer <file> <common name> <key usage>
  openssl req -newkey rsa:2048 -nodes -subj "/CN=$2/O=Esigner Test" \
    -keyout "$work/$1.key" -out "$work/$1.csr" 2>/dev/null
  printf 'basicConstraints=critical,CA:FALSE\nkeyUsage=critical,%s\n' "$3" > "$work/$1.ext"
  openssl x509 -req -in "$work/$1.csr" -CA "$work/ca.crt" -CAkey "$work/ca.key" -CAcreateserial \
    -days 730 -extfile "$work/$1.ext" -out "$work/$1.crt" 2>/dev/null
  put my "$1" key
}
signer signer "Esigner Test Signer" "digitalSignature,nonRepudiation,keyEncipherment"
signer signer2 "Esigner Test Signer Two" "digitalSignature,nonRepudiation"
signer plain "Esigner Test No NonRepudiation" "digitalSignature,keyEncipherment"
