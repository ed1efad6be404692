#!/usr/bin/env bash
# Stand-in for the payload origin: starts nginx as https://payload-origin.example on this machine,
# serving the files in stubs/payload-origin/www/. Runs as root; safe to run twice.
set -e
cd "$(dirname "$0")"
mkdir -p run www
if ! command -v nginx >/dev/null; then
    apt-get update
    apt-get install -y nginx-light
fi
if [ ! -f run/cert.pem ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout run/key.pem -out run/cert.pem \
        -subj /CN=payload-origin.example -addext subjectAltName=DNS:payload-origin.example
fi
if ! cmp -s run/cert.pem /usr/local/share/ca-certificates/payload-origin.crt; then
    cp run/cert.pem /usr/local/share/ca-certificates/payload-origin.crt
    update-ca-certificates
fi
grep -q '^127\.0\.0\.1[[:space:]]\+payload-origin\.example$' /etc/hosts || echo '127.0.0.1 payload-origin.example' >> /etc/hosts
if [ -f run/nginx.pid ] && grep -qs nginx "/proc/$(cat run/nginx.pid)/cmdline"; then
    nginx -p "$PWD/" -c nginx.conf -e run/error.log -s reload
else
    nginx -p "$PWD/" -c nginx.conf -e run/error.log
fi
