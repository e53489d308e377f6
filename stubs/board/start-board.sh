#!/usr/bin/env bash
# Stand-in for the flight board and its serial line, which these machines lack: starts the
# simulated board (board.py) on one end of a socat pseudo-terminal pair and links the other end
# as a serial port the program lists, after building the modem-line shim (modemlines.c) that
# Mono's SerialPort needs to open a pseudo-terminal.
#
#   stubs/board/start-board.sh [PORT] [board.py options]   runs until Ctrl+C or SIGTERM
#       PORT defaults to /dev/ttyUSB90 (Mono lists /dev/ttyS*, /dev/ttyUSB*, /dev/ttyACM*;
#       creating the link there needs root). Options, e.g. --param Kp_att_roll=12.5, --rate 50,
#       --amplitude 20, --gps (GPS fixes instead of the relative position): see board.py --help.
#   stubs/board/start-board.sh --shim                      only builds the shim, prints its path
#
# Needs socat, gcc and python3.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
work="${TMPDIR:-/tmp}/wrgs-board"
mkdir -p "$work"
shim="$work/libwrgsmodemlines.so"
if [ ! -f "$shim" ] || [ "$here/modemlines.c" -nt "$shim" ]; then
    gcc -shared -fPIC -O2 -o "$shim.$$" "$here/modemlines.c" -ldl
    mv -f "$shim.$$" "$shim"
fi
if [ "${1:-}" = "--shim" ]; then
    echo "$shim"
    exit 0
fi

port=/dev/ttyUSB90
if [ $# -gt 0 ] && [ "${1#-}" = "$1" ]; then
    port="$1"
    shift
fi
boardend="$work/board-$$"
socat_pid=""
board_pid=""
cleanup() {
    trap - EXIT INT TERM
    [ -n "$board_pid" ] && kill "$board_pid" 2>/dev/null || true
    [ -n "$socat_pid" ] && kill "$socat_pid" 2>/dev/null || true
    wait 2>/dev/null || true
    rm -f "$boardend"
    [ -L "$port" ] && rm -f "$port" || true
}
trap cleanup EXIT
trap 'exit 0' INT TERM

[ -L "$port" ] && rm -f "$port"
socat pty,raw,echo=0,link="$port" pty,raw,echo=0,link="$boardend" 2>"$work/socat-$$.log" &
socat_pid=$!
for _ in $(seq 100); do
    [ -e "$port" ] && [ -e "$boardend" ] && break
    kill -0 "$socat_pid" 2>/dev/null || { cat "$work/socat-$$.log" >&2; exit 1; }
    sleep 0.05
done
rm -f "$work/socat-$$.log"
python3 "$here/board.py" "$boardend" "$@" &
board_pid=$!

echo "Board stand-in running on port $port (Ctrl+C stops it)."
echo "Start the program with the shim, choose $port on 串口通讯 and press 连接:"
echo "  LD_PRELOAD=$shim mono bin/Debug/net48/WaterRocketGroundStation.exe"
wait "$board_pid"
