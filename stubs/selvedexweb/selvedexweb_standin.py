#!/usr/bin/env python3
"""Stand-in for the Selvedex web REST service (the web side of the product), which WebSelvedexService tells of
changes, for trying and testing. Plain HTTP on 127.0.0.1 (App.config SelvedexWebUrl = http://127.0.0.1:PORT).

  POST /selvedex-core/api/config/fullsync   (full sync trigger)        -> 200 OK
  POST /selvedex-core/api/config/websyncup  (web sync up trigger)      -> 200 OK
  POST /api/license/update                  (licence changed)          -> 200 OK
  POST /G                                   (restart request)          -> 200 OK
  any other path                                                        -> 404
  GET  /received  (for tries and tests) -> JSON list of {"path", "body"} of the POSTs received so far

Usage: python3 selvedexweb_standin.py PORT
"""

import json
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PATHS = ("/selvedex-core/api/config/fullsync", "/selvedex-core/api/config/websyncup", "/api/license/update", "/G")
lock = threading.Lock()
received = []


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        sys.stderr.write("selvedex web stand-in: %s\n" % (fmt % args))

    def send(self, status, body, content_type="text/plain; charset=utf-8"):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path == "/received":
            with lock:
                self.send(200, json.dumps(received), "application/json")
        else:
            self.send(404, "Not found")

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode("utf-8", errors="replace")
        path = self.path.split("?")[0]
        if path not in PATHS:
            self.send(404, "Not found")
            return
        with lock:
            received.append({"path": path, "body": body})
        self.send(200, "OK")


def main():
    if len(sys.argv) < 2:
        sys.stderr.write("usage: selvedexweb_standin.py PORT\n")
        sys.exit(2)
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    sys.stderr.write("selvedex web stand-in: listening on http://127.0.0.1:%s\n" % sys.argv[1])
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
