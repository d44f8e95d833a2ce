#!/bin/sh
# Stand-in for the shop's printer: starts Debian's CUPS with the cups-pdf backend and makes a
# printer named PDF the default, so System.Drawing's PrinterSettings finds a valid printer.
set -e
pgrep -x cupsd >/dev/null || cupsd
until lpstat -r 2>/dev/null | grep -q "scheduler is running"; do sleep 0.2; done
lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
lpadmin -d PDF
