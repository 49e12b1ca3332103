#!/usr/bin/env bash
# Stand-in for a receipt printer: a CUPS queue that writes each job as a PDF file
# (Debian's cups + printer-driver-cups-pdf). As root the PDFs land in /root/PDF/.
# Usage: bash stubs/printer.sh [QUEUE]   (default queue name: FisPDF)
# Then give the printer's "device" the queue name in /api/admin/printers/save.
set -euo pipefail
q="${1:-FisPDF}"
if ! command -v cupsd >/dev/null || [ ! -e /usr/lib/cups/backend/cups-pdf ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq cups printer-driver-cups-pdf >/dev/null
fi
pgrep -x cupsd >/dev/null || cupsd
for i in $(seq 1 20); do lpstat -r >/dev/null 2>&1 && break; sleep 0.5; done
lpadmin -p "$q" -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
lpstat -p "$q"
