#!/usr/bin/env python3
"""Stand-in for the vendor's update server that UpdaterHost.Fetch calls.

    update-server.py FOLDER

Serves HTTPS on 127.0.0.1:443 as updates.vendor.example. FOLDER holds packages named
ChatScope-Cloud-vVERSION.zip; /downloads/latest.json (any query) gives the version, sha256 and url
of the highest one, computed from the files, a package's URL gives its bytes, anything else is 404.
On first use it makes a test CA and a server certificate with openssl, adds the CA to the system
trust (update-ca-certificates; ca-certificates-mono hands it to Mono) and maps the host name to
127.0.0.1 in /etc/hosts. Needs root for all of that and for port 443."""
import hashlib
import http.server
import json
import os
import re
import ssl
import subprocess
import sys

HOST = "updates.vendor.example"
STATE = os.path.expanduser("~/.cache/chatscope-update-stub")
TRUSTED = "/usr/local/share/ca-certificates/chatscope-update-stub.crt"
PACKAGE = re.compile(r"^ChatScope-Cloud-v(\d+(?:\.\d+){1,3})\.zip$")


def openssl(*args):
    subprocess.run(["openssl", *args], check=True, capture_output=True)


def certificates():
    ca, key, cert = (os.path.join(STATE, n) for n in ("ca.crt", "server.key", "server.crt"))
    if not os.path.exists(cert):
        os.makedirs(STATE, exist_ok=True)
        openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj", "/CN=ChatScope update stub CA",
                "-keyout", os.path.join(STATE, "ca.key"), "-out", ca)
        openssl("req", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=" + HOST, "-keyout", key, "-out", cert + ".csr")
        with open(cert + ".ext", "w") as f:
            f.write("subjectAltName=DNS:%s\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n" % HOST)
        openssl("x509", "-req", "-in", cert + ".csr", "-CA", ca, "-CAkey", os.path.join(STATE, "ca.key"), "-CAcreateserial",
                "-days", "825", "-sha256", "-extfile", cert + ".ext", "-out", cert)
    with open(ca, "rb") as f:
        pem = f.read()
    if not os.path.exists(TRUSTED) or open(TRUSTED, "rb").read() != pem:
        with open(TRUSTED, "wb") as f:
            f.write(pem)
        subprocess.run(["update-ca-certificates"], check=True, capture_output=True)
    with open("/etc/hosts") as f:
        hosts = f.read()
    if not re.search(r"^127\.0\.0\.1\s+%s\s*$" % re.escape(HOST), hosts, re.M):
        with open("/etc/hosts", "a") as f:
            f.write(("" if hosts.endswith("\n") else "\n") + "127.0.0.1 %s\n" % HOST)
    return cert, key


class Handler(http.server.BaseHTTPRequestHandler):
    folder = "."

    def send(self, body, kind):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = self.path.split("?", 1)[0]
        packages = {}
        for name in os.listdir(self.folder):
            m = PACKAGE.match(name)
            if m:
                packages[name] = m.group(1)
        if path == "/downloads/latest.json" and packages:
            name = max(packages, key=lambda n: tuple(int(x) for x in packages[n].split(".")))
            with open(os.path.join(self.folder, name), "rb") as f:
                digest = hashlib.sha256(f.read()).hexdigest()
            body = {"version": packages[name], "sha256": digest, "url": "https://%s/downloads/%s" % (HOST, name)}
            self.send(json.dumps(body).encode(), "application/json")
        elif path.startswith("/downloads/") and path[len("/downloads/"):] in packages:
            with open(os.path.join(self.folder, path[len("/downloads/"):]), "rb") as f:
                self.send(f.read(), "application/zip")
        else:
            self.send_error(404)


if __name__ == "__main__":
    Handler.folder = sys.argv[1]
    cert, key = certificates()
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("serving %s on https://%s/" % (os.path.abspath(sys.argv[1]), HOST), flush=True)
    server.serve_forever()
