#!/usr/bin/env python3
"""Stand-in for the Midatec account service (a sign-in service, not rebuilt).

Serves the installer's sign-in protocol on 127.0.0.1 at the port given (python3 account_service.py PORT),
keeping sessions in memory. Its sign-in page signs the visitor in at once and issues a fresh random key.
"""
import json
import secrets
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

EXPIRES_IN = 600
sessions = {}


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body, kind="application/json"):
        data = (json.dumps(body) if kind == "application/json" else body).encode()
        self.send_response(code)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def session(self, sid):
        found = sessions.get(sid)
        return found if found and found["expires"] > time.time() else None

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        if self.path == "/v1/installer/sign-in":
            sid = secrets.token_urlsafe(16)
            sessions[sid] = {"expires": time.time() + EXPIRES_IN, "status": "pending"}
            url = "http://%s/sign-in?session=%s" % (self.headers["Host"], sid)
            self.reply(200, {"session": sid, "url": url, "interval": 1, "expires_in": EXPIRES_IN})
        elif self.path == "/v1/installer/sign-in/poll":
            found = self.session(body.get("session"))
            if not found:
                self.reply(404, {"error": "Unknown or expired sign-in session."})
            elif found["status"] == "done":
                self.reply(200, {"status": "done", "api_key": found["api_key"], "account": found["account"]})
            else:
                self.reply(200, {"status": "pending"})
        else:
            self.reply(404, {"error": "Not found."})

    def do_GET(self):
        url = urlparse(self.path)
        found = self.session(parse_qs(url.query).get("session", [""])[0]) if url.path == "/sign-in" else None
        if not found:
            self.reply(404, "<p>Unknown or expired sign-in session.</p>", "text/html")
            return
        found.update(status="done", api_key="vu_" + secrets.token_hex(24), account="visitor-" + secrets.token_hex(3))
        self.reply(200, "<p>Signed in as %s. Return to the installer.</p>" % found["account"], "text/html")


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("listening on http://127.0.0.1:%d" % server.server_port, flush=True)
    server.serve_forever()
