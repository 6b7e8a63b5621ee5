#!/bin/bash
# Builds and starts the stand-ins for what the launcher reaches outside this machine (run as root):
# the update site (site-server/) with its certificate, CA and /etc/hosts names; the publisher's
# files (publish.sh); kernel32's MoveFileEx (kernel32.c, mapped by ~/.mono/config); 7-Zip (7za.exe)
# and the game client (jaldaren.c); drive C:'s game folder, by links. What it builds lies in stubs/.run.
#   setup.sh start    build, publish and start the site (its process id in .run/site.pid)
#   setup.sh stop     stop the site
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
root="$(dirname "$here")"
run="$here/.run"

if [ "${1:-start}" = stop ]; then
    if [ -f "$run/site.pid" ]; then
        pid="$(cat "$run/site.pid")"
        kill "$pid" 2>/dev/null || true
        for attempt in $(seq 20); do kill -0 "$pid" 2>/dev/null || break; sleep 0.5; done
        rm -f "$run/site.pid"
    fi
    exit 0
fi
"$here/setup.sh" stop
mkdir -p "$run"

# The site's certificate for both names, from a CA that the system store (and so Mono) trusts.
if [ ! -f "$run/site.pfx" ]; then
    # A new name for each new CA: Mono's store files certificates by their subject.
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=BeldeDex stand-in CA $(date +%s)" \
        -keyout "$run/ca.key" -out "$run/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=updates.example" -keyout "$run/site.key" -out "$run/site.csr" 2>/dev/null
    printf 'subjectAltName=DNS:updates.example,DNS:launcher-updates.example\nextendedKeyUsage=serverAuth\n' > "$run/site.ext"
    openssl x509 -req -in "$run/site.csr" -CA "$run/ca.crt" -CAkey "$run/ca.key" -CAcreateserial -days 800 \
        -extfile "$run/site.ext" -out "$run/site.crt" 2>/dev/null
    openssl pkcs12 -export -in "$run/site.crt" -inkey "$run/site.key" -passout pass: -out "$run/site.pfx"
fi
cp "$run/ca.crt" /usr/local/share/ca-certificates/beldedex-stand-in-ca.crt
update-ca-certificates > /dev/null 2>&1
grep -q ' updates.example' /etc/hosts || echo '127.0.0.1 updates.example launcher-updates.example' >> /etc/hosts

# kernel32.dll's MoveFileEx, 7-Zip and the game client.
gcc -O2 -shared -fPIC -o "$run/libkernel32.so" "$here/kernel32.c"
mkdir -p "$HOME/.mono"
printf '<configuration><dllmap dll="i:kernel32.dll" target="%s" os="!windows"/></configuration>\n' "$run/libkernel32.so" > "$HOME/.mono/config"
gcc -O2 -o "$run/jaldaren.exe" "$here/jaldaren.c"

# The launcher beside its launcher-data, and a newer build of the same sources for the site.
dotnet build "$root/src/BeldeDex.csproj" -nologo -v q
next=2.0.142
dotnet build "$root/src/BeldeDex.csproj" -nologo -v q -c Next -p:Version=$next -o "$run/launcher-next"
# 7-Zip into launcher-data/tools beside the build and beside the newer build that SelfUpdater saves.
saved="${XDG_DATA_HOME:-$HOME/.local/share}/JaldarenStudio/Launcher/versions/$next"
for launcher in "$root/src/bin/Debug/net48" "$saved"; do
    mkdir -p "$launcher/launcher-data/tools"
    cp "$here/7za.exe" "$launcher/launcher-data/tools/7za.exe"
done
# Drive C: here. The default game folder C:\JaldarenStudio is one folder in the repo's root, which the
# saved build's folder, its working directory, links to. Mono's Process.Start turns a working
# directory's backslash into a slash, so C:/JaldarenStudio links to it too, for 7-Zip and the game.
mkdir -p "$root/C:\JaldarenStudio" "$root/C:" "$saved/C:"
ln -sfn "$root/C:\JaldarenStudio" "$saved/C:\JaldarenStudio"
for folder in "$root" "$saved"; do ln -sfn "$root/C:\JaldarenStudio" "$folder/C:/JaldarenStudio"; done

"$here/publish.sh" "$run/site" "$run"
dotnet build "$here/site-server" -nologo -v q -o "$run/site-server"
nohup dotnet "$run/site-server/SiteServer.dll" "$run/site" "$run/site.pfx" > "$run/site.log" 2>&1 &
echo $! > "$run/site.pid"
for attempt in $(seq 60); do
    curl -sf -o /dev/null https://launcher-updates.example/files/server-lock.json && exit 0
    sleep 0.5
done
echo "the stand-in site did not start: $(cat "$run/site.log")" >&2
exit 1
