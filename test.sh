#!/usr/bin/env bash
# The one test command: installs what is missing (Debian packages), builds every project, runs every test.
set -euo pipefail
cd "$(dirname "$0")"

packages=(mono-complete xvfb libmp3lame0 icecast2 xdotool x11-utils curl)
missing=()
for package in "${packages[@]}"; do
    dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi

dotnet build 001_RadioStudioUpdater
dotnet build 002_RadioStudio
dotnet build stubs/update-server/installer -o stubs/update-server/www

# The streaming server for the broadcast tests: Debian's icecast2 with stubs/icecast/icecast.xml.
icecast_dir=/tmp/radiostudio-icecast
stop_icecast() {
    if [ -f "$icecast_dir/icecast.pid" ]; then
        kill "$(cat "$icecast_dir/icecast.pid")" 2>/dev/null || true
        rm -f "$icecast_dir/icecast.pid"
        sleep 1
    fi
}
stop_icecast
mkdir -p "$icecast_dir"
chown nobody:nogroup "$icecast_dir"
icecast2 -b -c stubs/icecast/icecast.xml >/dev/null
trap stop_icecast EXIT
for _ in $(seq 50); do
    python3 -c 'import json, urllib.request; json.load(urllib.request.urlopen("http://127.0.0.1:18000/status-json.xsl"))' 2>/dev/null && break
    sleep 0.2
done

dotnet test tests/RadioStudio.Tests

# The updater's jobs under Mono and Xvfb against the update-server stand-in.
xvfb-run -a tests/updater/run.sh
