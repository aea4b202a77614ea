#!/bin/bash
# Builds both web applications and serves them on 127.0.0.1:$PORT (8080 by default):
# 341147_UploadExample.Web at /example, Aldatix.UploadFileButton.Web at /aldatix,
# through fastcgi-mono-server4 behind nginx. Ctrl+C stops both.
set -euo pipefail
cd "$(dirname "$0")"
PORT=${PORT:-8080}
FASTCGI_PORT=$((PORT + 1))
dotnet build Aldatix.UploadFileButton.Web/Aldatix.UploadFileButton.Web.csproj
tmp=$(mktemp -d)
chmod 755 "$tmp" # nginx's workers keep request bodies in it
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$tmp"' EXIT
fastcgi-mono-server4 /applications=/aldatix:$PWD/Aldatix.UploadFileButton.Web,/example:$PWD/341147_UploadExample.Web \
    /socket=tcp:127.0.0.1:$FASTCGI_PORT &
cat > "$tmp/nginx.conf" <<CONF
daemon off;
pid $tmp/nginx.pid;
error_log stderr;
events {}
http {
    access_log off;
    client_body_temp_path $tmp/body;
    client_max_body_size 4m;
    server {
        listen 127.0.0.1:$PORT;
        root $PWD;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
        }
    }
}
CONF
nginx -e stderr -p "$tmp" -c "$tmp/nginx.conf"
