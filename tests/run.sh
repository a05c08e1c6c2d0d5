#!/bin/bash
# The test command: builds everything, then runs the suite in a private network, mount and PID
# namespace (only loopback exists, so nothing a test sends leaves the machine; the agent's data
# folder and Mono's registry are fresh tmpfs mounts; the post-lock close sees and closes only the
# suite's own processes), with its own Xvfb display and tray.
set -euo pipefail
cd "$(dirname "$0")/.."
if [ -z "${IN_TEST_NAMESPACE:-}" ]; then
  dotnet build PCController.slnx -nologo -v quiet -clp:ErrorsOnly
  IN_TEST_NAMESPACE=1 exec unshare --mount --net --pid --fork --mount-proc "$0" "$@"
fi

ip link set lo up
for dir in /usr/share/SyteRa /etc/mono/registry "$HOME/.mono/registry"; do
  mkdir -p "$dir"
  mount -t tmpfs tmpfs "$dir"
done

export DISPLAY=:87 MONO_IOMAP=all
# The display's lock file in /tmp names a PID; one left by an earlier run may name a live process of
# this new PID namespace, so it goes, and Xvfb is waited for at the end so that it removes its own.
rm -f /tmp/.X87-lock
Xvfb "$DISPLAY" -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 &
xvfb=$!
trap 'kill $xvfb ${tray:-} 2>/dev/null; wait $xvfb 2>/dev/null || true' EXIT
for _ in $(seq 100); do xdpyinfo >/dev/null 2>&1 && break; sleep 0.2; done
trayer --edge bottom --align right --widthtype pixel --width 120 --height 24 >/dev/null 2>&1 &
tray=$!

runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
mono "$runner" tests/PCController.Tests/bin/Debug/net48/PCController.Tests.dll -parallel none "$@"
