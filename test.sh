#!/usr/bin/env bash
# Installs what is missing, builds the program and the tests, starts the servers the tests
# need, runs the tests under Mono and stops the servers again.
set -euo pipefail
cd "$(dirname "$0")"

DEBS="mono-devel gcc vsftpd xvfb openssh-server openssh-client putty-tools python3 iproute2 util-linux"

missing=$(for p in $DEBS; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq
    apt-get install -y -qq $missing
fi

export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet build tests/ObroVo.Tests/ObroVo.Tests.csproj -nologo -v q -clp:NoSummary

# vsftpd on 127.0.0.1 (the first free port from 2121, passed to the tests as FTP_PORT) with its
# own config, a local user "obrovoftp" and a throw-away server root; passive ports 40100-40199.
ftpdir=$(mktemp -d /tmp/obrovo-ftp.XXXXXX)
mkdir -p "$ftpdir/home" "$ftpdir/empty"
chmod 755 "$ftpdir" "$ftpdir/empty"
id obrovoftp >/dev/null 2>&1 || useradd -M -d /tmp -s /bin/bash obrovoftp
[ "$(getent passwd obrovoftp | cut -d: -f6)" = /tmp ] || usermod -d /tmp obrovoftp
echo 'obrovoftp:ftp-Test-99' | chpasswd
chown obrovoftp "$ftpdir/home"
export FTP_PORT=2121
while (exec 3<>/dev/tcp/127.0.0.1/$FTP_PORT) 2>/dev/null; do FTP_PORT=$((FTP_PORT + 1)); done
printf '%s\n' listen=YES listen_ipv6=NO listen_address=127.0.0.1 listen_port=$FTP_PORT background=NO \
    anonymous_enable=NO local_enable=YES write_enable=YES local_umask=022 pam_service_name=vsftpd \
    seccomp_sandbox=NO connect_from_port_20=NO pasv_enable=YES pasv_min_port=40100 pasv_max_port=40199 \
    port_enable=YES xferlog_enable=NO userlist_enable=NO "secure_chroot_dir=$ftpdir/empty" "local_root=$ftpdir/home" > "$ftpdir/vsftpd.conf"
# its own session: on SIGTERM vsftpd signals its whole process group
setsid vsftpd "$ftpdir/vsftpd.conf" >"$ftpdir/vsftpd.log" 2>&1 &
ftppid=$!
stop_servers() { st=$?; kill $ftppid 2>/dev/null; wait $ftppid 2>/dev/null || true; rm -rf "$ftpdir"; [ -z "${SSH_TEST_DIR:-}" ] || { kill $(cat "$SSH_TEST_DIR/sshd.pid") 2>/dev/null || true; rm -rf "$SSH_TEST_DIR"; }; [ -z "${SHARE_STATE:-}" ] || { bash stubs/share-server/start.sh stop; rm -rf "$SHARE_STATE"; }; exit $st; }
trap stop_servers EXIT
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$FTP_PORT) 2>/dev/null && break; sleep 0.1; done
kill -0 $ftppid 2>/dev/null || { cat "$ftpdir/vsftpd.log"; echo "vsftpd did not start"; exit 1; }

# SSH/SFTP/SCP tests: a separate sshd on 127.0.0.1, the first two free ports from 2222 (SSH_PORT
# and SSH_PORT + 1, passed to the tests), with its own config and host keys, a
# local test user with a password and authorized keys, and key files in each supported format.
export SSH_TEST_DIR=$(mktemp -d /tmp/obrovo-ssh.XXXXXX)
SSH_TEST_USER=obrovossh
id "$SSH_TEST_USER" >/dev/null 2>&1 || useradd -m -d /home/$SSH_TEST_USER -s /bin/sh "$SSH_TEST_USER"
echo "$SSH_TEST_USER:Sftp-Test-9" | chpasswd
mkdir -p /run/sshd /home/$SSH_TEST_USER/.ssh
for t in rsa ecdsa ed25519; do ssh-keygen -q -t $t -N "" -f "$SSH_TEST_DIR/host_$t"; done
k="$SSH_TEST_DIR"
ssh-keygen -q -t ed25519 -N "" -C new-format -f "$k/id_ed25519"
ssh-keygen -q -t ecdsa -N "new-pass" -f "$k/id_ecdsa_new"
ssh-keygen -q -t rsa -b 2048 -m PEM -N "pem-pass" -f "$k/id_rsa_pem"
ssh-keygen -q -t ecdsa -m PEM -N "" -f "$k/id_ecdsa_pem"
ssh-keygen -e -f "$k/id_ecdsa_pem.pub" > "$k/id_ecdsa_rfc4716.pub"
echo "ppk-pass" > "$k/ppk-pass"
puttygen -q -t rsa -b 2048 --ppk-param version=2 --new-passphrase "$k/ppk-pass" -o "$k/key.ppk"
puttygen -q "$k/key.ppk" --old-passphrase "$k/ppk-pass" -L > "$k/key.ppk.pub"
puttygen -q -t rsa -b 2048 -O private-sshcom --new-passphrase "$k/ppk-pass" -o "$k/key.sshcom"
puttygen -q "$k/key.sshcom" --old-passphrase "$k/ppk-pass" -L > "$k/key.sshcom.pub"
cat "$k"/id_ed25519.pub "$k"/id_ecdsa_new.pub "$k"/id_rsa_pem.pub "$k"/id_ecdsa_pem.pub "$k"/key.ppk.pub "$k"/key.sshcom.pub > "$k/authorized_keys"
chown -R $SSH_TEST_USER /home/$SSH_TEST_USER; chmod 755 "$k"
export SSH_PORT=2222
while (exec 3<>/dev/tcp/127.0.0.1/$SSH_PORT) 2>/dev/null || (exec 3<>/dev/tcp/127.0.0.1/$((SSH_PORT + 1))) 2>/dev/null; do SSH_PORT=$((SSH_PORT + 2)); done
cat > "$k/sshd_config" <<CONF
Port $SSH_PORT
Port $((SSH_PORT + 1))
AuthorizedKeysFile $k/authorized_keys
StrictModes no
ListenAddress 127.0.0.1
HostKey $k/host_ecdsa
HostKey $k/host_rsa
HostKey $k/host_ed25519
PidFile $k/sshd.pid
AllowUsers $SSH_TEST_USER
PasswordAuthentication yes
KbdInteractiveAuthentication yes
PubkeyAuthentication yes
UsePAM yes
Subsystem sftp internal-sftp
Ciphers +aes128-cbc,aes256-cbc,3des-cbc
RekeyLimit 256K
# The second port asks for a key and then the password (partial success).
Match LocalPort $((SSH_PORT + 1))
    AuthenticationMethods publickey,password
CONF
chmod 600 "$k"/*; chmod 644 "$k/authorized_keys"
/usr/sbin/sshd -f "$k/sshd_config" -E "$k/sshd.log"

# The share server stand-in (stubs/share-server) for the admin-command test: the first free port
# from 2322 (SHARE_PORT), its own state directory and a local user "obrovoshare".
export SHARE_STATE=$(mktemp -d /tmp/obrovo-share.XXXXXX) SHARE_USER=obrovoshare SHARE_PASSWORD=Share-Test-7
export SHARE_PORT=2322
while (exec 3<>/dev/tcp/127.0.0.1/$SHARE_PORT) 2>/dev/null; do SHARE_PORT=$((SHARE_PORT + 1)); done
chmod 755 "$SHARE_STATE"
bash stubs/share-server/start.sh

runner=$(ls -d ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
set +e
# Windows Forms under Mono needs a display: a private Xvfb (no TCP) for the test run.
xvfb-run -a -s "-nolisten tcp" mono "$runner" tests/ObroVo.Tests/bin/Debug/net48/ObroVo.Tests.dll -noshadow -noclass ObroVo.Tests.ProgramTests 2>&1 | tee tests/ObroVo.Tests/bin/test-run.log
status=${PIPESTATUS[0]}
# The program's jobs (ProgramTests, P1-P15) against the share server stand-in (stubs/share-server).
# The program connects to the default SFTP port, so the stand-in listens on 127.0.0.1:22 of a private
# network namespace that the test run shares and runs in other checkouts don't see; its state
# (host keys, shares, index) is in a mktemp directory (SHARE_STATE) and it is stopped at the end.
prog_share=$(mktemp -d /tmp/obrovo-share.XXXXXX)
SHARE_STATE=$prog_share SHARE_PORT=22 SHARE_USER=obrovo SHARE_PASSWORD=obrovo-share unshare -n bash -c 'ip link set lo up && bash stubs/share-server/start.sh && xvfb-run -a -n 400 -s "-nolisten tcp" mono "$0" tests/ObroVo.Tests/bin/Debug/net48/ObroVo.Tests.dll -noshadow -class ObroVo.Tests.ProgramTests; st=$?; bash stubs/share-server/start.sh stop; exit $st' "$runner" 2>&1 | tee -a tests/ObroVo.Tests/bin/test-run.log
[ "${PIPESTATUS[0]}" = 0 ] || status=1
rm -rf "$prog_share"
set -e
# The plain closing line: N passed, N failed.
awk '/Total:/ { gsub(",", ""); for (i = 1; i <= NF; i++) { if ($i == "Total:") t += $(i+1); if ($i == "Errors:") e += $(i+1); if ($i == "Failed:") f += $(i+1); if ($i == "Skipped:") s += $(i+1) } }
     END { printf "%d passed, %d failed, %d skipped\n", t - f - e - s, f + e, s }' tests/ObroVo.Tests/bin/test-run.log
exit $status
