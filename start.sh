#!/usr/bin/env bash
# Starts the program with its stand-ins on 127.0.0.1: the stand-in hosts (stubs/Hosts: APS controller, POA OpenAPI,
# YYY provider), then the web application (005_ProvisioningGateway) under fastcgi-mono-server4 behind nginx, with
# pwsh and the Lync stand-in (stubs/Lync) for its PowerShell scripts. Ports from PORT_BASE (18080): the program on
# PORT_BASE, the APS controller on +1, the POA OpenAPI on +2, the YYY provider on +3, FastCGI on +4.
# Usage: ./start.sh          build and start everything (state and logs in .run/, the Lync state in .run/lync.json)
#        ./start.sh stop     stop everything
set -e
cd "$(dirname "$0")"
root=$PWD run=$PWD/.run app=$PWD/005_ProvisioningGateway
base=${PORT_BASE:-18080}

stop() {
  for pidfile in "$run"/*.pid; do
    [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null || true
    rm -f "$pidfile"
  done
}

wait_port() {
  for _ in $(seq 1 240); do
    # nginx answers 502 until the program behind it listens
    case $(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$1/") in 000|502) sleep 0.5 ;; *) return 0 ;; esac
  done
  echo "nothing answers on port $1" >&2
  return 1
}

stop
[ "$1" = "stop" ] && exit 0
mkdir -p "$run"

dotnet build stubs/Hosts -nologo -v q -o "$run/hosts" >/dev/null
dotnet build "$app" -nologo -v q >/dev/null
nohup dotnet "$run/hosts/Hosts.dll" $((base + 1)) $((base + 2)) $((base + 3)) > "$run/hosts.log" 2>&1 &
echo $! > "$run/hosts.pid"

rm -rf "$app/App_Data" "$run/lync.json"
mkdir -p "$app/App_Data/certs" "$app/App_Data/scripts" "$app/App_Data/Files"
cat > "$app/App_Data/local.config" <<XML
<appSettings>
  <add key="ProviderApiUrl" value="http://127.0.0.1:$((base + 3))/" />
</appSettings>
XML
PATH="$root/.tools:$PATH" PSModulePath="$root/stubs" PS_PRELOAD_MODULES=Lync LYNC_STATE_FILE="$run/lync.json" \
  nohup fastcgi-mono-server4 /applications=/:"$app/" /socket=tcp:127.0.0.1:$((base + 4)) > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"

cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid.nginx;
error_log $run/nginx.log;
events {}
http {
  access_log off;
  client_max_body_size 50m;
  client_body_temp_path $run/nginx-body;
  fastcgi_temp_path $run/nginx-fastcgi;
  server {
    listen 127.0.0.1:$base;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_read_timeout 600s;
      fastcgi_pass 127.0.0.1:$((base + 4));
    }
  }
}
CONF
nohup nginx -c "$run/nginx.conf" > /dev/null 2>&1 &
echo $! > "$run/nginx.pid"

wait_port $((base + 1)) && wait_port $((base + 2)) && wait_port $((base + 3)) && wait_port "$base"
