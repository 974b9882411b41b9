#!/usr/bin/env bash
# Stand-in for the software server's publishing. Usage: publish.sh SOFTWARE_FOLDER VERSION
# Publishes the product "Client" (the signed stand-in of product/Client.cs) and its dependency
# "Tools" (a plain file), both at VERSION (four parts, e.g. 1.0.0.0), into SOFTWARE_FOLDER as
# the launcher reads it: signatureCarrier.exe, <productId>/metadata.json, <productId>/<version>.zip.
# The "CN=Dev Code Signing" certificate and key are made once in ZENVONIX_DEV_CERT_DIR (default
# ~/.zenvonix-dev-cert) and trusted for the current user in Mono's store. Serve the folder with
# `python3 -m http.server --bind 127.0.0.1 PORT --directory SOFTWARE_FOLDER`.
set -euo pipefail
out=$(realpath -m "$1")
version=$2
[[ $version =~ ^[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+$ ]] || { echo "publish.sh: VERSION must have four parts" >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
certs=${ZENVONIX_DEV_CERT_DIR:-$HOME/.zenvonix-dev-cert}
subject=${ZENVONIX_DEV_SUBJECT:-/CN=Dev Code Signing}
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT

mkdir -p "$certs" "$out/Client" "$out/Tools"
if [ ! -f "$certs/key.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "$subject" \
    -addext "extendedKeyUsage=codeSigning" -keyout "$certs/key.pem" -out "$certs/cert.pem" 2>/dev/null
  openssl x509 -in "$certs/cert.pem" -outform DER -out "$certs/cert.cer"
fi
certmgr -add -c Trust "$certs/cert.cer" >/dev/null

mkdir -p "$work/Client" "$work/Tools"
mcs -nologo -out:"$work/Client.exe" "$here/product/Client.cs"
osslsigncode sign -certs "$certs/cert.pem" -key "$certs/key.pem" -n Client \
  -in "$work/Client.exe" -out "$work/Client/Client.exe" >/dev/null
cp "$work/Client/Client.exe" "$out/signatureCarrier.exe"
echo "Tools $version" > "$work/Tools/tools.txt"

for product in Tools Client; do
  (cd "$work/$product" && python3 -c 'import sys, zipfile, os
with zipfile.ZipFile(sys.argv[1], "w", zipfile.ZIP_DEFLATED) as z:
    for f in sorted(os.listdir(".")): z.write(f)' "$out/$product/$version.zip")
  openssl dgst -sha256 -sign "$certs/key.pem" -out "$work/$product.sig" "$out/$product/$version.zip"
done

python3 - "$out" "$work" "$version" <<'PY'
import base64, hashlib, json, os, sys
out, work, version = sys.argv[1:]
def describe(product):
    folder = os.path.join(work, product)
    return {
        "productId": product,
        "version": version,
        "sizeInBytes": os.path.getsize(os.path.join(out, product, version + ".zip")),
        "signatureBase64": base64.b64encode(open(os.path.join(work, product + ".sig"), "rb").read()).decode(),
        "fileCheckSums": {f: base64.b64encode(hashlib.sha256(open(os.path.join(folder, f), "rb").read()).digest()).decode()
                          for f in sorted(os.listdir(folder))},
    }
client = describe("Client")
client.update({"startFile": "Client.exe", "launchFormat": None, "dependencies": [describe("Tools")]})
json.dump(client, open(os.path.join(out, "Client", "metadata.json"), "w"), indent=2)
PY
echo "Published Client $version into $out"
