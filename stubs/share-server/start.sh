#!/usr/bin/env bash
# Starts the share server stand-in (stubs/share-server): OpenSSH's sshd on 127.0.0.1, port
# SHARE_PORT (22), with its own config and host keys, the local user SHARE_USER whose password is
# SHARE_PASSWORD, and sftp-share.py as its sftp subsystem; the shared files and the share index
# are in SHARE_STATE/shares, the requests it answered in SHARE_STATE/shares/.requests.log.
# `start.sh stop` stops it.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=${SHARE_STATE:-/tmp/obrovo-share-server}
port=${SHARE_PORT:-22}
user=${SHARE_USER:-obrovo}
password=${SHARE_PASSWORD:-obrovo-share}

if [ "${1:-}" = stop ]; then
    # the listener and its sessions (a restarted server drops its clients)
    if [ -f "$state/sshd.pid" ]; then
        pid=$(cat "$state/sshd.pid")
        pkill -P "$pid" 2>/dev/null || true
        kill "$pid" 2>/dev/null || true
        rm -f "$state/sshd.pid"
    fi
    exit 0
fi

mkdir -p "$state/shares" /run/sshd
id "$user" >/dev/null 2>&1 || useradd -m -s /bin/sh "$user"
chmod 755 "$state"; chown "$user" "$state/shares"
echo "$user:$password" | chpasswd
for t in rsa ecdsa ed25519; do
    [ -f "$state/host_$t" ] || ssh-keygen -q -t $t -N '' -f "$state/host_$t"
done
install -m 755 "$here/sftp-share.py" "$state/sftp-share.py"
cat > "$state/sshd_config" <<CONF
Port $port
ListenAddress 127.0.0.1
HostKey $state/host_rsa
HostKey $state/host_ecdsa
HostKey $state/host_ed25519
PidFile $state/sshd.pid
UsePAM no
PasswordAuthentication yes
KbdInteractiveAuthentication yes
AllowUsers $user
Subsystem sftp $state/sftp-share.py $state/shares $state/shares/.requests.log
CONF
"$here/start.sh" stop
/usr/sbin/sshd -f "$state/sshd_config" -E "$state/sshd.log"
