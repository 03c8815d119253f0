#!/bin/sh
# Builds, then runs all tests inside a private network namespace (loopback only, with multicast),
# so that every request and mDNS packet of the tests stays on this machine.
set -e
cd "$(dirname "$0")"
dotnet build Meltalor.slnx
unshare -n sh -c 'ip link set lo up && ip link set lo multicast on && ip route add 224.0.0.0/4 dev lo && ip addr add 192.0.2.1/32 dev lo && dotnet test Meltalor.slnx --no-build'
