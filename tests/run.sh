#!/bin/bash
# The test command: builds everything, then runs the suite in a private network and mount
# namespace (only loopback exists, so nothing a test sends leaves the machine; the agent's data
# folder and Mono's registry are fresh tmpfs mounts), with its own Xvfb display and tray.
set -euo pipefail
cd "$(dirname "$0")/.."
if [ -z "${IN_TEST_NAMESPACE:-}" ]; then
  dotnet build PCController.slnx -nologo -v quiet -clp:ErrorsOnly
  IN_TEST_NAMESPACE=1 exec unshare --mount --net "$0" "$@"
fi

ip link set lo up
for dir in /usr/share/SyteRa /etc/mono/registry "$HOME/.mono/registry"; do
  mkdir -p "$dir"
  mount -t tmpfs tmpfs "$dir"
done

export DISPLAY=:87 MONO_IOMAP=all
Xvfb "$DISPLAY" -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 &
xvfb=$!
trap 'kill $xvfb ${tray:-} 2>/dev/null || true' EXIT
for _ in $(seq 100); do xdpyinfo >/dev/null 2>&1 && break; sleep 0.2; done
trayer --edge bottom --align right --widthtype pixel --width 120 --height 24 >/dev/null 2>&1 &
tray=$!

runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
mono "$runner" tests/PCController.Tests/bin/Debug/net48/PCController.Tests.dll -parallel none "$@"
