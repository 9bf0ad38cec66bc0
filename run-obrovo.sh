#!/usr/bin/env bash
# Starts the share server stand-in (stubs/share-server/start.sh: sshd on 127.0.0.1:SHARE_PORT, 22
# unless set) and ObroVo on the display ($DISPLAY, else a private Xvfb), with the program's server
# settings pointing at 127.0.0.1 and the stand-in's user. Arguments go to the program
# (/share FILES, /store FILES, /add FILES, /register, ...).
set -euo pipefail
start=$PWD
cd "$(dirname "$0")"
export SHARE_USER=${SHARE_USER:-obrovo} SHARE_PASSWORD=${SHARE_PASSWORD:-obrovo-share}
exe=$PWD/bin/Debug/net48/ObroVo.exe
[ -f "$exe" ] || dotnet build ObroVo.csproj -nologo -v q -clp:NoSummary
# (left running when it already runs: a restart would drop the sessions of a running program)
state=${SHARE_STATE:-/tmp/obrovo-share-server}
[ -f "$state/sshd.pid" ] && kill -0 "$(cat "$state/sshd.pid")" 2>/dev/null || bash stubs/share-server/start.sh
# The roaming settings (the program's config-roaming.json) name the stand-in; other settings stay.
python3 - "${XDG_CONFIG_HOME:-$HOME/.config}/ObroVo/config-roaming.json" <<'PY'
import json, os, sys
path = sys.argv[1]
os.makedirs(os.path.dirname(path), exist_ok=True)
settings = json.load(open(path)) if os.path.exists(path) else {}
settings.update(ServerAddress='127.0.0.1', UserName=os.environ['SHARE_USER'], Password=os.environ['SHARE_PASSWORD'])
json.dump(settings, open(path, 'w'), indent=2)
PY
cd "$start"   # file names given relative to the caller's directory
if [ -n "${DISPLAY:-}" ]; then
    exec mono "$exe" "$@"
else
    # The program runs in a session of its own; the display stays until no copy in it (a
    # /launchnonadmin copy too) runs.
    exec xvfb-run -a -s "-nolisten tcp -screen 0 1280x800x24" setsid -w bash -c 'mono "$0" "$@"; st=$?; while pgrep -s 0 mono >/dev/null; do sleep 1; done; exit $st' "$exe" "$@"
fi
