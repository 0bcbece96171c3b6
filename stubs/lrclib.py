#!/usr/bin/env python3
"""Stand-in for the LrcLib lyrics API, so the player finds online lyrics without the internet.

Answers GET /api/get (artist_name, track_name) and GET /api/search (track_name, artist_name or q)
from the .lrc files of a folder. A file is the lyrics of the track named by its [ar:] and [ti:]
tags, or else by its name "Artist - Title.lrc". Records carry syncedLyrics (the file) and
plainLyrics (its text without time tags), as LrcLib's do. Standard library only.

    python3 stubs/lrclib.py --folder DIR [--port 8701]
    SERENITY_LRCLIB_API=http://127.0.0.1:8701/api  (for the player)
"""
import argparse, json, os, re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

TAG = re.compile(r"^\[([a-zA-Z]+):(.*)\]\s*$")
TIME = re.compile(r"\[\d{1,3}:\d{1,2}(?:[.:]\d{1,3})?\]")


def records(folder):
    for index, name in enumerate(sorted(os.listdir(folder))):
        if not name.lower().endswith(".lrc"):
            continue
        with open(os.path.join(folder, name), encoding="utf-8") as f:
            text = f.read()
        tags = {m.group(1).lower(): m.group(2).strip() for m in map(TAG.match, text.splitlines()) if m}
        stem = name[:-4]
        artist, _, title = stem.partition(" - ") if " - " in stem else ("", "", stem)
        plain = "\n".join(TIME.sub("", l).strip() for l in text.splitlines() if TIME.match(l))
        yield {"id": index + 1, "trackName": tags.get("ti", title), "artistName": tags.get("ar", artist),
               "albumName": tags.get("al", ""), "duration": 0, "instrumental": False,
               "plainLyrics": plain, "syncedLyrics": text}


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlparse(self.path)
        q = {k: v[0].strip().lower() for k, v in parse_qs(url.query).items()}
        found = list(records(self.server.folder))
        if url.path == "/api/get":
            hit = next((r for r in found if r["trackName"].lower() == q.get("track_name")
                        and r["artistName"].lower() == q.get("artist_name", "")), None)
            if hit:
                self.answer(200, hit)
            else:
                self.answer(404, {"code": 404, "name": "TrackNotFound", "message": "Failed to find specified track"})
        elif url.path == "/api/search":
            words = [q.get("q", ""), q.get("track_name", ""), q.get("artist_name", "")]
            self.answer(200, [r for r in found if all(
                w in (r["trackName"] + " " + r["artistName"]).lower() for w in words if w)])
        else:
            self.answer(404, {"code": 404, "name": "NotFound", "message": "No such route"})


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--folder", required=True)
    parser.add_argument("--port", type=int, default=8701)
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.folder = args.folder
    print(f"LrcLib stand-in on http://127.0.0.1:{args.port}/api serving {args.folder}", flush=True)
    server.serve_forever()
