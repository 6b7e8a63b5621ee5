#!/bin/bash
# Stand-in for the launcher's publisher: fills the update site's folder and signs each file with
# the stand-in owner key (publisher-key.pem, whose public half is built into LauncherSecurity).
# Each signature is "<file>.sig": Base64 of the RSA PKCS#1 v1.5 SHA-256 signature of the file.
#   publish.sh SITE RUN     publish a client, a newer launcher and server-lock.json into SITE,
#                           taking jaldaren.exe and the newer launcher build from RUN
#   publish.sh sign FILE... sign files (tests publish their own files this way)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"

sign() {
    for file in "$@"; do openssl dgst -sha256 -sign "$here/publisher-key.pem" "$file" | base64 -w0 > "$file.sig"; done
}
if [ "$1" = sign ]; then shift; sign "$@"; exit 0; fi

site="$1"; run="$2"; version=3.2.1
files="$site/sliv/files"
rm -rf "$site"; mkdir -p "$files/data" "$files/models" "$site/sliv/chunks" "$site/files" "$run/cef/cef/amazing/script" "$run/cef/cef/plugins"
sha() { sha256sum "$1" | cut -d' ' -f1; }
size() { stat -c %s "$1"; }
# entry PATH [FILE]: the manifest fields of one file under sliv/files.
entry() { printf '"path":"%s","url":"https://updates.example/sliv/files/%s","size":%s,"sha256":"%s"' "$1" "$1" "$(size "$files/$1")" "$(sha "$files/$1")"; }
installed() { printf '{"path":"%s","size":%s,"sha256":"%s"}' "$1" "$(size "$run/cef/$1")" "$(sha "$run/cef/$1")"; }

# The launch files: the game stand-in and three more that the quick check hashes.
cp "$run/jaldaren.exe" "$files/jaldaren.exe"
head -c 200000 /dev/urandom > "$files/samp.dll"
head -c 50000 /dev/urandom > "$files/dinput8.dll"
head -c 30000 /dev/urandom > "$files/slivhost.exe"
head -c 4194304 /dev/urandom > "$files/data/sounds.dat"
# One package in two chunks.
head -c 3145728 /dev/urandom > "$files/models/gta3.img"
split -b 1572864 -d -a 3 "$files/models/gta3.img" "$site/sliv/chunks/gta3.img."
chunk() { printf '{"url":"https://updates.example/sliv/chunks/%s","size":%s,"sha256":"%s"}' "$1" "$(size "$site/sliv/chunks/$1")" "$(sha "$site/sliv/chunks/$1")"; }
# One 7z archive whose files are listed in installedFiles.
printf '<!doctype html><title>Вход</title><script src="script/auth.js"></script>\n' > "$run/cef/cef/amazing/auth-app.html"
printf 'document.title = "auth";\n' > "$run/cef/cef/amazing/script/auth.js"
head -c 20000 /dev/urandom > "$run/cef/cef/plugins/cef_interface.dll"
rm -f "$files/cef.7z"; (cd "$run/cef" && 7za a -bd -bso0 -bsp0 "$files/cef.7z" cef)

{
    printf '{"version":"%s","files":[\n' "$version"
    printf '{%s},\n' "$(entry jaldaren.exe)"
    printf '{%s,"removeFiles":["cleo/old-voice.asi"]},\n' "$(entry samp.dll)"
    printf '{%s},\n' "$(entry dinput8.dll)"
    printf '{%s},\n' "$(entry slivhost.exe)"
    printf '{%s},\n' "$(entry data/sounds.dat)"
    printf '{%s,"chunks":[%s,%s]},\n' "$(entry models/gta3.img)" "$(chunk gta3.img.000)" "$(chunk gta3.img.001)"
    printf '{%s,"archive":true,"deleteAfterInstall":true,"installedFiles":[%s,%s,%s]}\n' "$(entry cef.7z)" \
        "$(installed cef/amazing/auth-app.html)" "$(installed cef/amazing/script/auth.js)" "$(installed cef/plugins/cef_interface.dll)"
    printf ']}\n'
} > "$site/sliv/manifest-chunks.json"
cp "$site/sliv/manifest-chunks.json" "$site/sliv/obnova.ini"
printf '{"version":"%s"}' "$version" > "$site/sliv/client-version-chunks.json"

# A newer launcher built from the same sources; SelfUpdater takes no build under 256 KiB.
launcher="$site/sliv/BeldeDex-2.0.142.exe"
cp "$run/launcher-next/BeldeDex.exe" "$launcher"
[ "$(size "$launcher")" -ge 262144 ] || truncate -s 262144 "$launcher"
printf '{"version":"2.0.142","url":"https://launcher-updates.example/sliv/BeldeDex-2.0.142.exe","size":%s,"sha256":"%s"}' \
    "$(size "$launcher")" "$(sha "$launcher")" > "$site/sliv/launcher.json"

printf '{"project":"JALDAREN","ip":"203.0.113.14","port":3429,"monitor":true,"max":1000}' > "$site/files/server-lock.json"

sign "$site/sliv/obnova.ini" "$site/sliv/manifest-chunks.json" "$site/sliv/client-version-chunks.json" \
    "$site/sliv/launcher.json" "$site/files/server-lock.json"
