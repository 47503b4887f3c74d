#!/bin/bash
# Instala lo que la compilación, las pruebas y el arranque necesitan, y compila el programa.
set -e
cd "$(dirname "$0")"

PAQUETES="mono-devel mono-fastcgi-server4 nginx-light libmono-microsoft-web-infrastructure1.0-cil libsqlite3-dev gcc libgdiplus openssl ca-certificates ca-certificates-mono python3"
SUDO=""; [ "$(id -u)" != 0 ] && SUDO=sudo
if ! dpkg -s $PAQUETES >/dev/null 2>&1; then
    $SUDO apt-get update -qq
    DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -qq $PAQUETES >/dev/null
fi

# Certificado del stand-in SMTP (stubs/smtp), uno por máquina: Mono comprueba el certificado del servidor.
CERTIFICADOS=/var/lib/zalvidex/smtp
if [ ! -f $CERTIFICADOS/certificado.pem ]; then
    $SUDO mkdir -p $CERTIFICADOS
    $SUDO openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
        -keyout $CERTIFICADOS/clave.pem -out $CERTIFICADOS/certificado.pem 2>/dev/null
    $SUDO chmod 644 $CERTIFICADOS/clave.pem
    $SUDO cp $CERTIFICADOS/certificado.pem /usr/local/share/ca-certificates/zalvidex-smtp.crt
    $SUDO update-ca-certificates >/dev/null 2>&1
    $SUDO cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi

# Librerías del navegador (npm) copiadas a src/Scripts/.
if [ ! -f src/Scripts/sweetalert2.all.min.js ]; then
    npm install --no-audit --no-fund --silent
    mkdir -p src/Scripts
    cp node_modules/jquery/dist/jquery.min.js node_modules/sweetalert2/dist/sweetalert2.all.min.js src/Scripts/
fi

dotnet build src/ZalviDex.csproj -nologo -v q
# Stand-in de los servicios web del SRI (stubs/sri): stubs/sri/bin/SriLocal.exe, se corre con mono.
dotnet build stubs/sri/SriLocal.csproj -nologo -v q
