#!/usr/bin/env bash
# The one test command: installs what is missing (Debian packages), builds every project, runs every test.
set -euo pipefail
cd "$(dirname "$0")"

packages=(mono-complete xvfb libmp3lame0)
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
dotnet test tests/RadioStudio.Tests
