#!/usr/bin/env bash
# Builds the site and serves it on 127.0.0.1:8080: fastcgi-mono-server4 behind nginx.
# The host runs in run/, where the Logger's "C:\Dratavo\Logs\HealthMonitor" folder lands.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
if ! type fastcgi-mono-server4 mcs nginx >/dev/null 2>&1; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel mono-fastcgi-server4 nginx-light
fi
dotnet build "$root/src/HealthMonitor.csproj"
mkdir -p "$root/run/tmp"
sed "s|ROOT|$root/src|" "$root/deploy/nginx.conf" > "$root/run/nginx.conf"
cd "$root/run"
fastcgi-mono-server4 /applications=/:"$root/src/" /socket=tcp:127.0.0.1:9000 &
trap 'kill $!' EXIT
echo "Serving http://127.0.0.1:8080/Default.aspx"
nginx -p "$root/run" -c "$root/run/nginx.conf"
