#!/usr/bin/env bash
# U1-U4: the built RadioStudioUpdater.exe under Mono, run as a user does against the update-server
# stand-in: "Kontrol Et ve Güncelle" is pressed with xdotool. Run inside xvfb-run (./test.sh does).
set -u
root=$(cd "$(dirname "$0")/../.." && pwd)
updater="$root/001_RadioStudioUpdater/bin/Debug/net48/RadioStudioUpdater.exe"
served="$root/stubs/update-server/www"
port=18080
passed=0
failed=0

# The updater's window and its message boxes, which share its caption.
windows() { xdotool search --name '^BRAVANIA Radio Studio G' 2>/dev/null; }

check() { # description, then the test command
    if "${@:2}" >/dev/null; then echo "  ok: $1"; else echo "  FAILED: $1"; failures=$((failures + 1)); fi
}

# Serves $site on 127.0.0.1:$port, starts the updater with a TMPDIR and HOME of its own and presses a
# button, by default "Kontrol Et ve Güncelle" (Left 280, Top 164, 240x34 in the window).
start_and_press() {
    local button_x=${1:-400}
    log="$case_dir/server.log"
    python3 -m http.server --bind 127.0.0.1 "$port" --directory "$site" >"$log" 2>&1 &
    server=$!
    for _ in $(seq 50); do curl -s -I -o /dev/null "http://127.0.0.1:$port/" && break; sleep 0.1; done
    env -u XDG_DATA_HOME RADIOSTUDIO_UPDATE_URL="http://127.0.0.1:$port" TMPDIR="$case_dir/tmp" HOME="$case_dir/home" \
        mono "$updater" >"$case_dir/updater.log" 2>&1 &
    app=$!
    window=
    for _ in $(seq 100); do
        window=$(windows | head -1)
        [ -n "$window" ] && break
        sleep 0.2
    done
    eval "$(xdotool getwindowgeometry --shell "$window")"
    sleep 1
    xdotool mousemove $((X + button_x)) $((Y + 181)) click 1
}

finish() {
    kill "$app" "$server" 2>/dev/null
    wait "$app" "$server" 2>/dev/null
    if [ "$failures" -eq 0 ]; then passed=$((passed + 1)); rm -rf "$case_dir"; else failed=$((failed + 1)); cat "$case_dir/updater.log"; fi
}

new_case() {
    echo "$1"
    failures=0
    case_dir=$(mktemp -d)
    mkdir -p "$case_dir/tmp" "$case_dir/home"
    site="$case_dir/site"
    mkdir -p "$site"
}

exited_within() { for _ in $(seq $(($1 * 5))); do kill -0 "$app" 2>/dev/null || return 0; sleep 0.2; done; return 1; }
boxes() { windows | wc -l; }

new_case "U2: a newer version is downloaded, started, and the updater closes"
cp "$served"/* "$site"/
start_and_press
check "the updater closes by itself" exited_within 30
check "the setup file arrived in TMPDIR" compgen -G "$case_dir/tmp/BRAVANIA-RadioStudio-Setup-*.exe"
check "no .part is left" test -z "$(compgen -G "$case_dir/tmp/*.part")"
check "the installer stand-in was started" grep -q "setup started" "$case_dir/tmp/setup-started.log"
finish

new_case "U1: the installed version is current, nothing is downloaded"
install_dir="$case_dir/home/.local/share/Programs/BRAVANIA Teknoloji/Radio Studio"
mkdir -p "$install_dir"
cp "$root/002_RadioStudio/bin/Debug/net10.0/RadioStudio.dll" "$install_dir/RadioStudio.exe"
echo '{ "version": "2.3.4" }' >"$site/version.json"
start_and_press
sleep 4
check "the updater stays open" kill -0 "$app"
check "its information box is shown" test "$(boxes)" -ge 2
check "only the manifest was requested" test "$(grep -c '"GET ' "$log")" -eq 1 -a "$(grep -c '"GET /version.json' "$log")" -eq 1
check "nothing was downloaded" test -z "$(ls "$case_dir/tmp")"
finish

new_case "U3: the download fails, nothing is started, the updater stays open"
echo "{ \"latest_version\": \"9.9.9\", \"download_url\": \"http://127.0.0.1:$port/missing-setup.exe\" }" >"$site/version.json"
start_and_press
sleep 4
check "the download was asked for and failed" grep -q '"GET /missing-setup.exe?t=[0-9]* HTTP/1.1" 404' "$log"
check "the updater stays open with its warning box" test "$(boxes)" -ge 2 -a -n "$(kill -0 "$app" && echo alive)"
check "nothing was started" test ! -e "$case_dir/tmp/setup-started.log"
finish

new_case "U4: Kapat closes the window"
start_and_press 195 # "Kapat": Left 130, Top 164, 130x34
check "the updater closes" exited_within 10
check "nothing was requested" test "$(grep -c '"GET ' "$log")" -eq 0
finish

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
