#!/usr/bin/env bash
# Starts the stand-in for the maker's cloud (as root; safe to run twice): MariaDB with
# stubs/cloud-schema.sql, and the gateway stand-in (stubs/CloudGateway) on 127.0.0.1, ports 80
# and 443, under the host names the code calls (online.service.example, service.example), with a
# certificate from a local CA that Mono trusts. The keys, the CA and the certificate stay in one
# folder of the machine, so every checkout trusts the gateway that runs, whichever started it.
set -euo pipefail
cd "$(dirname "$0")"
run="$PWD/.run"
keys=/var/lib/dradenia-cloud-stand-in
mkdir -p "$run" "$keys"

if ! mariadb-admin ping --silent 2>/dev/null; then
	service mariadb start >/dev/null 2>&1 || (mysqld_safe >/dev/null 2>&1 &)
	for i in $(seq 60); do mariadb-admin ping --silent 2>/dev/null && break; sleep 1; done
fi
mariadb < cloud-schema.sql

# The cloud's RSA key pair; GetPublicCentral hands out its public half.
[ -f "$keys/central.pem" ] || openssl genrsa -out "$keys/central.pem" 4096 2>/dev/null
modulus=$(openssl rsa -in "$keys/central.pem" -noout -modulus | cut -d= -f2)
mariadb cloud -e "DELETE FROM central_key; INSERT INTO central_key VALUES (UNHEX('010001'), UNHEX('$modulus'));"

for host in online.service.example service.example; do
	grep -q "[[:space:]]$host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done
if [ ! -f "$keys/server.pfx" ]; then
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Stand-in CA" -keyout "$keys/ca.key" -out "$keys/ca.crt" 2>/dev/null
	openssl req -newkey rsa:2048 -nodes -subj "/CN=service.example" -keyout "$keys/server.key" -out "$keys/server.csr" 2>/dev/null
	printf 'subjectAltName=DNS:service.example,DNS:online.service.example\n' > "$keys/san.ext"
	openssl x509 -req -in "$keys/server.csr" -CA "$keys/ca.crt" -CAkey "$keys/ca.key" -CAcreateserial -days 3650 -extfile "$keys/san.ext" -out "$keys/server.crt" 2>/dev/null
	openssl pkcs12 -export -inkey "$keys/server.key" -in "$keys/server.crt" -out "$keys/server.pfx" -passout pass:
fi
cert-sync --quiet "$keys/ca.crt" >/dev/null
cp "$keys/ca.crt" /usr/local/share/ca-certificates/dradenia-stand-in-ca.crt && update-ca-certificates >/dev/null 2>&1 || true

if ! curl -sk https://service.example/cloud3.php >/dev/null; then
	dotnet build CloudGateway -o "$run/gateway" -v q -nologo >/dev/null
	nohup dotnet "$run/gateway/CloudGateway.dll" "$keys/server.pfx" > "$run/gateway.log" 2>&1 &
	for i in $(seq 60); do curl -sk https://service.example/cloud3.php >/dev/null && break; sleep 1; done
fi
curl -sk https://service.example/cloud3.php >/dev/null
echo "cloud stand-in: https://service.example/cloud3.php"
