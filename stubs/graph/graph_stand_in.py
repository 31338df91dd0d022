#!/usr/bin/env python3
"""Stand-in for Microsoft's sign-in (identity platform) and Microsoft Graph's sendMail, for tests.

It is not Microsoft's service. It gives a client-credentials token only for the tenant, client id
and secret it was started with, refuses any other, and stores each sendMail that carries that token
as one JSON file in the store folder.

    graph_stand_in.py PORT TENANT CLIENT_ID SECRET STORE_DIR
"""
import json
import os
import secrets
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote

PORT, TENANT, CLIENT_ID, SECRET, STORE = sys.argv[1:6]
TOKEN = secrets.token_urlsafe(24)


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        parts = [unquote(p) for p in self.path.split("?")[0].strip("/").split("/")]

        if parts[1:] == ["oauth2", "v2.0", "token"]:
            form = {k: v[0] for k, v in parse_qs(body.decode()).items()}
            if (parts[0] == TENANT and form.get("grant_type") == "client_credentials"
                    and form.get("client_id") == CLIENT_ID and form.get("client_secret") == SECRET):
                return self.answer(200, {"token_type": "Bearer", "expires_in": 3600, "access_token": TOKEN})
            return self.answer(401, {"error": "invalid_client"})

        if len(parts) == 4 and parts[0] == "v1.0" and parts[1] == "users" and parts[3] == "sendMail":
            if self.headers.get("Authorization") != "Bearer " + TOKEN:
                return self.answer(401, {"error": {"code": "InvalidAuthenticationToken"}})
            mail = {"sender": parts[2], "request": json.loads(body)}
            name = os.path.join(STORE, f"{len(os.listdir(STORE)) + 1:04d}.json")
            with open(name, "w", encoding="utf-8") as f:
                json.dump(mail, f)
            self.send_response(202)
            self.send_header("Content-Length", "0")
            self.end_headers()
            return None

        return self.answer(404, {"error": "not found"})

    def log_message(self, *args):
        pass


os.makedirs(STORE, exist_ok=True)
ThreadingHTTPServer(("127.0.0.1", int(PORT)), Handler).serve_forever()
