#!/usr/bin/env bash
# Installs and starts what LanneDor's tests and example need, as root, and may run again at any time:
# MariaDB with the host stand-in's and the product's tables (recreated), and the payment service
# stand-in (stubs/LanneDorCloud) at https://pay.checkout.example with a self-signed, trusted certificate.
set -euo pipefail
cd "$(dirname "$0")/.."
missing=""
for package in mono-complete ca-certificates-mono mariadb-server openssl curl; do
    dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

service mariadb start >/dev/null
mariadb -e "DROP DATABASE IF EXISTS lannedor; CREATE DATABASE lannedor;
    CREATE USER IF NOT EXISTS lannedor@localhost IDENTIFIED BY 'lannedor'; GRANT ALL ON lannedor.* TO lannedor@localhost;"
cat stubs/host.sql LanneDor/sql/ARSetup.sql LanneDorCloudAuthorization/sql/LanneDorUiRequest.sql | mariadb lannedor

certs=/etc/lannedor
if [ ! -f $certs/cert.pem ]; then
    mkdir -p $certs
    openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj /CN=pay.checkout.example \
        -addext subjectAltName=DNS:pay.checkout.example -keyout $certs/key.pem -out $certs/cert.pem 2>/dev/null
    cp $certs/cert.pem /usr/local/share/ca-certificates/pay.checkout.example.crt
    update-ca-certificates >/dev/null 2>&1
fi
grep -q ' pay.checkout.example$' /etc/hosts || echo '127.0.0.1 pay.checkout.example' >> /etc/hosts

dotnet build stubs/LanneDorCloud -c Release -o stubs/LanneDorCloud/bin/out -v q -nologo >/dev/null
pkill -f LanneDorCloud.dll || true
ASPNETCORE_URLS=https://127.0.0.1:443 ASPNETCORE_Kestrel__Certificates__Default__Path=$certs/cert.pem \
    ASPNETCORE_Kestrel__Certificates__Default__KeyPath=$certs/key.pem \
    setsid nohup dotnet stubs/LanneDorCloud/bin/out/LanneDorCloud.dll >/tmp/lannedor-cloud.log 2>&1 &
for _ in $(seq 60); do
    curl -s -o /dev/null https://pay.checkout.example/acumatica/invoices/00000000-0000-0000-0000-000000000000 && exit 0
    sleep 1
done
echo "The payment service stand-in did not answer; see /tmp/lannedor-cloud.log" >&2
exit 1
