#!/usr/bin/env bash
# Starts the stand-in of the mixi service (mixi_stand_in.py) in the background on this machine: the
# service's host names point at 127.0.0.1, and a local certificate authority, trusted by Mono, signs
# its certificate. A running stand-in is restarted, so settings given here take effect.
set -e
here=$(cd "$(dirname "$0")" && pwd)
dir=${STAND_IN_DIR:-/tmp/mixi-stand-in}
names="mixi.jp secure.mixi-platform.com api.mixi-platform.com photo.mixi.jp"
mkdir -p "$dir"
for name in $names; do
  grep -Eq "^127\.0\.0\.1\s.*\b$name\b" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
done
if [ ! -f "$dir/server.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=mixi stand-in CA" \
    -keyout "$dir/ca.key" -out "$dir/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=mixi.jp" -keyout "$dir/server.key" -out "$dir/server.csr" 2>/dev/null
  printf 'subjectAltName=%s\n' "$(echo $names | sed 's/\([^ ]*\)/DNS:\1/g; s/ /,/g')" > "$dir/san.ext"
  openssl x509 -req -in "$dir/server.csr" -CA "$dir/ca.crt" -CAkey "$dir/ca.key" -CAcreateserial \
    -days 3650 -extfile "$dir/san.ext" -out "$dir/server.crt" 2>/dev/null
fi
cert-sync --quiet --user "$dir/ca.crt"
pkill -f mixi_stand_in.py && sleep 0.5 || true
STAND_IN_DIR=$dir setsid nohup python3 "$here/mixi_stand_in.py" > "$dir/stand-in.log" 2>&1 < /dev/null &
for i in $(seq 50); do
  curl -s --cacert "$dir/ca.crt" -o /dev/null https://mixi.jp/ && exit 0
  sleep 0.1
done
echo "the stand-in did not start; see $dir/stand-in.log" >&2
exit 1
