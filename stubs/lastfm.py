#!/usr/bin/env python3
"""Stand-in for the Last.fm web API, so the player signs in and scrobbles without the internet.

Issues request tokens (authorized as soon as they are issued), exchanges them for sessions of
the user given with --user, and prints each now-playing and scrobble it receives. Calls are
checked against --key and, when given, their api_sig against --secret, as Last.fm does.
Standard library only.

    python3 stubs/lastfm.py [--port 8702] [--user listener] [--key KEY] [--secret SECRET]
    SERENITY_LASTFM_API=http://127.0.0.1:8702/2.0/ SERENITY_LASTFM_AUTH=http://127.0.0.1:8702/api/auth/
    SERENITY_LASTFM_KEY=KEY SERENITY_LASTFM_SECRET=SECRET  (for the player)
"""
import argparse, hashlib, json, secrets
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

tokens, sessions = set(), {}


def error(code, message):
    return {"error": code, "message": message}


def call(params, args):
    if args.key and params.get("api_key") != args.key:
        return error(10, "Invalid API key")
    if args.secret:
        signed = "".join(k + params[k] for k in sorted(params) if k not in ("format", "callback", "api_sig"))
        if hashlib.md5((signed + args.secret).encode()).hexdigest() != params.get("api_sig"):
            return error(13, "Invalid method signature supplied")
    method = params.get("method", "")
    if method == "auth.getToken":
        token = secrets.token_hex(16)
        tokens.add(token)
        return {"token": token}
    if method == "auth.getSession":
        if params.get("token") not in tokens:
            return error(4, "Invalid authentication token supplied")
        tokens.discard(params["token"])
        key = secrets.token_hex(16)
        sessions[key] = args.user
        return {"session": {"name": args.user, "key": key, "subscriber": 0}}
    if method in ("track.updateNowPlaying", "track.scrobble"):
        user = sessions.get(params.get("sk"))
        if user is None:
            return error(9, "Invalid session key - Please re-authenticate")
        kind = "now playing" if method == "track.updateNowPlaying" else "scrobble"
        print(f"{kind} for {user}: {params.get('artist', '')} - {params.get('track', '')}"
              f" [{params.get('album', '')}] {params.get('duration', '')}s", flush=True)
        return {"nowplaying": {}} if kind == "now playing" else {"scrobbles": {"@attr": {"accepted": 1, "ignored": 0}}}
    return error(3, "Invalid Method - No method with that name in this package")


class Handler(BaseHTTPRequestHandler):
    def reply(self, params):
        url = urlparse(self.path)
        if url.path.startswith("/api/auth"):
            body, kind = b"<p>Token authorized. Go back to the player.</p>", "text/html"
        else:
            body, kind = json.dumps(call(params, self.server.args)).encode(), "application/json"
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        self.reply({k: v[0] for k, v in parse_qs(urlparse(self.path).query, keep_blank_values=True).items()})

    def do_POST(self):
        data = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        self.reply({k: v[0] for k, v in parse_qs(data, keep_blank_values=True).items()})


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8702)
    parser.add_argument("--user", default="listener")
    parser.add_argument("--key", default="")
    parser.add_argument("--secret", default="")
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.args = args
    print(f"Last.fm stand-in on http://127.0.0.1:{args.port}/2.0/", flush=True)
    server.serve_forever()
