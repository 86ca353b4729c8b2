#!/usr/bin/env bash
# Builds the site, then serves it on loopback: fastcgi-mono-server4 behind nginx.
# PORT (default 8080) is the HTTP port; Ctrl+C stops both servers.
set -e
cd "$(dirname "$0")"
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-$((PORT + 1))}
SITE=${SITE:-$PWD/GarreLix.RDB.View}
[ -n "$NO_BUILD" ] || dotnet build "$PWD/GarreLix.RDB.View/GarreLix.RDB.View.csproj" -nologo -v q
RUN=$(mktemp -d)
cat > "$RUN/nginx.conf" <<EOF
daemon off;
master_process off;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
    access_log off;
    client_max_body_size 50m;
    client_body_temp_path $RUN/body;
    fastcgi_temp_path $RUN/fastcgi;
    proxy_temp_path $RUN/proxy;
    uwsgi_temp_path $RUN/uwsgi;
    scgi_temp_path $RUN/scgi;
    server {
        listen 127.0.0.1:$PORT;
        root $SITE;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
        }
    }
}
EOF
fastcgi-mono-server4 --applications=/:"$SITE" --socket=tcp:127.0.0.1:$FCGI_PORT --printlog=false &
FCGI=$!
nginx -c "$RUN/nginx.conf" &
NGINX=$!
trap 'kill $NGINX $FCGI 2>/dev/null; wait 2>/dev/null; rm -rf "$RUN"' EXIT
trap 'exit 0' INT TERM
echo "Serving http://127.0.0.1:$PORT/ (Ctrl+C stops)"
wait
