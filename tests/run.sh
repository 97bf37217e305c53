#!/bin/bash
# Builds the solution, then runs every test inside a network and mount namespace of this run's
# own: loopback up with multicast routed on it, and a veth pair (veth0 192.0.2.1/24, veth1),
# under an X server of its own (Xvfb) for the updater window.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build KVMExtender.slnx -v q -nologo
NS=kvmtest$$
ip netns add "$NS"
trap 'ip netns del "$NS"' EXIT
ip -n "$NS" link set lo up
ip -n "$NS" link set lo multicast on
ip -n "$NS" route add 224.0.0.0/4 dev lo
ip -n "$NS" link add veth0 type veth peer name veth1
ip -n "$NS" addr add 192.0.2.1/24 dev veth0
ip -n "$NS" link set veth0 up
ip -n "$NS" link set veth1 up
ip netns exec "$NS" unshare -m --propagation private \
    env PATH="$PWD/stubs/connman:$PATH" xvfb-run -a -s "-screen 0 1024x768x24" dotnet test KVMExtender.slnx --no-build -nologo "$@"
