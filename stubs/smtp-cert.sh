#!/usr/bin/env bash
# Makes the stand-in SMTP server's TLS certificate (CN=localhost, also 127.0.0.1) once, and trusts it
# on this machine: in the system store and in Mono's (cert-sync), so the program keeps its
# certificate checks on. Needs root for the trust step.
set -euo pipefail
dir="$(dirname "${MYDATADOCS_STANDIN_CERT:-$HOME/.mydatadocs-standin/smtp.pfx}")"
pfx="${MYDATADOCS_STANDIN_CERT:-$dir/smtp.pfx}"
if [ ! -f "$pfx" ]; then
    mkdir -p "$dir"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
        -keyout "$dir/smtp.key" -out "$dir/smtp.crt" 2>/dev/null
    openssl pkcs12 -export -out "$pfx" -inkey "$dir/smtp.key" -in "$dir/smtp.crt" -passout pass:
fi
if ! cmp -s "$dir/smtp.crt" /usr/local/share/ca-certificates/mydatadocs-standin.crt; then
    cp "$dir/smtp.crt" /usr/local/share/ca-certificates/mydatadocs-standin.crt
    update-ca-certificates >/dev/null 2>&1
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || true
fi
