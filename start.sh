#!/bin/bash
# Builds OrderPrint, starts its stand-ins (stubs/) and runs it under Xvfb with trayer as the tray.
# Settings come from environment variables, so ~/.config/OrderPrint/appsettings.json is never
# written; where that file has a key, it wins.
#   WEBSOCKET_URL  default ws://127.0.0.1:8765/ws; set it empty to start with no URL
#   TOKEN          the token OrderPrint sends (default demo-token)
#   SERVER_TOKEN   the token the stand-in server accepts (default demo-token)
#   PRINT_MODE     0 print, 1 save as PDF, 2 both (default 1)
#   PDF_SAVE_PATH  where PDFs are saved (default: ~/OrderPrint)
#   NO_PRINTER     set to start without starting the CUPS printer
set -e
cd "$(dirname "$0")"
port=8765
dotnet build src -v q -nologo
dotnet build stubs/OrderServer -v q -nologo
sh stubs/link-chromium.sh src/bin/Debug/net48
[ -n "$NO_PRINTER" ] || sh stubs/start-printer.sh

trap 'kill $(jobs -p) 2>/dev/null' EXIT
dotnet stubs/OrderServer/bin/Debug/net10.0/OrderServer.dll --urls "http://127.0.0.1:$port" \
    --token "${SERVER_TOKEN-demo-token}" --shop "Demo Shop" &
Xvfb :99 -screen 0 1280x800x24 &
export DISPLAY=:99
sleep 1
trayer --edge top --align right --widthtype request --height 24 &

export PATH="$PWD/stubs/bin:$PATH"
export PrinterSettings__WebSocketUrl="${WEBSOCKET_URL-ws://127.0.0.1:$port/ws}"
export PrinterSettings__Token="${TOKEN-demo-token}"
export PrinterSettings__PrintMode="${PRINT_MODE-1}"
export PrinterSettings__PdfSavePath="${PDF_SAVE_PATH-}"
mono src/bin/Debug/net48/OrderPrint.exe
