#!/usr/bin/env bash
# Installs what is missing, builds all four parts, the stand-ins and the examples, and runs all the
# tests under Mono and Xvfb. Ends with the line "N passed, N failed"; exits non-zero when a test
# fails or none ran.
set -euo pipefail
cd "$(dirname "$0")"

packages="mono-runtime mono-devel mono-4.0-service libmono-system-windows-forms4.0-cil
  libmono-system-serviceprocess4.0-cil libmono-system-configuration-install4.0-cil
  xvfb xauth mosquitto mosquitto-clients openssl ca-certificates-mono"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

# The cloud-mode tests need the MQTT broker on 127.0.0.1:1883.
pgrep -x mosquitto >/dev/null || mosquitto -d

dotnet build Vcom.sln -c Release

# The device-config stand-in serves HTTPS with a self-signed certificate for the service's host
# name, made once (its own subject, so that no older one shadows it) and made the one certificate
# that this user's Mono trust store holds.
certs=stubs/DeviceConfigServer/bin/Release/net48
if [ ! -f "$certs/server.pfx" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/O=Device config stand-in $(date +%s)/CN=dtu.device-config.example" \
    -addext "subjectAltName=DNS:dtu.device-config.example" -keyout "$certs/server.key" -out "$certs/server.crt" 2>/dev/null
  openssl pkcs12 -export -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 \
    -inkey "$certs/server.key" -in "$certs/server.crt" -out "$certs/server.pfx"
fi
cert-sync --user "$certs/server.crt" >/dev/null

packages_folder=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner=${packages_folder%/}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
results=tests/bin/Release/results.xml
rm -f "$results"
xvfb-run -a env MONO_IOMAP=all mono "$runner" tests/bin/Release/net48/Tests.dll -noshadow -xml "$results" || true

count() { grep -o '<assembly [^>]*' "$results" 2>/dev/null | grep -o " $1=\"[0-9]*\"" | grep -o '[0-9]*' || echo 0; }
total=$(count total)
passed=$(count passed)
failed=$(count failed)
echo "$passed passed, $((total - passed)) failed"
[ "$total" -gt 0 ] && [ "$failed" -eq 0 ] && [ "$passed" -eq "$total" ]
