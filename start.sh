#!/bin/bash
# Arranca ZalviDex: fastcgi-mono-server4 detrás de nginx, en http://127.0.0.1:8080/
# La carpeta de datos (data/, ignorada por git) es la carpeta de trabajo del host:
# allí quedan la base de datos zalvidex.db y los archivos que escribe el programa.
set -e
cd "$(dirname "$0")"
RAIZ="$(pwd)"
./setup.sh

DATOS="$RAIZ/data"
mkdir -p "$DATOS/nginx/tmp"
cat > "$DATOS/nginx/nginx.conf" <<CONF
daemon off;
user $(id -un);
worker_processes 1;
pid $DATOS/nginx/nginx.pid;
error_log $DATOS/nginx/error.log;
events { worker_connections 64; }
http {
    access_log off;
    client_max_body_size 20m;
    client_body_temp_path $DATOS/nginx/tmp/body;
    proxy_temp_path $DATOS/nginx/tmp/proxy;
    fastcgi_temp_path $DATOS/nginx/tmp/fastcgi;
    uwsgi_temp_path $DATOS/nginx/tmp/uwsgi;
    scgi_temp_path $DATOS/nginx/tmp/scgi;
    server {
        listen 127.0.0.1:8080;
        root $RAIZ/src;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:9000;
        }
    }
}
CONF

# Stand-in SMTP (stubs/smtp): cada correo queda como .eml en data/correos/.
python3 stubs/smtp/servidor_smtp.py 2525 "$DATOS/correos" /var/lib/zalvidex/smtp/certificado.pem /var/lib/zalvidex/smtp/clave.pem 2>> "$DATOS/smtp.log" &
SMTP=$!
# Stand-in de los servicios web del SRI (stubs/sri): recepción, autorización, consulta de RUC; Web.config apunta a él.
mono stubs/sri/bin/SriLocal.exe 8090 2>> "$DATOS/sri.log" &
SRI=$!

cd "$DATOS"
LD_LIBRARY_PATH="$RAIZ/src/bin" fastcgi-mono-server4 /applications=/:"$RAIZ/src" /socket=tcp:127.0.0.1:9000 > "$DATOS/fastcgi.log" 2>&1 &
FASTCGI=$!
trap 'kill $FASTCGI $SMTP $SRI 2>/dev/null' EXIT
echo "ZalviDex: http://127.0.0.1:8080/"
nginx -c "$DATOS/nginx/nginx.conf"
