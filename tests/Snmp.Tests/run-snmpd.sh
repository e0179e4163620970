#!/usr/bin/env bash
# Starts (start) or stops (stop) Debian's snmpd with the tests' config on 127.0.0.1:161.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
state=/tmp/synebex-snmpd
# Any snmpd already running (Debian's own service too) holds the port: it goes first.
pkill -x snmpd && sleep 0.5 || true
case "${1:-start}" in
  start)
    rm -rf "$state"; mkdir -p "$state"
    SNMP_PERSISTENT_DIR="$state" /usr/sbin/snmpd -C -c "$here/snmpd.conf" -Lf "$state/snmpd.log" -p "$state/snmpd.pid" udp:127.0.0.1:161
    for i in $(seq 50); do snmpget -v1 -c public -t 0.2 -r 0 127.0.0.1 1.3.6.1.2.1.1.5.0 >/dev/null 2>&1 && exit 0; sleep 0.2; done
    cat "$state/snmpd.log"; exit 1 ;;
  stop) ;;
esac
