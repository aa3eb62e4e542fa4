#!/usr/bin/env bash
# Runs the example as a cm-put service would, through the stand-ins: the portal (stubs/portal) on 127.0.0.1,
# reached as http_proxy, serving the satin-watch stand-in, and the registry (stubs/registry).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build -v q --nologo
out=$(mktemp -d /tmp/satin-example.XXXXXX)
home=$out/home/
mkdir -p "${home}stash" "$out/downloads"
cp stubs/satin-watch/bin/Debug/net48/satin-watch.exe "$out/downloads/satin-watch.txt"
printf 'site name=Example Hotel\nsite #=000012345\n' > "${home}External\\satin-site-id.txt"
echo "[cm]" > "${home}cm.ini"
echo "availability" > "${home}availability.txt"
python3 stubs/portal/portal.py 0 "$out/portal" "$out/downloads" > "$out/portal.txt" 2>&1 &
portal=$!
trap 'kill $portal; pkill -f "^${home}satin-" || true' EXIT
until port=$(grep -o '[0-9]*$' "$out/portal.txt"); do sleep 0.2; done
(cd "$home" && http_proxy=http://127.0.0.1:$port MONO_REGISTRY_PATH=$OLDPWD/stubs/registry \
    mono "$OLDPWD/example/bin/Debug/net48/example.exe" "$home")
echo "The service home (log, settings, interface in-file, satin-watch.exe): $home"
echo "The portal's data (records by action, uploads by site): $out/portal"
ls -R "$out/portal"
