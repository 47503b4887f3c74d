#!/usr/bin/env python3
"""Stand-in for the SMTP server the program sends through (smtp.gmail.com cannot be had here).

Listens on 127.0.0.1, speaks enough SMTP for System.Net.Mail.SmtpClient under Mono (EHLO, STARTTLS,
AUTH PLAIN/LOGIN, MAIL, RCPT, DATA, RSET, NOOP, QUIT) and writes each message, attachments included,
as one .eml file into the given folder.

    servidor_smtp.py <puerto> <carpeta de correos> <certificado.pem> <clave.pem>
"""
import os
import socketserver
import ssl
import sys
import time
import uuid

PUERTO, CARPETA, CERTIFICADO, CLAVE = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
TLS = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
TLS.load_cert_chain(CERTIFICADO, CLAVE)
# Mono's SmtpClient negotiates TLS 1.0.
TLS.minimum_version = ssl.TLSVersion.TLSv1
TLS.set_ciphers("DEFAULT:@SECLEVEL=0")


class Sesion(socketserver.StreamRequestHandler):
    def responder(self, texto):
        self.wfile.write((texto + "\r\n").encode())
        self.wfile.flush()

    def leer(self):
        linea = self.rfile.readline()
        return linea.decode("utf-8", "replace").rstrip("\r\n") if linea else None

    def handle(self):
        self.responder("220 localhost ESMTP ZalviDex")
        destinatarios = []
        while True:
            linea = self.leer()
            if linea is None:
                return
            partes = linea.split()
            verbo = partes[0].upper() if partes else ""
            if verbo in ("EHLO", "HELO"):
                self.wfile.write(b"250-localhost\r\n250-STARTTLS\r\n250-AUTH PLAIN LOGIN\r\n250-8BITMIME\r\n250 SIZE 52428800\r\n")
                self.wfile.flush()
            elif verbo == "STARTTLS":
                self.responder("220 2.0.0 Ready to start TLS")
                self.connection = TLS.wrap_socket(self.connection, server_side=True)
                self.rfile = self.connection.makefile("rb")
                self.wfile = self.connection.makefile("wb")
            elif verbo == "AUTH":
                mecanismo = partes[1].upper() if len(partes) > 1 else ""
                if mecanismo == "PLAIN" and len(partes) == 2:
                    self.responder("334 ")
                    self.leer()
                elif mecanismo == "LOGIN":
                    if len(partes) == 2:
                        self.responder("334 VXNlcm5hbWU6")
                        self.leer()
                    self.responder("334 UGFzc3dvcmQ6")
                    self.leer()
                self.responder("235 2.7.0 Authentication successful")
            elif verbo == "MAIL":
                destinatarios = []
                self.responder("250 2.1.0 OK")
            elif verbo == "RCPT":
                destinatarios.append(linea.split(":", 1)[1].strip())
                self.responder("250 2.1.5 OK")
            elif verbo == "DATA":
                self.responder("354 End data with <CR><LF>.<CR><LF>")
                self.guardar(destinatarios)
                self.responder("250 2.0.0 OK")
            elif verbo in ("RSET", "NOOP"):
                self.responder("250 OK")
            elif verbo == "QUIT":
                self.responder("221 2.0.0 Bye")
                return
            else:
                self.responder("502 5.5.2 Command not recognized")

    def guardar(self, destinatarios):
        lineas = []
        while True:
            linea = self.rfile.readline()
            if not linea or linea.rstrip(b"\r\n") == b".":
                break
            lineas.append(linea[1:] if linea.startswith(b"..") else linea)
        nombre = time.strftime("%Y%m%d-%H%M%S-") + uuid.uuid4().hex[:8] + ".eml"
        temporal = os.path.join(CARPETA, "." + nombre)
        with open(temporal, "wb") as archivo:
            archivo.write(b"".join(lineas))
        os.replace(temporal, os.path.join(CARPETA, nombre))


class Servidor(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    os.makedirs(CARPETA, exist_ok=True)
    Servidor(("127.0.0.1", PUERTO), Sesion).serve_forever()
