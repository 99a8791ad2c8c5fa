#!/usr/bin/env bash
# Runs the setup program's jobs as its users start them, each test in a temp folder of its own with
# TMPDIR (where the error log goes) and HOME pointed there.
top=$(cd "$(dirname "$0")/.." && pwd)
exe=$top/bin/ProjectGSetup.exe
# Mono finds the shell link object's stand-in, bin/libole32.so, for "ole32.dll" here.
export LD_LIBRARY_PATH=$top/bin
passed=0 failed=0
setup() { mono "$exe" "$@"; }
# The program must exit 1 and log the given message.
refused() {
    local message=$1 rc=0; shift
    setup "$@" || rc=$?
    [ $rc = 1 ]
    grep -qF "$message" ProjectG-Setup-error.txt
}

extract_keeps_config_and_rewrites_launcher() {
    setup --extract-to d
    [ -f d/launcher-config.json ]
    cmp -s d/SDGO-Launcher.exe "$top/bin/SDGO-Launcher.exe"
    echo mine > d/launcher-config.json; echo old > d/SDGO-Launcher.exe
    setup --extract-to d
    grep -qx mine d/launcher-config.json
    cmp -s d/SDGO-Launcher.exe "$top/bin/SDGO-Launcher.exe"
}

extract_refuses_links() {
    mkdir real d; ln -s real linked; touch real/x; ln -s "$PWD/real/x" d/SDGO-Launcher.exe
    refused "Choose a normal installation folder." --extract-to linked
    refused "Linked files cannot be used." --extract-to d
}

smoke_test() { timeout 120 xvfb-run -a mono "$exe" --smoke-test; }

drive_ui() {
    timeout 120 xvfb-run -a mono "$exe" --verify-drive-ui out
    grep -q "verified for" out
    [ -f out.png ]
}

install_to() {
    setup --verify-install-to "$PWD/game"
    grep -qx "Target=$PWD/game/SDGO-Launcher.exe" "game/Project G Thailand.lnk"
    grep -qx "WorkingDirectory=$PWD/game" "game/Project G Thailand.lnk"
}

# The game subfolder is added under a plain folder only.
parent_to() {
    setup --verify-parent-to "$PWD/Games"
    grep -qx "Target=$PWD/Games/Project G Thailand/SDGO-Launcher.exe" "Games/Project G Thailand/Project G Thailand.lnk"
    setup --verify-parent-to "$PWD/ProjectGThailand/"
    grep -qx "Target=$PWD/ProjectGThailand/SDGO-Launcher.exe" "ProjectGThailand/Project G Thailand.lnk"
    mkdir mine; touch mine/SDGO-Launcher.exe
    setup --verify-parent-to "$PWD/mine"
    grep -qx "Target=$PWD/mine/SDGO-Launcher.exe" "mine/Project G Thailand.lnk"
    [ ! -e "mine/Project G Thailand" ]
}

shortcut_failure() {
    setup --verify-shortcut-failure "$PWD/game"
    [ -f game/launcher-config.json ]
    [ -f game/SDGO-Launcher.exe ]
    grep -q "ProjectGSetup.Shortcut" ProjectG-Setup-error.txt
}

# Clicks the Install button's centre (Location 349,343, Size 340,48) in the window with the default
# folder, and waits for setup to close.
install_button() {
    xvfb-run -a bash -c 'mono "$0" & setup=$!
        window=$(timeout 60 xdotool search --sync --onlyvisible --name "Setup 2.0.9" | head -1); sleep 1
        xdotool mousemove --window "$window" 519 367 click 1
        for i in $(seq 60); do kill -0 $setup 2>/dev/null || exit 0; sleep 1; done; kill $setup; exit 1' "$exe"
    local folder=$HOME/.local/share/ProjectGThailand
    [ -f "$folder/launcher-config.json" ]
    grep -qx "Target=$folder/SDGO-Launcher.exe" "$HOME/Desktop/Project G Thailand.lnk"
    for i in $(seq 30); do [ -f "$folder/launcher.log" ] && break; sleep 1; done
    grep -qx "Launcher started in $folder" "$folder/launcher.log"
}

for t in extract_keeps_config_and_rewrites_launcher extract_refuses_links smoke_test drive_ui install_to parent_to shortcut_failure install_button; do
    dir=$(mktemp -d)
    (set -e; cd "$dir"; export TMPDIR=$dir HOME=$dir; $t)
    if [ $? = 0 ]; then passed=$((passed + 1)); echo "ok   $t"; else failed=$((failed + 1)); echo "FAIL $t"; fi
    rm -rf "$dir"
done
echo "$passed passed, $failed failed"
[ $failed = 0 ]
