#!/usr/bin/env python3
# Stand-in for Google's sign-in page, token endpoint and Drive "about" check, for the program's
# DIARY_GOOGLE_ENDPOINT setting. `python3 stubs/google-signin.py PORT ACCOUNT` listens on
# 127.0.0.1:PORT, signed in as ACCOUNT. What it issues lives only while it runs.
import base64
import hashlib
import json
import secrets
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit

port, account = int(sys.argv[1]), sys.argv[2]
codes, refresh_tokens, access_tokens = {}, {}, set()


def tokens(scope):
    access = secrets.token_urlsafe(32)
    access_tokens.add(access)
    return {"access_token": access, "expires_in": 3600, "scope": scope, "token_type": "Bearer"}


def challenge(verifier):
    return base64.urlsafe_b64encode(hashlib.sha256(verifier.encode("ascii")).digest()).rstrip(b"=").decode()


class SignIn(BaseHTTPRequestHandler):
    def answer(self, status, body, location=None):
        data = json.dumps(body).encode()
        self.send_response(status)
        if location:
            self.send_header("Location", location)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlsplit(self.path)
        asked = {name: values[0] for name, values in parse_qs(url.query).items()}
        authorization = self.headers.get("Authorization", "")
        if url.path == "/o/oauth2/v2/auth" and asked.get("code_challenge_method") == "S256" and \
                all(name in asked for name in ("client_id", "redirect_uri", "scope", "code_challenge")):
            code = secrets.token_urlsafe(32)
            codes[code] = asked
            back = {"code": code, "state": asked["state"]} if "state" in asked else {"code": code}
            self.answer(302, {}, asked["redirect_uri"] + "?" + urlencode(back))
        elif url.path == "/drive/v3/about" and authorization.startswith("Bearer ") and authorization[7:] in access_tokens:
            self.answer(200, {"user": {"emailAddress": account}})
        elif url.path == "/drive/v3/about":
            self.answer(401, {"error": "unauthenticated"})
        else:
            self.answer(400, {"error": "invalid_request"})

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        form = {name: values[0] for name, values in parse_qs(body).items()}
        grant = form.get("grant_type")
        if self.path == "/token" and grant == "authorization_code":
            # A code is good for one exchange, whatever its outcome.
            asked = codes.pop(form.get("code", ""), None)
            if asked and form.get("client_secret") and form.get("client_id") == asked["client_id"] and \
                    form.get("redirect_uri") == asked["redirect_uri"] and \
                    challenge(form.get("code_verifier", "")) == asked["code_challenge"]:
                refresh = secrets.token_urlsafe(32)
                refresh_tokens[refresh] = asked["scope"]
                return self.answer(200, dict(tokens(asked["scope"]), refresh_token=refresh))
        elif self.path == "/token" and grant == "refresh_token" and form.get("refresh_token") in refresh_tokens:
            return self.answer(200, tokens(refresh_tokens[form["refresh_token"]]))
        self.answer(400, {"error": "invalid_grant"})


ThreadingHTTPServer(("127.0.0.1", port), SignIn).serve_forever()
