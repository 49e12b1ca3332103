#!/usr/bin/env bash
# Stand-in for a serial caller-ID box or modem, part 2: builds modemshim.so, links a socat pty
# pair as DIR/COMn (the port WebPos opens; Mono resolves COMn in WebPos.exe's folder) and
# DIR/cid-in (the device's side), and writes caller-ID lines to the device's side.
#   bash stubs/callerid/callerid.sh start DIR [COM7]   # pty pair; keep it running in the background
#   bash stubs/callerid/callerid.sh ring DIR [NUMBER]  # writes "NMBR = NUMBER" as a box would
#   bash stubs/callerid/callerid.sh read DIR           # prints what WebPos sent (modem AT commands)
# Start WebPos with LD_PRELOAD=$PWD/stubs/callerid/modemshim.so so SerialPort can open the pty.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
cmd="${1:-}"; dir="${2:-}"
[ -n "$cmd" ] && [ -n "$dir" ] || { sed -n '2,8p' "$0"; exit 2; }
case "$cmd" in
  start)
    command -v socat >/dev/null || { apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq socat >/dev/null; }
    [ "$here/modemshim.c" -nt "$here/modemshim.so" ] && cc -shared -fPIC -o "$here/modemshim.so" "$here/modemshim.c" -ldl
    exec socat "pty,raw,echo=0,link=$dir/${3:-COM7}" "pty,raw,echo=0,link=$dir/cid-in" ;;
  ring) printf 'DATE = %s\r\nNMBR = %s\r\nNAME = O\r\n' "$(date +%m%d)" "${3:-05321234567}" > "$dir/cid-in" ;;
  read) timeout 3 cat "$dir/cid-in" | tr '\r' '\n' || true ;;
  *) sed -n '2,8p' "$0"; exit 2 ;;
esac
