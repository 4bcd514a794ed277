#!/usr/bin/env bash
# Stands in for the LAN (run as root; needs iproute2): the PC's network namespace and the
# platforms' namespace, joined by a veth pair and nothing else. Two platform stand-ins run in
# theirs; the example runs in the PC's, in the foreground. All of it is removed on exit.
set -eu
cd "$(dirname "$0")/.."
PC=hexvr-pc DEV=hexvr-dev LOG=/tmp/hexvr-lan
pids=()
cleanup() {
  for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
  ip netns del $PC 2>/dev/null || true
  ip netns del $DEV 2>/dev/null || true
  rm -rf /etc/netns/$PC
}
trap cleanup EXIT

dotnet build -v q -nologo example/Example.csproj >/dev/null
dotnet build -v q -nologo stubs/Platform/Platform.csproj >/dev/null
mkdir -p "$LOG"

ip netns add $PC
ip netns add $DEV
ip link add hexvr-pc0 netns $PC type veth peer name hexvr-dev0 netns $DEV
ip -n $PC addr add 10.77.0.1/24 dev hexvr-pc0
ip -n $DEV addr add 10.77.0.2/24 dev hexvr-dev0
ip -n $DEV addr add 10.77.0.3/24 dev hexvr-dev0
for ns in $PC $DEV; do ip -n $ns link set lo up; done
ip -n $PC link set hexvr-pc0 up
ip -n $DEV link set hexvr-dev0 up
# As on a real LAN, this machine's host name resolves to the PC's address, not to loopback.
mkdir -p /etc/netns/$PC
printf '127.0.0.1 localhost\n10.77.0.1 %s\n' "$(hostname)" > /etc/netns/$PC/hosts

platform() {
  ip netns exec $DEV mono stubs/Platform/bin/Debug/net48/Platform.exe "$1" "$2" "$3" 10.77.0.255 > "$LOG/$1.log" 2>&1 &
  pids+=($!)
}
platform Platform1 00:11:22:33:44:01 10.77.0.2
platform Platform2 00:11:22:33:44:02 10.77.0.3

echo "Platform logs and the example's log (standard error) are in $LOG" >&2
ip netns exec $PC mono example/bin/Debug/net48/Example.exe 2> "$LOG/example.log"
