#!/usr/bin/env bash
# Stand-in for the BTP-X66 receipt printer: a virtual CUPS printer of that name on the cups-pdf backend, so that
# each receipt the client prints becomes a PDF (for root in /root/PDF, else in ~/PDF). Needs root for the install.
set -e
if ! command -v lpadmin >/dev/null || [ ! -f /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd ]; then
    apt-get install -y cups printer-driver-cups-pdf
fi
pgrep -x cupsd >/dev/null || cupsd
for i in $(seq 1 20); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.5; done
lpadmin -p BTP-X66 -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
lpstat -p BTP-X66
