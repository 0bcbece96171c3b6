#!/usr/bin/env python3
"""Stand-in account and licensing server for the Serenity Launcher (stubs/auth-server).

Not the real service: a small local server, Python 3 standard library only, that the launcher's
SERENITY_ACCOUNT_SERVER setting can point at. It keeps everything in memory while it runs.

Account server (the protocol listed at the top of Services/AccountServer/AccountClient.cs):
  accounts made by registration, sign-in by email or username, sessions, launcher tokens.
Licensing server (the endpoints Services/AuthServer/* call, with a launcher token):
  the product catalog read from a JSON data file (products.json beside this file); no licenses.
  As a licence server it always refuses: redeem, activate, launch and PC reset answer with an error.

  python3 stubs/auth-server/server.py --port 5000
"""
import argparse
import hashlib
import json
import os
import re
import secrets
import threading
import uuid
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

TOKEN_LIFETIME = timedelta(minutes=15)
USERNAME = re.compile(r"^[A-Za-z0-9_]{3,20}$")
REFUSAL = "This stand-in licensing server grants no licenses."


class Error(Exception):
    def __init__(self, status, code, message):
        super().__init__(message)
        self.status, self.code, self.message = status, code, message


class State:
    def __init__(self, products):
        self.products = products
        self.accounts = []        # dicts: account fields plus salt and hash
        self.sessions = {}        # session -> account id
        self.tokens = {}          # launcher token -> (account id, expires at)
        self.lock = threading.Lock()

    @staticmethod
    def hash(password, salt):
        return hashlib.pbkdf2_hmac("sha256", password.encode(), salt, 100_000).hex()

    def register(self, username, email, password):
        username, email = username.strip(), email.strip()
        if not USERNAME.match(username):
            raise Error(400, "INVALID_USERNAME", "Use 3-20 letters, numbers or underscores.")
        if "@" not in email or len(email) > 254:
            raise Error(400, "INVALID_EMAIL", "Enter a valid email address.")
        if not 12 <= len(password) <= 128:
            raise Error(400, "INVALID_PASSWORD", "Use 12 to 128 characters.")
        if any(a["username"].lower() == username.lower() for a in self.accounts):
            raise Error(409, "USERNAME_TAKEN", "That username is taken.")
        if any(a["email"].lower() == email.lower() for a in self.accounts):
            raise Error(409, "EMAIL_TAKEN", "An account with that email already exists.")
        salt = os.urandom(16)
        account = {"id": str(uuid.uuid4()), "username": username, "displayUsername": username,
                   "uid": 1000 + len(self.accounts), "email": email, "emailVerified": True,
                   "salt": salt, "hash": self.hash(password, salt)}
        self.accounts.append(account)
        return account

    def login(self, identifier, password):
        identifier = identifier.strip().lower()
        field = "email" if "@" in identifier else "username"
        account = next((a for a in self.accounts if a[field].lower() == identifier), None)
        if account is None or not secrets.compare_digest(account["hash"], self.hash(password, account["salt"])):
            raise Error(401, "INVALID_CREDENTIALS", "That email or username and password don't match.")
        return account

    def open_session(self, account):
        session = secrets.token_urlsafe(32)
        self.sessions[session] = account["id"]
        return {"session": session, "account": public(account)}

    def account_by_id(self, account_id):
        return next(a for a in self.accounts if a["id"] == account_id)


def public(account):
    return {k: v for k, v in account.items() if k not in ("salt", "hash")}


def iso(moment):
    return moment.isoformat().replace("+00:00", "Z")


class Handler(BaseHTTPRequestHandler):
    state: State = None

    def do_GET(self):
        self.handle_call("GET")

    def do_POST(self):
        self.handle_call("POST")

    def handle_call(self, method):
        try:
            raw = self.read_body()
            body = json.loads(raw) if raw.strip() else {}
            with self.state.lock:
                status, answer = self.route(method, self.path.split("?")[0], body)
        except Error as e:
            status, answer = e.status, {"error": {"code": e.code, "message": e.message}}
        except (ValueError, AttributeError, TypeError):
            status, answer = 400, {"error": {"code": "BAD_REQUEST", "message": "The request could not be read."}}
        data = json.dumps(answer).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def read_body(self):
        # The launcher sends JSON bodies chunked.
        if "chunked" not in (self.headers.get("Transfer-Encoding") or "").lower():
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        data = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
            if size == 0:
                while self.rfile.readline().strip():
                    pass
                return data
            data += self.rfile.read(size)
            self.rfile.readline()

    def bearer(self):
        value = self.headers.get("Authorization") or ""
        return value[7:] if value.startswith("Bearer ") else None

    def session_account(self):
        account_id = self.state.sessions.get(self.bearer())
        if account_id is None:
            raise Error(401, "UNAUTHORIZED", "Your session has ended. Sign in again.")
        return self.state.account_by_id(account_id)

    def token_account(self):
        entry = self.state.tokens.get(self.bearer())
        if entry is None or entry[1] <= datetime.now(timezone.utc):
            raise Error(401, "UNAUTHORIZED", "The launcher token is missing or expired.")
        return self.state.account_by_id(entry[0])

    def route(self, method, path, body):
        s = self.state
        if (method, path) == ("POST", "/v1/auth/register"):
            return 200, s.open_session(s.register(str(body.get("username", "")), str(body.get("email", "")),
                                                  str(body.get("password", ""))))
        if (method, path) == ("POST", "/v1/auth/login"):
            return 200, s.open_session(s.login(str(body.get("identifier", "")), str(body.get("password", ""))))
        if (method, path) == ("GET", "/v1/auth/me"):
            return 200, {"account": public(self.session_account())}
        if (method, path) == ("POST", "/v1/auth/logout"):
            s.sessions.pop(self.bearer(), None)
            return 200, {}
        if (method, path) == ("POST", "/v1/auth/launcher-token"):
            account = self.session_account()
            token, expires = secrets.token_urlsafe(32), datetime.now(timezone.utc) + TOKEN_LIFETIME
            s.tokens[token] = (account["id"], expires)
            host = self.headers.get("Host") or "127.0.0.1:%d" % self.server.server_port
            return 200, {"token": token, "expiresAt": iso(expires), "authServer": "http://%s/" % host}

        if not path.startswith("/v1/me/"):
            raise Error(404, "NOT_FOUND", "No such endpoint.")
        if (method, path) == ("POST", "/v1/me/logout"):
            s.tokens.pop(self.bearer(), None)
            return 200, {}
        self.token_account()
        if (method, path) == ("GET", "/v1/me/products"):
            return 200, {"products": s.products}
        if (method, path) == ("GET", "/v1/me/licenses"):
            return 200, {"licenses": []}
        if method == "POST" and (path in ("/v1/me/redeem", "/v1/me/pc/reset")
                                 or re.fullmatch(r"/v1/me/licenses/[^/]+/(activate|launch)", path)):
            raise Error(403, "LICENSE_REFUSED", REFUSAL)
        raise Error(404, "NOT_FOUND", "No such endpoint.")


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    parser = argparse.ArgumentParser(description="Stand-in account and licensing server for the Serenity Launcher.")
    parser.add_argument("--port", type=int, default=5000)
    parser.add_argument("--catalog", default=os.path.join(here, "products.json"))
    args = parser.parse_args()
    with open(args.catalog, encoding="utf-8") as f:
        Handler.state = State(json.load(f)["products"])
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("Serenity stand-in auth server on http://127.0.0.1:%d/" % server.server_port, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
