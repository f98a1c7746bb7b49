#!/usr/bin/python3
"""Stand-in for Google's sign-in endpoints: an HTTP server on 127.0.0.1, for tests and local runs.

Usage: google_oauth.py PORT
- GET /auth?redirect_uri=..&state=..: the user "agrees" at once; redirects to redirect_uri with a new code.
- POST /token, grant_type=authorization_code: trades a code it issued for a new refresh token.
- POST /token, grant_type=refresh_token: trades a refresh token it issued for a new access token.
Anything else gets 400 {"error": "invalid_grant"}. A client file for GoogleOAuth points its
auth_uri and token_uri at http://127.0.0.1:PORT/auth and /token.
"""
import json
import secrets
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlencode, urlparse

codes, refresh_tokens = set(), set()


class Google(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path != "/auth" or "redirect_uri" not in query:
            return self.answer(404, {"error": "not_found"})
        code = secrets.token_urlsafe(12)
        codes.add(code)
        self.send_response(302)
        self.send_header("Location", query["redirect_uri"] + "?" + urlencode({"code": code, "state": query.get("state", "")}))
        self.send_header("Content-Length", "0")
        self.end_headers()

    def do_POST(self):
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode()).items()}
        grant = form.get("grant_type")
        if self.path == "/token" and grant == "authorization_code" and form.get("code") in codes:
            codes.discard(form["code"])
            token = secrets.token_urlsafe(16)
            refresh_tokens.add(token)
            return self.answer(200, {"refresh_token": token, "access_token": secrets.token_urlsafe(16), "expires_in": 3600})
        if self.path == "/token" and grant == "refresh_token" and form.get("refresh_token") in refresh_tokens:
            return self.answer(200, {"access_token": secrets.token_urlsafe(16), "expires_in": 3600, "token_type": "Bearer"})
        self.answer(400, {"error": "invalid_grant"})

    def answer(self, status, data):
        body = json.dumps(data).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


HTTPServer(("127.0.0.1", int(sys.argv[1])), Google).serve_forever()
