"""Stand-in for the monitoring web server that receives the status reports.

POST /reportstatus takes a report as JSON, appends it as one line to the --out file (or prints it),
and answers {"status": ...} made from the report's SiteName and number of servers; a body that is
not JSON gets 400. GET / answers the caller's address as plain text, as the public IP services do.

    python3 stubs/monitor_server.py [--port 8080] [--out reports.jsonl]
"""
import argparse
import json
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    out = None
    lock = threading.Lock()

    def answer(self, code, raw, content_type):
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def do_GET(self):
        if self.path != "/":
            return self.answer(404, b"not found", "text/plain")
        self.answer(200, self.client_address[0].encode() + b"\n", "text/plain")

    def do_POST(self):
        if self.path != "/reportstatus":
            return self.answer(404, b"not found", "text/plain")
        try:
            report = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            servers = len(report.get("DWServerStatus") or [])
        except (ValueError, AttributeError):
            return self.answer(400, b'{"status": "invalid JSON"}', "application/json")
        line = json.dumps(report)
        with self.lock:
            if self.out:
                with open(self.out, "a", encoding="utf-8") as f:
                    f.write(line + "\n")
            else:
                print(line, flush=True)
        status = "received %s with %d servers" % (report.get("SiteName"), servers)
        self.answer(200, json.dumps({"status": status}).encode(), "application/json")


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("--out")
    args = parser.parse_args()
    Handler.out = args.out
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("Monitoring server stand-in on http://127.0.0.1:%d" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
