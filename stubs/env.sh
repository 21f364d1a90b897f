# Sourced by tests/run and the example scripts: builds the stand-ins, points the libraries at them,
# and makes the network namespaces that the network instruments live in.
STUBS=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
INSTRUMENT_EXE=$STUBS/instrument/bin/Debug/net48/InstrumentStandIn.exe

# Builds the driver and USB stand-ins (C) into their out/ folders, and the instrument stand-in.
stubs_build() {
	mkdir -p "$STUBS/lorderelusb/out" "$STUBS/usbdevice/out"
	gcc -Wall -O2 -shared -fPIC -o "$STUBS/lorderelusb/out/libkernel32.so" "$STUBS/lorderelusb/lorderelusb.c"
	ln -sf libkernel32.so "$STUBS/lorderelusb/out/libsetupapi.so"
	gcc -Wall -O2 -shared -fPIC -Wl,-soname,libusb-1.0.so.0 -o "$STUBS/usbdevice/out/libusb-1.0.so.0" \
		"$STUBS/usbdevice/usbdevice.c"
	dotnet build "$STUBS/instrument/InstrumentStandIn.csproj" -nologo -v q
}

# The settings that load the driver and USB stand-ins in place of the real libraries. Mono maps
# kernel32.dll to the runtime itself, so that stand-in is preloaded to be found there.
stubs_env() {
	export LORDERELUSB_DEVICES=${LORDERELUSB_DEVICES:-$STUBS/lorderelusb/devices.txt}
	export LD_LIBRARY_PATH=$STUBS/lorderelusb/out:$STUBS/usbdevice/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
	export LD_PRELOAD=$STUBS/lorderelusb/out/libkernel32.so
}

# Makes namespace $FENLERIO_NETNS for the library, joined by a veth pair to a second namespace where
# the two stand-in instruments listen on port 2200 at addresses of their own. Their output goes to
# $1 (default: this terminal). Broadcasts never leave the pair.
netns_up() {
	local id=$$ log=${1:-/dev/stdout}
	local net=10.213.$((id % 250)) peer=fenl${id}i
	FENLERIO_NETNS=fenl$id
	ip netns add "$FENLERIO_NETNS"
	ip netns add "$peer"
	ip link add "fl${id}a" type veth peer name "fl${id}b"
	ip link set "fl${id}a" netns "$FENLERIO_NETNS"
	ip link set "fl${id}b" netns "$peer"
	ip -n "$FENLERIO_NETNS" link set lo up
	ip -n "$FENLERIO_NETNS" addr add "$net.1/24" dev "fl${id}a"
	ip -n "$FENLERIO_NETNS" link set "fl${id}a" up
	ip -n "$peer" link set lo up
	ip -n "$peer" addr add "$net.2/24" dev "fl${id}b"
	ip -n "$peer" addr add "$net.3/24" dev "fl${id}b"
	ip -n "$peer" link set "fl${id}b" up
	NETNS_PIDS=
	local n=1 addr
	for addr in "$net.2" "$net.3"; do
		ip netns exec "$peer" mono "$INSTRUMENT_EXE" "$STUBS/instrument/qcl$n.txt" "$addr" 2200 >>"$log" 2>&1 &
		NETNS_PIDS="$NETNS_PIDS $!"
		n=$((n + 1))
	done
	for addr in "$net.2" "$net.3"; do
		for _ in $(seq 50); do
			ip netns exec "$FENLERIO_NETNS" bash -c "exec 3<>/dev/tcp/$addr/2200" 2>/dev/null && break
			sleep 0.2
		done
	done
	export FENLERIO_NETNS_IF=fl${id}a
	export FENLERIO_NET_INSTRUMENTS="$net.2 $net.3"
	export USBDEVICE_INSTRUMENTS=$net.2:2200,$net.3:2200
}

netns_down() {
	[ -n "${FENLERIO_NETNS:-}" ] || return 0
	kill $NETNS_PIDS 2>/dev/null || true
	wait $NETNS_PIDS 2>/dev/null || true
	ip netns del "$FENLERIO_NETNS" || true
	ip netns del "${FENLERIO_NETNS}i" || true
	FENLERIO_NETNS=
}

# Runs a command inside the library's namespace, under Xvfb when there is no display.
in_netns() {
	if [ -z "${DISPLAY:-}" ]; then
		set -- xvfb-run -a "$@"
	fi
	ip netns exec "$FENLERIO_NETNS" "$@"
}
