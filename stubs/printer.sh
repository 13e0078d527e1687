#!/usr/bin/env bash
# Stand-in for the printer: installs Debian's CUPS (and libgdiplus, which System.Drawing prints
# through), starts it and adds the queue FilePrinter, which prints PostScript into
# /var/spool/cups/FilePrinter.ps. Run as root, after `apt-get update`.
set -euo pipefail

apt-get install -y --no-install-recommends cups libgdiplus

# A file: device other than /dev/null needs FileDevice.
grep -q '^FileDevice Yes' /etc/cups/cups-files.conf || echo 'FileDevice Yes' >> /etc/cups/cups-files.conf
service cups restart

for attempt in $(seq 1 30); do
  lpstat -r >/dev/null 2>&1 && break
  sleep 1
done

lpadmin -p FilePrinter -E -v file:///var/spool/cups/FilePrinter.ps -m drv:///sample.drv/generic.ppd
lpstat -p FilePrinter
