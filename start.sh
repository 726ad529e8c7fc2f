#!/bin/bash
# Starts SyncApp on the current X display ($DISPLAY) with what it needs from stubs/:
#   ./start.sh [-s|-d]      -s silent (no splash, no "already running" message), -d debug log windows
# Builds first if anything is newer than the build. Stand-ins started here are stopped when SyncApp
# exits; one that is already running (a second start) is used as it is.
set -e
cd "$(dirname "$0")"
ROOT=$PWD
APP=SyncApp/bin/Debug/net48/SyncApp.exe

if [ -z "$DISPLAY" ]; then
    echo "start.sh: no X display (DISPLAY is not set); see README, Start." >&2
    exit 1
fi

if [ ! -f "$APP" ] || [ -n "$(find GARNOTIA.Security IXVOTO SyncApp -newer "$APP" -type f -not -path '*/bin/*' \
        -not -path '*/obj/*' -print -quit)" ]; then
    make build
else
    make -s stubs
fi

export LD_LIBRARY_PATH="$ROOT/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_IOMAP=all

# Stops what this script started, last first.
STOP=()
cleanup() {
    for ((i = ${#STOP[@]} - 1; i >= 0; i--)); do eval "${STOP[i]}" >/dev/null 2>&1 || true; done
}
trap cleanup EXIT
trap "exit 1" INT TERM HUP

# TripTracker device emulator (stubs/triptracker.py) with one device plugged in, in a directory of
# its own so that test runs (which use the default one) leave it alone.
export TRIPTRACKER_DIR=${TRIPTRACKER_DIR:-/tmp/syncapp-devices-$(id -u)}
if ! python3 stubs/triptracker.py list >/dev/null 2>&1; then
    python3 stubs/triptracker.py --daemon >/dev/null &
    STOP+=("python3 stubs/triptracker.py quit; kill $!")
    for _ in $(seq 50); do python3 stubs/triptracker.py list >/dev/null 2>&1 && break; sleep 0.1; done
    echo "Device plugged in: $(python3 stubs/triptracker.py plug | cut -d' ' -f2)"
    echo "More devices: TRIPTRACKER_DIR=$TRIPTRACKER_DIR python3 stubs/triptracker.py plug|unplug DEV|list"
fi

# The stand-ins below are started here, each only if not already running, with
# its stop command added to STOP; the settings (SyncApp/app.config) point at them.
# www.google.com (Troubleshooting's web steps) leads to the website stand-in (stubs/hosts.c):
export LD_PRELOAD="$ROOT/stubs/bin/libhosts.so" STUB_HOSTS=www.google.com=127.0.0.1 STUB_HTTP_PORT=48622
# sync server stand-in (localhost:48620, ServerName/ServerPort/UseSSL):
# stubs/syncserver.py; control port 48628, record stubs/bin/syncserver.log. With UseSSL True it
# serves TLS, and mono finds its certificate's trust under XDG_CONFIG_HOME (see README).
SSL_DIR=
grep -A1 '"UseSSL"' "$APP.config" | grep -q True && SSL_DIR=$ROOT/stubs/bin/syncserver-tls
if ! python3 stubs/syncserver.py ctl 48628 clients >/dev/null 2>&1; then
    python3 stubs/syncserver.py serve --port 48620 --control 48628 ${SSL_DIR:+--tls "$SSL_DIR"} \
        --record "$ROOT/stubs/bin/syncserver.log" >/dev/null &
    STOP+=("python3 stubs/syncserver.py ctl 48628 quit; kill $!")
    for _ in $(seq 100); do python3 stubs/syncserver.py ctl 48628 clients >/dev/null 2>&1 && break; sleep 0.1; done
fi
[ -n "$SSL_DIR" ] && export XDG_CONFIG_HOME=$SSL_DIR/config
# HTTP proxy stand-in (localhost:48621, the manual proxy settings): only with PROXY_SCHEME set
# (none, basic, digest, ntlm, negotiate; PROXY_ARGS adds options, e.g. "--user bob --password pw").
# The user's settings are then saved as the manual proxy localhost:48621.
if [ -n "$PROXY_SCHEME" ]; then
    if ! (exec 3<>/dev/tcp/127.0.0.1/48621) 2>/dev/null; then
        python3 stubs/proxy.py --port 48621 --scheme "$PROXY_SCHEME" $PROXY_ARGS &
        STOP+=("kill $!")
    fi
    python3 - "${XDG_DATA_HOME:-$HOME/.local/share}/SyncApp/SyncApp.exe_Url_$(printf 'file://%s' \
        "$ROOT/$APP" | sha1sum | cut -c1-40)/user.config" <<'PY'
import os, sys, xml.etree.ElementTree as ET
def child(parent, tag, match="", **attrs):
    found = parent.find(tag + match)
    return ET.SubElement(parent, tag, **attrs) if found is None else found
path = sys.argv[1]  # where mono keeps this SyncApp.exe's user-scoped settings
root = ET.parse(path).getroot() if os.path.exists(path) else ET.Element("configuration")
section = child(child(root, "userSettings"), "SyncApp.Properties.Settings")
for name, value in (("ProxyType", "2"), ("ProxyAddress", "localhost"), ("ProxyPort", "48621")):
    child(child(section, "setting", "[@name='%s']" % name, name=name, serializeAs="String"), "value").text = value
os.makedirs(os.path.dirname(path), exist_ok=True)
ET.ElementTree(root).write(path, encoding="utf-8", xml_declaration=True)
PY
fi
# update address (http://localhost:48622/, UpdateAddress and ProductWebsite):
if ! (exec 3<>/dev/tcp/127.0.0.1/48622) 2>/dev/null; then
    python3 -m http.server 48622 --bind 127.0.0.1 --directory stubs/website >/dev/null 2>&1 &
    STOP+=("kill $!")
fi

# Started through a copy of mono named SyncApp, so that Process.GetProcessesByName("SyncApp")
# finds a copy that is already running (every plain mono process is named mono-sgen).
MONO=$(readlink -f "$(command -v mono)")
if [ ! -x stubs/bin/SyncApp ] || [ "$MONO" -nt stubs/bin/SyncApp ]; then
    mkdir -p stubs/bin && cp "$MONO" stubs/bin/SyncApp
fi
stubs/bin/SyncApp "$APP" "$@"
