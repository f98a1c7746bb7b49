#!/usr/bin/python3
"""Stand-in for the licence service: an HTTP server on 127.0.0.1 that refuses every request.

Usage: licence_service.py PORT
Every POST (register, status, sales) gets {"status": "error", "error": "unknown_key"}, so a key is
never accepted, a recheck never confirms anything and no sales address is given. Tests and local
runs point Licensing.BaseUrl at http://127.0.0.1:PORT.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        body = json.dumps({"status": "error", "error": "unknown_key"}).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


HTTPServer(("127.0.0.1", int(sys.argv[1])), Refuse).serve_forever()
