#!/usr/bin/env bash
# Serves example/Web with fastcgi-mono-server4 behind nginx on http://127.0.0.1:PORT/ until stopped.
#   example/web.sh PORT             builds the module into example/Web/bin, then serves example/Web
#   example/web.sh PORT WEB_ROOT    serves WEB_ROOT as it is (its bin/ already filled)
# FastCGI listens on 127.0.0.1:PORT+1.
set -euo pipefail
port=${1:?usage: web.sh PORT [WEB_ROOT]}
here=$(cd "$(dirname "$0")" && pwd)
root=${2:-}
if [ -z "$root" ]; then
  root=$here/Web
  dotnet build "$here/../src/VALRELIO.Runtime.Diagnostics.csproj" -o "$root/bin" >&2
fi
root=$(cd "$root" && pwd)
run=$(mktemp -d)
cat > "$run/nginx.conf" <<CONF
worker_processes 1;
daemon off;
pid $run/nginx.pid;
events {}
http {
  access_log off;
  client_body_temp_path $run/body;
  fastcgi_temp_path $run/fastcgi;
  proxy_temp_path $run/proxy;
  uwsgi_temp_path $run/uwsgi;
  scgi_temp_path $run/scgi;
  server {
    listen 127.0.0.1:$port;
    root $root;
    # The root page is served here, so that the restart's redirect does not reach the application
    # while its domain unloads, which fastcgi-mono-server4 fails; nor does the browser's icon
    # request, whose 404 would be the application's last error.
    location = / {
      try_files /index.html =404;
    }
    location = /favicon.ico {
      return 204;
    }
    location / {
      include /etc/nginx/fastcgi.conf;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:$((port + 1));
    }
  }
}
CONF
# ASP.NET runs shadow copies of bin's assemblies, so the Service Control Manager's stand-in is
# found through LD_LIBRARY_PATH.
export MONO_IOMAP=all LD_LIBRARY_PATH=$root/bin VALRELIO_SERVICES_FILE=${VALRELIO_SERVICES_FILE:-$here/services.txt}
fastcgi-mono-server4 --applications=/:"$root" --socket=tcp:127.0.0.1:$((port + 1)) &
trap 'kill $! 2>/dev/null; rm -rf "$run"' EXIT
nginx -p "$run" -e "$run/error.log" -c "$run/nginx.conf"
