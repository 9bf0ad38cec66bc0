#!/usr/bin/env bash
# Installs what is missing, builds the program and the tests, starts the servers the tests
# need, runs the tests under Mono and stops the servers again.
set -euo pipefail
cd "$(dirname "$0")"

DEBS="mono-devel gcc vsftpd openssl xvfb openssh-server openssh-client putty-tools nginx dante-server tinyproxy libhiredis0.14 libmemcached11 libmemcachedutil2 libpcre2-posix3 python3 iproute2 util-linux"

missing=$(for p in $DEBS; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
    export DEBIAN_FRONTEND=noninteractive
    # The servers are started by test.sh on 127.0.0.1 only: keep the packages' own services from starting.
    [ -e /usr/sbin/policy-rc.d ] || printf '#!/bin/sh\nexit 101\n' > /usr/sbin/policy-rc.d && chmod +x /usr/sbin/policy-rc.d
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
stop_servers() { st=$?; for p in $ftppid ${ftpspids:-}; do kill $p 2>/dev/null; wait $p 2>/dev/null || true; done; rm -rf "$ftpdir"; [ -z "${SSH_TEST_DIR:-}" ] || { kill $(cat "$SSH_TEST_DIR/sshd.pid") 2>/dev/null || true; rm -rf "$SSH_TEST_DIR"; }; [ -z "${SHARE_STATE:-}" ] || { bash stubs/share-server/start.sh stop; rm -rf "$SHARE_STATE"; }; [ -z "${NET_TEST_DIR:-}" ] || { kill $netpids 2>/dev/null || true; wait $netpids 2>/dev/null || true; rm -rf "$NET_TEST_DIR"; }; exit $st; }
trap stop_servers EXIT
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$FTP_PORT) 2>/dev/null && break; sleep 0.1; done
kill -0 $ftppid 2>/dev/null || { cat "$ftpdir/vsftpd.log"; echo "vsftpd did not start"; exit 1; }

# FTPS tests: three more vsftpd instances with TLS on the first free ports from 2421 (FTPS_PORT:
# explicit, AUTH TLS; FTPS_IMPLICIT_PORT: implicit; FTPS_CERT_PORT: explicit, asking for a client
# certificate), a server certificate made by openssl for CN=localhost, a client certificate, and
# the certificate files the tests load (FTPS_CERT_DIR). Data connections must be protected.
export FTPS_CERT_DIR="$ftpdir/certs"
mkdir -p "$FTPS_CERT_DIR"
c="$FTPS_CERT_DIR"
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=localhost/O=ObroVo Test/OU=FTPS/L=Testtown/ST=Teststate/C=DE" \
    -addext "keyUsage=critical,digitalSignature,keyEncipherment" -keyout "$c/server.key" -out "$c/server.pem" 2>/dev/null
openssl x509 -in "$c/server.pem" -outform DER -out "$c/server.cer"
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=obrovo client" -keyout "$c/client.key" -out "$c/client.pem" 2>/dev/null
openssl pkcs12 -export -in "$c/client.pem" -inkey "$c/client.key" -passout pass:pfx-pass -out "$c/client.pfx"
openssl rsa -in "$c/client.key" -outform PVK -provider legacy -provider default -passout pass:pvk-pass -out "$c/client.pvk" 2>/dev/null
chmod 644 "$c"/*
next_free() { p=$1; while (exec 3<>/dev/tcp/127.0.0.1/$p) 2>/dev/null; do p=$((p + 1)); done; echo $p; }
export FTPS_PORT=$(next_free 2421)
export FTPS_IMPLICIT_PORT=$(next_free $((FTPS_PORT + 1)))
export FTPS_CERT_PORT=$(next_free $((FTPS_IMPLICIT_PORT + 1)))
ftpspids=""
for port in $FTPS_PORT $FTPS_IMPLICIT_PORT $FTPS_CERT_PORT; do
    sed -e "s/^listen_port=.*/listen_port=$port/" -e "s/^pasv_min_port=.*/pasv_min_port=40200/" -e "s/^pasv_max_port=.*/pasv_max_port=40299/" "$ftpdir/vsftpd.conf" > "$ftpdir/vsftpd-$port.conf"
    printf '%s\n' ssl_enable=YES "rsa_cert_file=$c/server.pem" "rsa_private_key_file=$c/server.key" force_local_logins_ssl=YES \
        force_local_data_ssl=YES require_ssl_reuse=NO ssl_ciphers=HIGH >> "$ftpdir/vsftpd-$port.conf"
    [ $port != $FTPS_IMPLICIT_PORT ] || echo implicit_ssl=YES >> "$ftpdir/vsftpd-$port.conf"
    [ $port != $FTPS_CERT_PORT ] || printf '%s\n' require_cert=YES validate_cert=YES "ca_certs_file=$c/client.pem" >> "$ftpdir/vsftpd-$port.conf"
    setsid vsftpd "$ftpdir/vsftpd-$port.conf" >"$ftpdir/vsftpd-$port.log" 2>&1 &
    ftpspids="$ftpspids $!"
done
for port in $FTPS_PORT $FTPS_IMPLICIT_PORT $FTPS_CERT_PORT; do
    for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done
done

# MultiTests (L3-L5): a second vsftpd (the first free port from 2161, FXP_PORT) for FXP, with
# pasv_promiscuous/port_promiscuous, and ProFTPD (the first free port from 2141, PROFTPD_PORT;
# passive ports 40300-40399) for XCRC (mod_digest) and MODE Z (mod_deflate), which vsftpd lacks.
# Debian's proftpd-core conflicts with vsftpd, so its package is only unpacked, into $ftpdir.
export FXP_PORT=$(next_free 2161) PROFTPD_PORT=$(next_free 2141)
mkdir -p "$ftpdir/home2" "$ftpdir/phome"; chown obrovoftp "$ftpdir/home2" "$ftpdir/phome"
sed -e "s/^listen_port=.*/listen_port=$FXP_PORT/" -e "s|^local_root=.*|local_root=$ftpdir/home2|" "$ftpdir/vsftpd.conf" > "$ftpdir/vsftpd2.conf"
printf '%s\n' pasv_promiscuous=YES port_promiscuous=YES >> "$ftpdir/vsftpd2.conf"
setsid vsftpd "$ftpdir/vsftpd2.conf" >"$ftpdir/vsftpd2.log" 2>&1 &
fxppid=$!
ftpspids="$ftpspids $fxppid"
deb=$(ls /var/cache/apt/archives/proftpd-core_*.deb 2>/dev/null | tail -1 || true)
[ -n "$deb" ] || { (cd /var/cache/apt/archives && apt-get download -qq proftpd-core 2>/dev/null); deb=$(ls /var/cache/apt/archives/proftpd-core_*.deb | tail -1); }
dpkg -x "$deb" "$ftpdir/proftpd"
cat > "$ftpdir/proftpd.conf" <<CONF
ModulePath $ftpdir/proftpd/usr/lib/proftpd
LoadModule mod_digest.c
LoadModule mod_deflate.c
ServerType standalone
DefaultAddress 127.0.0.1
SocketBindTight on
Port $PROFTPD_PORT
UseIPv6 off
User nobody
Group nogroup
PidFile $ftpdir/proftpd.pid
ScoreboardFile $ftpdir/proftpd.scoreboard
SystemLog $ftpdir/proftpd.log
TransferLog none
WtmpLog off
DelayTable none
UseReverseDNS off
RequireValidShell off
AuthOrder mod_auth_unix.c
PassivePorts 40300 40399
DefaultRoot $ftpdir/phome
DefaultChdir $ftpdir/phome
Umask 022
AllowOverwrite on
AllowStoreRestart on
DigestEngine on
DeflateEngine on
CONF
setsid "$ftpdir/proftpd/usr/sbin/proftpd" -n -c "$ftpdir/proftpd.conf" >"$ftpdir/proftpd.out" 2>&1 &
proftpdpid=$!
ftpspids="$ftpspids $proftpdpid"
for port in $FXP_PORT $PROFTPD_PORT; do
    for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done
done
kill -0 $fxppid 2>/dev/null || { cat "$ftpdir/vsftpd2.log"; echo "second vsftpd did not start"; exit 1; }
kill -0 $proftpdpid 2>/dev/null || { cat "$ftpdir/proftpd.out"; echo "proftpd did not start"; exit 1; }

# SSH/SFTP/SCP tests: a separate sshd on 127.0.0.1, the first two free ports from 2222 (SSH_PORT
# and SSH_PORT + 1, passed to the tests), with its own config and host keys, a
# local test user with a password and authorized keys, and key files in each supported format.
export SSH_TEST_DIR=$(mktemp -d /tmp/obrovo-ssh.XXXXXX)
SSH_TEST_USER=obrovossh
id "$SSH_TEST_USER" >/dev/null 2>&1 || useradd -m -d /home/$SSH_TEST_USER -s /bin/sh "$SSH_TEST_USER"
echo "$SSH_TEST_USER:Sftp-Test-9" | chpasswd
mkdir -p /run/sshd /home/$SSH_TEST_USER/.ssh
for t in rsa ecdsa; do ssh-keygen -q -t $t -N "" -f "$SSH_TEST_DIR/host_$t"; done
k="$SSH_TEST_DIR"
ssh-keygen -q -t rsa -N "" -C new-format -f "$k/id_rsa_new"
ssh-keygen -q -t ecdsa -N "new-pass" -f "$k/id_ecdsa_new"
ssh-keygen -q -t rsa -b 2048 -m PEM -N "pem-pass" -f "$k/id_rsa_pem"
ssh-keygen -q -t ecdsa -m PEM -N "" -f "$k/id_ecdsa_pem"
ssh-keygen -e -f "$k/id_ecdsa_pem.pub" > "$k/id_ecdsa_rfc4716.pub"
echo "ppk-pass" > "$k/ppk-pass"
puttygen -q -t rsa -b 2048 --ppk-param version=2 --new-passphrase "$k/ppk-pass" -o "$k/key.ppk"
puttygen -q "$k/key.ppk" --old-passphrase "$k/ppk-pass" -L > "$k/key.ppk.pub"
puttygen -q -t rsa -b 2048 -O private-sshcom --new-passphrase "$k/ppk-pass" -o "$k/key.sshcom"
puttygen -q "$k/key.sshcom" --old-passphrase "$k/ppk-pass" -L > "$k/key.sshcom.pub"
cat "$k"/id_rsa_new.pub "$k"/id_ecdsa_new.pub "$k"/id_rsa_pem.pub "$k"/id_ecdsa_pem.pub "$k"/key.ppk.pub "$k"/key.sshcom.pub > "$k/authorized_keys"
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

# HTTP and proxy tests (jobs L13, L14), everything on 127.0.0.1 with its own files in NET_TEST_DIR.
# nginx (HTTP_PORT, first free from 2521): autoindex listings, WebDAV PUT, /secure/ behind basic
# authentication, /echo answering "get=<query> post=<body>". dante: SOCKS4/5 without authentication
# on SOCKS_PORT (first free from 2621) and SOCKS5 user/password (system user obrovoproxy) on
# SOCKS_AUTH_PORT. tinyproxy: HTTP CONNECT on HTTPPROXY_PORT (first free from 2721).
free_port() { p=$1; while (exec 3<>/dev/tcp/127.0.0.1/$p) 2>/dev/null; do p=$((p + 1)); done; echo $p; }
export NET_TEST_DIR=$(mktemp -d /tmp/obrovo-net.XXXXXX)
n="$NET_TEST_DIR"; netpids=""
chmod 755 "$n"; mkdir -p "$n/www/secure" "$n/www/dir/sub" "$n/www/upload" "$n/tmp"
printf 'hello over http\n' > "$n/www/hello.txt"; printf 'secret\n' > "$n/www/secure/s.txt"
printf 'one' > "$n/www/dir/a.txt"; printf 'two2' > "$n/www/dir/b.bin"
touch "$n/tinyproxy.log"; chown -R nobody "$n/www" "$n/tmp" "$n/tinyproxy.log"
printf 'obrovohttp:%s\n' "$(openssl passwd -apr1 Http-Test-5)" > "$n/htpasswd"
export HTTP_PORT=$(free_port 2521)
cat > "$n/nginx.conf" <<CONF
daemon off;
user nobody nogroup;
pid $n/nginx.pid;
error_log $n/nginx.log;
events { worker_connections 64; }
http {
    access_log off;
    client_body_temp_path $n/tmp/body; proxy_temp_path $n/tmp/proxy; fastcgi_temp_path $n/tmp/fcgi;
    uwsgi_temp_path $n/tmp/uwsgi; scgi_temp_path $n/tmp/scgi;
    server {
        listen 127.0.0.1:$HTTP_PORT;
        root $n/www;
        location / { autoindex on; dav_methods PUT; create_full_put_path on; }
        location /secure/ { autoindex on; auth_basic "obrovo"; auth_basic_user_file $n/htpasswd; }
        location = /echo { proxy_pass http://127.0.0.1:$HTTP_PORT/show; proxy_set_header X-Get \$args; proxy_set_header X-Post \$request_body; }
        location = /show { default_type text/plain; return 200 "get=\$http_x_get post=\$http_x_post"; }
    }
}
CONF
nginx -c "$n/nginx.conf" -p "$n" & netpids="$netpids $!"
id obrovoproxy >/dev/null 2>&1 || useradd -M -d /tmp -s /usr/sbin/nologin obrovoproxy
echo 'obrovoproxy:Proxy-Test-7' | chpasswd
export SOCKS_PORT=$(free_port 2621)
export SOCKS_AUTH_PORT=$(free_port $((SOCKS_PORT + 1)))
for v in plain:$SOCKS_PORT:none auth:$SOCKS_AUTH_PORT:username; do IFS=: read name port method <<<"$v"
cat > "$n/danted-$name.conf" <<CONF
logoutput: $n/danted-$name.log
internal: 127.0.0.1 port = $port
external: 127.0.0.1
clientmethod: none
socksmethod: $method
user.privileged: root
user.unprivileged: nobody
client pass { from: 127.0.0.1/32 to: 0.0.0.0/0 }
socks pass { from: 127.0.0.1/32 to: 0.0.0.0/0 command: connect bind bindreply }
CONF
danted -f "$n/danted-$name.conf" -p "$n/danted-$name.pid" -N 1 & netpids="$netpids $!"
done
export HTTPPROXY_PORT=$(free_port 2721)
{ printf '%s\n' "Port $HTTPPROXY_PORT" "Listen 127.0.0.1" "Allow 127.0.0.1" "User nobody" "Group nogroup" "Timeout 60" \
    "MaxClients 20" "LogFile \"$n/tinyproxy.log\"" "ConnectPort $FTP_PORT" "ConnectPort $SSH_PORT"
  for p in $(seq 40100 40199); do echo "ConnectPort $p"; done; } > "$n/tinyproxy.conf"
tinyproxy -d -c "$n/tinyproxy.conf" & netpids="$netpids $!"
for p in $HTTP_PORT $SOCKS_PORT $SOCKS_AUTH_PORT $HTTPPROXY_PORT; do
    for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$p) 2>/dev/null && break; sleep 0.1; done
done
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
