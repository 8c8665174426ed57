#!/usr/bin/env bash
# Tests of the launcher and the installer, through the built programs under Mono.
# Run after the build, under an X server: xvfb-run -a bash tests/run.sh (see README.md)
cd "$(dirname "$0")/.." || exit 1
R=$PWD
EXE=$R/Stub/bin/Release/net48/CrownPS.exe
JAVAW=$R/stubs/javaw/bin/Release/net48/javaw.exe
SETUP=$R/Setup/bin/Release/net48/Setup.exe
export MONO_IOMAP=all
unset $(compgen -v XDG_)
pass=0 fail=0

# A game folder laid out as the installer lays it
game() { mkdir -p "$1/jre/bin"; cp "$EXE" "$R/stubs/CrownPS.jar" "$1/"; cp "$JAVAW" "$1/jre/bin/"; }
# Waits up to 20 s for javaw.log in game folder $1 to hold the start line, with the arguments $2
started() {
    local line="[-Xmx768m] [-Xss2m] [-XX:CompileThreshold=1500] [-jar] [$1/CrownPS.jar]$2"
    for _ in $(seq 100); do grep -qxF -- "$line" "$1/javaw.log" 2>/dev/null && return; sleep 0.2; done
    echo "  no '$line' in $1/javaw.log"; return 1
}
# Starts a program in the background; close waits for the window titled $1, presses key $2 in it
# and returns the program's exit code
start() { timeout 60 mono "$@" & P=$!; }
close() {
    local w; w=$(timeout 30 xdotool search --sync --onlyvisible --name "$1" | head -1)
    [ -n "$w" ] || { echo "  no window '$1'"; kill $P; return 99; }
    xdotool windowfocus --sync "$w" key "$2"; wait $P
}
# The stand-in update server on port $2, serving folder $1; stopped when the test ends
serve() {
    bash "$R/stubs/update-server.sh" "$1" "$2" >/dev/null 2>&1 & SRV=$!
    trap "kill $SRV 2>/dev/null || true" EXIT
    for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$2") 2>/dev/null && return; sleep 0.2; done
    return 1
}
run() {
    HOME=$(mktemp -d); export HOME; T=$HOME
    (set -eE; trap 'echo "  failed: $BASH_COMMAND"' ERR; "$1")
    if [ $? = 0 ]; then pass=$((pass + 1)); echo "ok   $1"; else fail=$((fail + 1)); echo "FAIL $1"; fi
}

launcher_starts_game() {
    game "$T/g"
    timeout 60 mono "$T/g/CrownPS.exe" --no-self-update "a b" 'q"x'
    started "$T/g" " [a b] [qx]"
    [ ! -e "$T/g/update.log" ]
}

launcher_error_boxes() {
    local rc=0
    game "$T/a"; rm -r "$T/a/jre"
    start "$T/a/CrownPS.exe" --no-self-update; close '^QuadeTix$' Return || rc=$?
    [ $rc = 1 ]
    rc=0; game "$T/b"; echo text > "$T/b/jre/bin/javaw.exe"
    start "$T/b/CrownPS.exe" --no-self-update; close '^QuadeTix$' Return || rc=$?
    [ $rc = 1 ]; [ ! -e "$T/b/javaw.log" ]
}

launcher_self_update() {
    game "$T/g"; mkdir "$T/s"; echo "game v2" > "$T/s/CrownPS.jar"; serve "$T/s" 18443
    QUADETIX_MANIFEST_URL=https://localhost:18443/client/launcher.json timeout 60 mono "$T/g/CrownPS.exe" x
    cmp "$T/s/CrownPS.jar" "$T/g/CrownPS.jar"; cmp "$R/stubs/CrownPS.jar" "$T/g/CrownPS.jar.old"
    grep -q "updated launcher to $(sha256sum < "$T/s/CrownPS.jar" | cut -c1-64)" "$T/g/update.log"
    started "$T/g" " [x]"
}

launcher_update_skipped() {
    export QUADETIX_MANIFEST_URL=https://localhost:18444/client/launcher.json
    mkdir "$T/s"; echo "game v2" > "$T/s/CrownPS.jar"; serve "$T/s" 18444
    # already current
    game "$T/a"; cp "$T/s/CrownPS.jar" "$T/a/"; timeout 60 mono "$T/a/CrownPS.exe"
    started "$T/a"; [ ! -e "$T/a/CrownPS.jar.old" ]; [ ! -e "$T/a/update.log" ]
    # the served jar is not the one the manifest names
    echo "game v3" > "$T/s/CrownPS.jar"; game "$T/b"; timeout 60 mono "$T/b/CrownPS.exe"
    grep -q "update skipped: download does not match the manifest" "$T/b/update.log"
    # a manifest whose url is not https
    sed -i 's|https:|http:|' "$T/s/client/launcher.json"; game "$T/c"; timeout 60 mono "$T/c/CrownPS.exe"
    grep -q "update skipped: bad manifest" "$T/c/update.log"
    # no server
    kill $SRV; wait $SRV || true; game "$T/d"; timeout 60 mono "$T/d/CrownPS.exe"
    grep -q "update skipped: " "$T/d/update.log"
    for d in b c d; do
        started "$T/$d"; cmp "$R/stubs/CrownPS.jar" "$T/$d/CrownPS.jar"; [ ! -e "$T/$d/CrownPS.jar.old" ]
    done
}

A=.local/share/CrownPS

setup_silent_install() {
    mkdir -p "$T/.local/share/LorbefenTestRSPS" "$T/Desktop" "$T/$A/jre.old-1"
    touch "$T/Desktop/Lorbefen Test RSPS.lnk" "$T/$A/CrownPS.jar.old"
    timeout 60 mono "$SETUP" /silent > /dev/null 2>&1 || true # the shortcut step needs Windows
    for f in CrownPS.exe CrownPS.jar jre/bin/javaw.exe; do [ -f "$T/$A/$f" ]; done
    for f in .local/share/LorbefenTestRSPS "Desktop/Lorbefen Test RSPS.lnk" $A/jre.old-1 $A/CrownPS.jar.old; do
        [ ! -e "$T/$f" ]
    done
    timeout 60 mono "$T/$A/CrownPS.exe" --no-self-update
    started "$T/$A"
}

setup_waits_for_game() {
    local rc=0
    mkdir -p "$T/$A/jre/bin"; cp /bin/sleep "$T/$A/jre/bin/java"; "$T/$A/jre/bin/java" 60 & local java=$!
    start "$SETUP"; close '^CrownPS Setup$' Escape || rc=$?
    kill $java
    [ $rc = 1 ]; [ ! -e "$T/$A/CrownPS.exe" ]
}

setup_window() {
    start "$SETUP"
    timeout 30 xdotool search --sync --onlyvisible --name '^CrownPS Setup$' > /dev/null
    close '^CrownPS$' Return || true # the box that ends the install here: the shortcut step needs Windows
    for f in CrownPS.exe CrownPS.jar jre/bin/javaw.exe; do [ -f "$T/$A/$f" ]; done
}

for t in launcher_starts_game launcher_error_boxes launcher_self_update launcher_update_skipped \
    setup_silent_install setup_waits_for_game setup_window; do
    run $t
done
echo "$pass passed, $fail failed"
[ $fail = 0 ]
