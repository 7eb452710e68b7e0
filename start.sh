#!/usr/bin/env bash
# Builds the site, then serves it at http://127.0.0.1:$PORT/ (PORT defaults to 8080) with Mono's
# FastCGI server behind nginx, in the foreground; Ctrl-C stops both. SITE names the folder served
# (src/ by default).
set -eu
root=$(cd "$(dirname "$0")" && pwd)
port=${PORT:-8080}
site=$(cd "${SITE:-$root/src}" && pwd)
dotnet build "$root/src" -nologo -v q
run=$(mktemp -d)
cat > "$run/nginx.conf" <<CONF
daemon off;
master_process off;
pid $run/nginx.pid;
error_log stderr;
events {}
http {
    access_log off;
    client_body_temp_path $run/body;
    fastcgi_temp_path $run/fastcgi;
    proxy_temp_path $run/proxy;
    server {
        listen 127.0.0.1:$port;
        location = / { rewrite ^ /Default.aspx last; }
        location = /default.aspx { rewrite ^ /Default.aspx last; }
        location ~* ^/(App_Data|bin)/ { return 404; }
        location / {
            fastcgi_pass unix:$run/fastcgi.sock;
            include /etc/nginx/fastcgi_params;
            fastcgi_param HTTP_HOST \$http_host;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME $site\$fastcgi_script_name;
        }
    }
}
CONF
fastcgi-mono-server4 /applications=/:"$site" /socket=unix:"$run/fastcgi.sock" &
fastcgi=$!
nginx -e stderr -c "$run/nginx.conf" &
web=$!
trap 'kill $fastcgi $web 2>/dev/null; wait; rm -rf "$run"' EXIT
trap 'exit 0' INT TERM
echo "Serving $site at http://127.0.0.1:$port/ (Ctrl-C stops)"
wait -n
