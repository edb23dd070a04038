#!/usr/bin/env bash
# Starts the site on http://127.0.0.1:${PORT:-8080}/ until stopped (Ctrl+C): installs what is missing,
# starts PostgreSQL and the SQL Server stand-in (stubs/SqlServer), builds, deploys a fresh copy of the
# site to .run/site-$PORT and serves it with fastcgi-mono-server4 behind nginx.
set -euo pipefail
cd "$(dirname "$0")/.."
ROOT=$(pwd)
PORT=${PORT:-8080}
FCGI=$((PORT + 1000))
RUN="$ROOT/.run/site-$PORT"

bash scripts/install.sh

mkdir -p "$ROOT/.run"
pg_ctlcluster 15 main start 2>/dev/null || true
[ "${SKIP_BUILD:-}" = 1 ] || dotnet build cyvaRa.sln -nologo -v q

pids=()
cleanup() { [ ${#pids[@]} -eq 0 ] || kill "${pids[@]}" 2>/dev/null || true; }
trap cleanup EXIT INT TERM

if ! (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; then
  # the stand-in reaches PostgreSQL over TCP as its superuser, with a password set here
  runuser -u postgres -- psql -q -c "ALTER USER postgres PASSWORD 'postgres'" >/dev/null
  PGHOST=127.0.0.1 PGPASSWORD=postgres dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll >>"$ROOT/.run/sqlserver.log" 2>&1 &
  pids+=($!)
fi

rm -rf "$RUN"; mkdir -p "$RUN"
cp -r cyvaRa "$RUN/site"
rm -rf "$RUN/site/obj"
cat > "$RUN/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
  include /etc/nginx/mime.types;
  client_max_body_size 50m;
  access_log off;
  client_body_temp_path $RUN;
  fastcgi_temp_path $RUN;
  proxy_temp_path $RUN;
  server {
    listen 127.0.0.1:$PORT;
    root $RUN/site;
    index default.aspx Default.aspx index.html;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_index default.aspx;
      fastcgi_pass 127.0.0.1:$FCGI;
    }
  }
}
CONF
MONO_IOMAP=all fastcgi-mono-server4 --applications=/:"$RUN/site" --socket=tcp:127.0.0.1:$FCGI \
  >"$RUN/fastcgi.log" 2>&1 &
pids+=($!)
/usr/sbin/nginx -c "$RUN/nginx.conf" &
pids+=($!)
echo "cyvaRa: http://127.0.0.1:$PORT/ (first visit /Install/default.aspx, then /Admin/Login.aspx)"
wait -n "${pids[@]}"
