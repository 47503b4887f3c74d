#!/bin/bash
# Instala lo que la compilación, las pruebas y el arranque necesitan, y compila el programa.
set -e
cd "$(dirname "$0")"

PAQUETES="mono-devel mono-fastcgi-server4 nginx-light libmono-microsoft-web-infrastructure1.0-cil libsqlite3-dev gcc libgdiplus openssl ca-certificates"
if ! dpkg -s $PAQUETES >/dev/null 2>&1; then
    SUDO=""; [ "$(id -u)" != 0 ] && SUDO=sudo
    $SUDO apt-get update -qq
    DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -qq $PAQUETES >/dev/null
fi

# Librerías del navegador (npm) copiadas a src/Scripts/.
if [ ! -f src/Scripts/sweetalert2.all.min.js ]; then
    npm install --no-audit --no-fund --silent
    mkdir -p src/Scripts
    cp node_modules/jquery/dist/jquery.min.js node_modules/sweetalert2/dist/sweetalert2.all.min.js src/Scripts/
fi

dotnet build src/ZalviDex.csproj -nologo -v q
