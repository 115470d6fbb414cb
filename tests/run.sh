#!/usr/bin/env bash
# Runs each job of VideoHost as a player would: the program started with the root window as its
# parent, its stdin fed here, and the screen read back pixel by pixel. Needs an X display with a
# white root (make test starts one).
cd "$(dirname "$0")/.."
root=$(xwininfo -root -int | awk '/Window id/ {print $4}')
work=$(mktemp -d)
passed=0 failed=0

# Starts the program with a pipe on fd 3 as its stdin, and reads the handle it prints.
start() {
    rm -f "$work/in" && mkfifo "$work/in"
    mono bin/VideoHost.exe "$root" < "$work/in" > "$work/out" 2>/dev/null &
    pid=$!
    exec 3> "$work/in"
    for i in $(seq 100); do read -r handle < "$work/out" && [ -n "$handle" ] && return; sleep 0.1; done
}

stop() { exec 3>&-; wait "$pid" 2>/dev/null; }

# Polls the screen until each "x,y=0" (black) or "x,y=255" (white) holds, for up to ten seconds.
screen() {
    local format= want=
    for check in "$@"; do format+="%[pixel:p{${check%=*}}] "; want+="gray(${check#*=}) "; done
    for i in $(seq 50); do
        import -window root "$work/shot.png"
        [ "$(convert "$work/shot.png" -format "$format" info:)" = "$want" ] && return
        sleep 0.2
    done
    return 1
}

check() {
    if "$@"; then passed=$((passed + 1)); echo "ok: $1"; else failed=$((failed + 1)); echo "FAILED: $1"; fi
}

# Starts the program, writes the input to it and polls the screen for the checks.
shows() {
    start
    printf "$1" >&3
    shift
    screen "$@"
    local result=$?
    stop
    return $result
}

handshake() {
    start
    [[ $handle =~ ^[0-9]+$ ]] && xwininfo -id "$handle" > /dev/null
    local result=$?
    stop
    return $result
}

# The surface 300 by 200 at 10,20, black inside each edge, with the white root just outside.
layout() { shows '10,20,300,200,1\n' 11,21=0 308,21=0 11,218=0 308,218=0 9,100=255 310,100=255 150,19=255 150,220=255; }

# A rectangle, an ellipse, a rounded rectangle and a play triangle, then a partial group of seven.
# Each hole is white at its centre; the ellipse's and the rounded rectangle's corners stay black.
holes() {
    shows '10,20,300,200,1,10,10,60,60,0,0,0,0,100,10,160,60,1,0,0,0,10,100,60,150,5,20,20,0,100,100,160,160,2,0,0,0,200,100,260,160,0,0,0\n' \
        45,55=255 140,55=255 45,145=255 142,150=255 90,55=0 111,31=0 21,121=0 240,150=0
}

# Visible 0, a malformed line and a line of fewer than five values each hide a shown surface.
hide() {
    local result=0
    start
    for line in 10,20,300,200,0 10,20,abc,200,1 10,20,300,200; do
        echo 10,20,300,200,1 >&3
        screen 160,120=0 || result=1
        echo "$line" >&3
        screen 160,120=255 || result=1
    done
    stop
    return $result
}

# Two layouts written at once: the second shows.
burst() { shows '10,20,300,200,1\n400,300,200,100,1\n' 450,350=0 160,120=255; }

close() {
    start
    exec 3>&-
    for i in $(seq 50); do kill -0 "$pid" 2>/dev/null || return 0; sleep 0.1; done
    kill "$pid"
    return 1
}

bad_start() {
    mono bin/VideoHost.exe > /dev/null 2>&1
    [ $? = 1 ] || return 1
    mono bin/VideoHost.exe abc > /dev/null 2>&1
    [ $? = 1 ]
}

check handshake
check layout
check holes
check hide
check burst
check close
check bad_start
rm -rf "$work"
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
