#!/usr/bin/env python3
"""Stand-in for DeskTwin's licence server, which can't be had here.

It listens on 127.0.0.1 and refuses every request of the protocol that License speaks: each POST,
to /api/activate, /api/check or /api/deactivate, is answered {"ok": false, "error": "invalid"}.
It makes no key and accepts none.

    python3 stubs/license-server/server.py PORT

Port 0 takes a free port. The first line printed is the address it listens on; point DeskTwin at
it with DESKTWIN_API=<that address>.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        data = json.dumps({"ok": False, "error": "invalid"}).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    server = HTTPServer(("127.0.0.1", int(sys.argv[1])), Refuse)
    print("http://127.0.0.1:%d" % server.server_port, flush=True)
    server.serve_forever()
