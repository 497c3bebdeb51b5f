#!/bin/sh
# Builds QFUtil into out/ and starts it there, with the stand-ins of stubs/ (see README): the
# device list that WMI gives on Windows, the board on COM3, and the modem-line shim for its
# pseudo-terminal. Under xvfb-run where there is no display.
set -e
cd "$(dirname "$0")"
dotnet build src/QFUtil.csproj -o out
gcc -shared -fPIC -o out/ptyioctl.so stubs/ptyioctl.c -ldl
cd out
printf 'Name\tCaption\tPNPDeviceID\nUSB Serial Device (COM3)\tUSB Serial Device (COM3)\tUSB\\VID_0403&PID_6001\\A10K1234\n' > Win32_PnPEntity.txt
rm -f COM3
python3 board.py COM3 &
board=$!
trap 'kill $board' EXIT
while [ ! -e COM3 ]; do sleep 0.1; done
display=""
[ -n "$DISPLAY" ] || display="xvfb-run -a"
$display env LD_PRELOAD="$PWD/ptyioctl.so" mono QFUtil.exe
