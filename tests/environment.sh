#!/usr/bin/env bash
# Sets up the test servers on this machine (idempotent): Debian packages, Xvfb, a test sshd on
# 127.0.0.1:2222 with its own config, host key and authorized keys, and the Plesk vhost user.
# Root's own password and keys are not touched. The values live in environment.env.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
set -a; . "$here/environment.env"; set +a

packages="mono-complete xvfb xdotool openssh-server php-cli php-curl php-mysql xdg-utils"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

if ! pgrep -f "Xvfb $DISPLAY" >/dev/null; then
    (setsid Xvfb "$DISPLAY" -screen 0 1280x1024x24 -nolisten tcp >/dev/null 2>&1 &)
    for _ in $(seq 50); do [ -e "/tmp/.X11-unix/X${DISPLAY#:}" ] && break; sleep 0.1; done
fi

install -d -m 755 "$TEST_DIR" /run/sshd /etc/cron.d
[ -f "$HOST_KEY" ] || ssh-keygen -q -t ed25519 -N '' -f "$HOST_KEY"
[ -f "$ROOT_KEY" ] || ssh-keygen -q -t ed25519 -N '' -C mailguard-test -f "$ROOT_KEY"
[ -f "$ROOT_RSA_KEY" ] || ssh-keygen -q -t rsa -b 3072 -N "$ROOT_RSA_PASSPHRASE" -C mailguard-test -f "$ROOT_RSA_KEY"
cat "$ROOT_KEY.pub" "$ROOT_RSA_KEY.pub" > "$TEST_DIR/authorized_keys_root"
chmod 600 "$TEST_DIR/authorized_keys_root"

if ! id "$VHOST_USER" >/dev/null 2>&1; then
    install -d -m 755 /var/www/vhosts
    useradd -M -d "$VHOST_HOME" -s /bin/bash "$VHOST_USER"
fi
echo "$VHOST_USER:$VHOST_PASSWORD" | chpasswd
install -d -m 755 -o "$VHOST_USER" -g "$VHOST_USER" "$VHOST_HOME" "$VHOST_HOME/httpdocs"

cat > "$TEST_DIR/sshd_config" <<CONF
ListenAddress $SSH_HOST
Port $SSH_PORT
HostKey $HOST_KEY
PidFile /run/mailguard-test-sshd.pid
AuthorizedKeysFile $TEST_DIR/authorized_keys_%u
PermitRootLogin prohibit-password
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
Subsystem sftp internal-sftp
CONF
if ! pgrep -f "sshd -f $TEST_DIR/sshd_config" >/dev/null; then
    /usr/sbin/sshd -f "$TEST_DIR/sshd_config"
fi
for _ in $(seq 50); do (exec 3<>"/dev/tcp/$SSH_HOST/$SSH_PORT") 2>/dev/null && break; sleep 0.1; done

# The Plesk stand-in, seeded anew: example.com (the vhost user's, two mailboxes) and example.net.
# Installations, schedules and collectors of earlier test runs go, so every run starts from the seed.
install -m 755 "$here/../stubs/plesk" /usr/sbin/plesk
find "$VHOST_HOME" "$VHOST_HOME/httpdocs" -mindepth 1 -maxdepth 1 ! -path "$VHOST_HOME/httpdocs" -exec rm -rf {} +
rm -f /etc/cron.d/lanvedor-mailguard-* /usr/local/lib/lanvedor-mailguard-inventory-*
rm -f /var/lib/plesk-stand-in/plesk.sqlite
plesk db -e "$(cat "$here/plesk-seed.sql")"
