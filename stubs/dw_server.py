"""Stand-in for the DW video server's REST API, as DWServer calls it.

Serves HTTPS with a self-signed certificate that openssl makes at start. The site (its name, user,
password, the API versions it answers, servers and devices) is read from a JSON file on every
request, so a changed file takes effect at once.

    python3 stubs/dw_server.py [--port 7001] [--data stubs/dw_site.json]
"""
import argparse
import json
import os
import re
import secrets
import ssl
import subprocess
import tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ROUTE = re.compile(r"^/rest/(v\d+)/(login/sessions|system/info|servers|devices)$")


class Handler(BaseHTTPRequestHandler):
    tokens = set()
    data_file = None

    def answer(self, code, body):
        raw = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def route(self, method):
        with open(self.data_file, encoding="utf-8") as f:
            site = json.load(f)
        m = ROUTE.match(self.path)
        if not m or m.group(1) not in site["versions"]:
            return self.answer(404, {"error": "not found"})
        what = m.group(2)
        if what == "login/sessions":
            if method != "POST":
                return self.answer(405, {"error": "method not allowed"})
            try:
                body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            except ValueError:
                return self.answer(400, {"error": "invalid JSON"})
            if body.get("username") != site["username"] or body.get("password") != site["password"]:
                return self.answer(401, {"error": "wrong user or password"})
            token = secrets.token_hex(16)
            self.tokens.add(token)
            return self.answer(200, {"token": token, "username": site["username"]})
        auth = self.headers.get("Authorization", "")
        if method != "GET" or not auth.startswith("Bearer ") or auth[7:] not in self.tokens:
            return self.answer(401, {"error": "unauthorized"})
        if what == "system/info":
            return self.answer(200, {"name": site["name"], "version": site["version"],
                                     "servers": [s["id"] for s in site["servers"]]})
        return self.answer(200, site[what])

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=7001)
    parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "dw_site.json"))
    args = parser.parse_args()
    Handler.data_file = args.data
    folder = tempfile.mkdtemp()
    cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "1", "-subj", "/CN=localhost",
                    "-keyout", key, "-out", cert], check=True, capture_output=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("DW server stand-in on https://127.0.0.1:%d" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
