#!/bin/sh
# A release's installer, run as root by `linuxmonitor self-update`: puts this release's linuxmonitor over
# /opt/linuxmonitor/linuxmonitor and restarts the service.
set -e
here=$(dirname "$0")
install -m 0755 "$here/linuxmonitor" /opt/linuxmonitor/linuxmonitor.new
mv /opt/linuxmonitor/linuxmonitor.new /opt/linuxmonitor/linuxmonitor
systemctl restart linuxmonitor.service
