#!/bin/bash
# Stands in for the serial cables: socat pseudo-terminal pairs, the program's end at
# /dev/ttyUSB-NAME, the device stand-in's end at $LINKDIR/NAME. Run as root. Both the program and
# the device stand-ins run with the LD_PRELOAD that `up` prints (Mono's SerialPort needs it on a pty).
#   link.sh up [WORKDIR]    the pairs COM8 COM9 KFORCE-L KFORCE-R, and \\.\COM8, \\.\COM9 in WORKDIR
#   link.sh pair NAME       one more pair
#   link.sh down [WORKDIR]  ends the pairs and removes the links
set -e
HERE="$(cd "$(dirname "$0")" && pwd)"
LINKDIR="${LINKDIR:-/tmp/solvira-link}"
PIDS="$LINKDIR/socat.pids"

pair()
{
    local name="$1"
    mkdir -p "$LINKDIR"
    rm -f "/dev/ttyUSB-$name" "$LINKDIR/$name"
    socat "PTY,link=/dev/ttyUSB-$name,raw,echo=0" "PTY,link=$LINKDIR/$name,raw,echo=0" >/dev/null 2>&1 &
    echo "$! $name" >> "$PIDS"
    for _ in $(seq 50); do
        [ -e "/dev/ttyUSB-$name" ] && [ -e "$LINKDIR/$name" ] && return 0
        sleep 0.1
    done
    echo "link.sh: pair $name did not come up" >&2
    return 1
}

case "$1" in
    up)
        WORKDIR="${2:-.}"
        if [ ! -f "$HERE/build/libptyshim.so" ]; then
            mkdir -p "$HERE/build"
            gcc -shared -fPIC -o "$HERE/build/libptyshim.so" "$HERE/ptyshim.c" -ldl
        fi
        for name in COM8 COM9 KFORCE-L KFORCE-R; do
            pair "$name"
        done
        mkdir -p "$WORKDIR"
        ln -sfn /dev/ttyUSB-COM8 "$WORKDIR/\\\\.\\COM8"
        ln -sfn /dev/ttyUSB-COM9 "$WORKDIR/\\\\.\\COM9"
        echo "LD_PRELOAD=$HERE/build/libptyshim.so"
        ;;
    pair)
        pair "$2"
        ;;
    down)
        WORKDIR="${2:-.}"
        if [ -f "$PIDS" ]; then
            while read -r pid name; do
                kill "$pid" 2>/dev/null || true
                rm -f "/dev/ttyUSB-$name" "$LINKDIR/$name"
            done < "$PIDS"
            rm -f "$PIDS"
        fi
        rm -f "$WORKDIR/\\\\.\\COM8" "$WORKDIR/\\\\.\\COM9"
        ;;
    *)
        echo "usage: link.sh up [WORKDIR] | pair NAME | down [WORKDIR]" >&2
        exit 2
        ;;
esac
