#!/usr/bin/env bash
# Stand-in for the game's update server (outside this project): serves DIR over HTTPS on
# 127.0.0.1:PORT, with client/launcher.json computed from DIR/CrownPS.jar.
# Usage: bash stubs/update-server.sh DIR PORT
set -e
dir=$1 port=$2
mkdir -p "$dir/client"
sum=$(sha256sum "$dir/CrownPS.jar" | cut -d' ' -f1)
printf '{"sha256": "%s", "url": "https://localhost:%s/CrownPS.jar"}\n' "$sum" "$port" > "$dir/client/launcher.json"
if [ ! -f "$dir/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
        -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
fi
cert-sync --user "$dir/cert.pem" >/dev/null
cd "$dir"
exec openssl s_server -quiet -WWW -accept "127.0.0.1:$port" -cert cert.pem -key key.pem
