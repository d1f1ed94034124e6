# Stand-in for Google's OAuth token endpoint (a sign-in service), on 127.0.0.1: python3 token_server.py PORT
import json, secrets, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        form = parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode())
        if form.get("grant_type") == ["refresh_token"] and form.get("refresh_token", [""])[0]:
            status, body = 200, {"access_token": "at" + secrets.token_hex(8),
                                 "expires_in": 3600, "refresh_token": "rt" + secrets.token_hex(8)}
        else:
            status, body = 400, {"error": "invalid_grant"}
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.end_headers()
        self.wfile.write(data)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
