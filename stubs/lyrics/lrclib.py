#!/usr/bin/env python3
"""Stand-in for the LRCLIB lyrics server (https://lrclib.net) that LyricsService asks.

Serves GET /api/get and GET /api/search over loopback from a JSON file it is given: a list of
entries in LRCLIB's own shape ({"trackName", "artistName", "albumName", "duration",
"instrumental", "plainLyrics", "syncedLyrics"}).

    python3 stubs/lyrics/lrclib.py DATA.json [PORT]

Prints the port it listens on (PORT 0 or none picks a free one) on its first line.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

with open(sys.argv[1], encoding="utf-8") as f:
    ENTRIES = json.load(f)


def same(a, b):
    return (a or "").strip().casefold() == (b or "").strip().casefold()


def get(q):
    # Like LRCLIB: track and artist must match; album and duration (within 2 s) only when given.
    for e in ENTRIES:
        if not same(e.get("trackName"), q.get("track_name")) or not same(e.get("artistName"), q.get("artist_name")):
            continue
        if q.get("album_name") and not same(e.get("albumName"), q.get("album_name")):
            continue
        if q.get("duration") and abs(float(e.get("duration") or 0) - float(q["duration"])) > 2:
            continue
        return e
    return None


def search(q):
    track, artist = (q.get("track_name") or "").casefold(), (q.get("artist_name") or "").casefold()
    return [e for e in ENTRIES
            if track in (e.get("trackName") or "").casefold() and artist in (e.get("artistName") or "").casefold()]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == "/api/get":
            found = get(q)
            self.reply(200, found) if found else self.reply(404, {"code": 404, "name": "TrackNotFound"})
        elif url.path == "/api/search":
            self.reply(200, search(q))
        else:
            self.reply(404, {"code": 404})

    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
print(server.server_address[1], flush=True)
server.serve_forever()
