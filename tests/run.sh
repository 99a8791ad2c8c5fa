#!/usr/bin/env bash
# Runs the setup program's jobs as its users start them, each test in a temp folder of its own with
# TMPDIR (where the error log goes) and HOME pointed there.
top=$(cd "$(dirname "$0")/.." && pwd)
exe=$top/bin/ProjectGSetup.exe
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

for t in extract_keeps_config_and_rewrites_launcher extract_refuses_links smoke_test drive_ui; do
    dir=$(mktemp -d)
    (set -e; cd "$dir"; export TMPDIR=$dir HOME=$dir; $t)
    if [ $? = 0 ]; then passed=$((passed + 1)); echo "ok   $t"; else failed=$((failed + 1)); echo "FAIL $t"; fi
    rm -rf "$dir"
done
echo "$passed passed, $failed failed"
[ $failed = 0 ]
