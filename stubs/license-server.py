#!/usr/bin/env python3
# Stand-in for Dropwall's licence server: listens on 127.0.0.1 on the port given
# (default 8765). "time" answers the current time; activate, check and deactivate
# always refuse: no key is valid here.
import json, sys, time
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlparse

class Handler(BaseHTTPRequestHandler):
    def answer(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        action = parse_qs(urlparse(self.path).query).get("action", [""])[0]
        if action == "time":
            doc = {"ok": True, "time": int(time.time())}
        elif action in ("activate", "check", "deactivate"):
            doc = {"ok": False, "reason": "invalid_key", "status": "invalid_key", "message": "This license key is not valid."}
        else:
            doc = {"ok": False, "reason": "unknown_action"}
        body = json.dumps(doc).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = answer

HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8765), Handler).serve_forever()
