#!/usr/bin/env python3
"""Stand-in for the ApplicationKit REST service of a node (the CUCM API kit), which the ValraNix API calls with
curl at https://localhost:1111, for trying and testing. HTTPS with a self-signed certificate (curl -k) on 127.0.0.1.

  GET  /getRestVersion       -> <restVersion>{version}</restVersion>   (version as major-minor_patch, e.g. 12-5_1)
  POST /syncdone/websyncup   -> 200 {"status":"ok"}  (the groups' sync is reset after a web sync up)
  any other path             -> 404
  GET  /received  (for tries and tests) -> JSON list of {"method", "path", "body"} of the requests received so far

Usage: python3 applicationkit_standin.py PORT CERT_FILE KEY_FILE [VERSION]   (start.sh makes the certificate)
"""

import json
import ssl
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

lock = threading.Lock()
received = []


class Handler(BaseHTTPRequestHandler):
    version = "12-5_1"

    def log_message(self, fmt, *args):
        sys.stderr.write("applicationkit stand-in: %s\n" % (fmt % args))

    def send(self, status, body, content_type="text/plain; charset=utf-8"):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def record(self, body=""):
        if self.path != "/received":
            with lock:
                received.append({"method": self.command, "path": self.path, "body": body})

    def do_GET(self):
        self.record()
        if self.path == "/getRestVersion":
            self.send(200, "<restVersion>%s</restVersion>" % self.version, "application/xml")
        elif self.path == "/received":
            with lock:
                self.send(200, json.dumps(received), "application/json")
        else:
            self.send(404, "Not found")

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        self.record(self.rfile.read(length).decode("utf-8", errors="replace"))
        if self.path == "/syncdone/websyncup":
            self.send(200, '{"status":"ok"}', "application/json")
        else:
            self.send(404, "Not found")


def main():
    if len(sys.argv) < 4:
        sys.stderr.write("usage: applicationkit_standin.py PORT CERT_FILE KEY_FILE [VERSION]\n")
        sys.exit(2)
    if len(sys.argv) > 4:
        Handler.version = sys.argv[4]
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[2], sys.argv[3])
    server.socket = context.wrap_socket(server.socket, server_side=True)
    sys.stderr.write("applicationkit stand-in: listening on https://127.0.0.1:%s (restVersion %s)\n"
                     % (sys.argv[1], Handler.version))
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
