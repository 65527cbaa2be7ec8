#!/usr/bin/env bash
# Starts the stand-ins of a tps32mx chip (stubs/ChipStandIn): its UART bootloader as a serial
# port at $TPS32MX_UART (socat gives it a pty) and OpenOCD's telnet port at 127.0.0.1:$TPS32MX_TELNET_PORT.
# It builds the LD_PRELOAD library (stubs/ptyioctl) that lets Mono's SerialPort open that pty.
#   bash stubs/standins.sh                 run them until Ctrl-C
#   bash stubs/standins.sh -- COMMAND...   run COMMAND with LD_PRELOAD set, then stop them
set -e
here=$(cd "$(dirname "$0")" && pwd)
export TPS32MX_UART=${TPS32MX_UART:-/tmp/tps32mx-uart}
export TPS32MX_TELNET_PORT=${TPS32MX_TELNET_PORT:-4444}
lib=$here/ptyioctl/libptyioctl.so
[ -f "$lib" ] || gcc -shared -fPIC -o "$lib" "$here/ptyioctl/ptyioctl.c" -ldl
rm -f "$TPS32MX_UART"
dotnet build "$here/ChipStandIn/ChipStandIn.csproj" -v q -nologo >/dev/null
exe=$here/ChipStandIn/bin/Debug/net48/ChipStandIn.exe
socat pty,raw,echo=0,link="$TPS32MX_UART" EXEC:"mono $exe uart" &
uart=$!
mono "$exe" telnet 127.0.0.1 "$TPS32MX_TELNET_PORT" &
telnet=$!
trap 'kill $uart $telnet 2>/dev/null' EXIT
for _ in $(seq 50); do
    [ -e "$TPS32MX_UART" ] && (exec 3<>"/dev/tcp/127.0.0.1/$TPS32MX_TELNET_PORT") 2>/dev/null && break
    sleep 0.2
done
echo "serial port: $TPS32MX_UART (any baud rate)"
echo "telnet:      127.0.0.1:$TPS32MX_TELNET_PORT"
if [ "$1" = "--" ]; then
    shift
    LD_PRELOAD=$lib "$@"
else
    wait
fi
