#!/usr/bin/env python3
"""Stand-in for the console server peer: the ValraNix console server (SO server) of a node, which listens on
TCP 6789 for the messages the ValraNix API sends it with ConsoleServerClient.SocketSendReceive, for trying and testing.

One message a connection, ended by "\n" (or by a pause of 0.5 s: the HL7 disposition has no "\n");
each is answered with one line:
  <ConfigServerRQ request="GetConfigInfoRQ" param="GetLogInfoRQ"/>           -> the log level (INFO at start)
  <ConfigServerRQ request="SetConfigInfoRQ" param="SetLogInfoRQ" level="X"/>  -> OK (the level is now X)
  {"receiver":delayMs,"payload":{"configs":[...],"Name":...}} or the payload alone (sync request) -> OK
  USEDHFRE@facility@REFERRING_MEMBER_CONTROL_NUM^id^ (HL7 disposition)      -> OK
  anything else                                                              -> ERROR unknown message
  RECEIVED?  (for tries and tests) -> the messages received so far, as one JSON list of strings

It listens on 127.0.0.1 and on the other loopback addresses this machine's host name resolves to (the sync
trigger sends to the address of the host name).
Usage: python3 consolepeer_standin.py [PORT]   (default 6789)
"""

import json
import re
import socket
import socketserver
import sys
import threading

lock = threading.Lock()
received = []
state = {"level": "INFO"}


def answer(message):
    text = message.strip()
    if text == "RECEIVED?":
        with lock:
            return json.dumps(received)
    with lock:
        received.append(text)
    if re.fullmatch(r'<ConfigServerRQ\s+request="GetConfigInfoRQ"\s+param="GetLogInfoRQ"\s*/>', text):
        with lock:
            return state["level"]
    match = re.fullmatch(r'<ConfigServerRQ\s+request="SetConfigInfoRQ"\s+param="SetLogInfoRQ"\s+level="([^"]*)"\s*/>', text)
    if match:
        with lock:
            state["level"] = match.group(1)
        return "OK"
    if text.startswith("USEDHFRE@"):
        return "OK"
    try:
        body = json.loads(text)
    except ValueError:
        body = None
    if isinstance(body, dict):
        payload = body.get("payload", body)
        if isinstance(payload, dict) and isinstance(payload.get("configs"), list):
            return "OK"
    return "ERROR unknown message"


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        # the message may come late (a busy sender); once it has begun, a pause of 0.5 s ends it
        self.request.settimeout(10)
        data = b""
        while not data.endswith(b"\n"):
            try:
                chunk = self.request.recv(4096)
            except socket.timeout:
                break
            if not chunk:
                break
            data += chunk
            self.request.settimeout(0.5)
        if not data:
            return
        message = data.decode("utf-8", errors="replace")
        reply = answer(message)
        sys.stderr.write("console peer stand-in: %r -> %r\n" % (message.strip()[:200], reply[:200]))
        self.request.sendall((reply + "\n").encode("utf-8"))


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def loopback_addresses():
    addresses = ["127.0.0.1"]
    try:
        for address in socket.gethostbyname_ex(socket.gethostname())[2]:
            if address.startswith("127.") and address not in addresses:
                addresses.append(address)
    except OSError:
        pass
    return addresses


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 6789
    servers = [Server((address, port), Handler) for address in loopback_addresses()]
    for server in servers[1:]:
        threading.Thread(target=server.serve_forever, daemon=True).start()
    sys.stderr.write("console peer stand-in: listening on %s port %d\n"
                     % (", ".join(s.server_address[0] for s in servers), port))
    try:
        servers[0].serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
