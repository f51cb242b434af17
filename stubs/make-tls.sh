#!/usr/bin/env bash
# Makes, once, the TLS files of the session server stand-in in stubs/tls/ (ignored by git): a local
# CA and a certificate for localhost and 127.0.0.1 that it signs. Then has Mono trust that CA for
# the current user. Each CA gets its own name, as Mono's store keeps one CA a name.
set -euo pipefail
mkdir -p "$(dirname "$0")/tls" && cd "$(dirname "$0")/tls"
if [ ! -f localhost.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Session server stand-in CA $(date +%s%N)" -keyout ca.key -out ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout localhost.key -out localhost.csr 2>/dev/null
  printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' > localhost.ext
  openssl x509 -req -in localhost.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -extfile localhost.ext -out localhost.crt 2>/dev/null
fi
cert-sync --user ca.crt >/dev/null
