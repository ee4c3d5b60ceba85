#!/usr/bin/env bash
# Stand-in for the COM port and its cable: a null-modem pair of pseudo-terminals from socat.
# The server's end is /dev/ttyUSB0 (a name Mono's SerialPort.GetPortNames lists), the sending
# device's end /tmp/filetran-client (a name it does not list). Builds modemlines.c when its
# library is missing, runs the command it is given with that library in LD_PRELOAD, and stops
# the pair when the command ends.
# Use: stubs/serial-line.sh COMMAND [ARGUMENTS...]
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
[ -f "$stubs/modemlines.so" ] || gcc -shared -fPIC -O2 -o "$stubs/modemlines.so" "$stubs/modemlines.c" -ldl
socat pty,raw,echo=0,link=/dev/ttyUSB0 pty,raw,echo=0,link=/tmp/filetran-client &
line=$!
trap 'kill $line 2>/dev/null' EXIT
while [ ! -e /dev/ttyUSB0 ] || [ ! -e /tmp/filetran-client ]; do sleep 0.1; done
LD_PRELOAD="$stubs/modemlines.so${LD_PRELOAD:+:$LD_PRELOAD}" "$@"
