#!/usr/bin/env bash
# Sets up CUPS with the virtual PDF printer "PDF" (cups-pdf) that the printing queues print to.
# Idempotent: starts cupsd if it is not running and adds the printer if it is missing. Printed files land in $HOME/PDF.
set -u
pgrep -x cupsd >/dev/null || /usr/sbin/cupsd
for _ in $(seq 50); do lpstat -r 2>/dev/null | grep -q "scheduler is running" && break; sleep 0.1; done
lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -v cups-pdf:/ -E -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd
exit 0
