#!/bin/sh
# Package-signing stand-in: the real signing key can't be had, so test packages are signed with
# the private half of the public key shipped in the updater's resources (PackagePublicKey).
# Usage: sign.sh PACKAGE.xml  -> writes PACKAGE.xml.sig (RSA, SHA-256, PKCS#1 v1.5)
exec openssl dgst -sha256 -sign "$(dirname "$0")/private-key.pem" -out "$1.sig" "$1"
