#!/usr/bin/env python3
"""Stand-in for an Immich server: the parts of its API that ZenreNo's ImmichClient calls.

Albums are the subfolders of --dir, and their images are the album's assets; ids are UUIDs made
from the names, so they stay the same across starts. Requests need the x-api-key given as --key.

    python3 immich_stub.py --port 2283 --key secret --dir /path/to/albums

Served: GET /api/albums, POST /api/search/metadata (albumIds, type, size, page; nextPage paging),
GET /api/assets/{id}/thumbnail?size=preview (the file's bytes). Set Settings › General › Immich to
http://127.0.0.1:PORT and the key.
"""
import argparse
import datetime
import json
import os
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

TYPES = {".jpg": "image/jpeg", ".jpeg": "image/jpeg", ".png": "image/png", ".webp": "image/webp", ".gif": "image/gif"}


def albums(root):
    """{album id: (name, [(asset id, path), ...])}, read from the folder on each request."""
    found = {}
    for name in sorted(os.listdir(root)):
        folder = os.path.join(root, name)
        if not os.path.isdir(folder):
            continue
        assets = [(str(uuid.uuid5(uuid.NAMESPACE_URL, name + "/" + f)), os.path.join(folder, f))
                  for f in sorted(os.listdir(folder)) if os.path.splitext(f)[1].lower() in TYPES]
        found[str(uuid.uuid5(uuid.NAMESPACE_URL, name))] = (name, assets)
    return found


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body, ctype="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def authorized(self):
        if self.headers.get("x-api-key") == self.server.key:
            return True
        self.reply(401, {"message": "Invalid API key", "statusCode": 401})
        return False

    def do_GET(self):
        if not self.authorized():
            return
        path = urlsplit(self.path).path
        if path == "/api/albums":
            self.reply(200, [{"id": aid, "albumName": name, "assetCount": len(assets)}
                             for aid, (name, assets) in albums(self.server.root).items()])
            return
        parts = path.strip("/").split("/")
        if len(parts) == 4 and parts[:2] == ["api", "assets"] and parts[3] == "thumbnail":
            for _, assets in albums(self.server.root).values():
                for aid, file in assets:
                    if aid == parts[2]:
                        with open(file, "rb") as f:
                            self.reply(200, f.read(), TYPES[os.path.splitext(file)[1].lower()])
                        return
        self.reply(404, {"message": "Not found", "statusCode": 404})

    def do_POST(self):
        if not self.authorized():
            return
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", "0"))) or b"{}")
        if urlsplit(self.path).path != "/api/search/metadata":
            self.reply(404, {"message": "Not found", "statusCode": 404})
            return
        known = albums(self.server.root)
        wanted = body.get("albumIds") or []
        if any(a not in known for a in wanted):
            self.reply(400, {"message": "Not found or no album.read access", "statusCode": 400})
            return
        items = []
        for aid in wanted:
            for asset, file in known[aid][1]:
                stamp = datetime.datetime.fromtimestamp(os.path.getmtime(file), datetime.timezone.utc)
                items.append({"id": asset, "type": "IMAGE", "isTrashed": False,
                              "updatedAt": stamp.isoformat().replace("+00:00", "Z")})
        size = int(body.get("size") or 250)
        page = int(body.get("page") or 1)
        chunk = items[(page - 1) * size:page * size]
        more = page * size < len(items)
        self.reply(200, {"albums": {"items": [], "nextPage": None},
                         "assets": {"items": chunk, "count": len(chunk), "total": len(items),
                                    "nextPage": str(page + 1) if more else None}})

    def log_message(self, *args):
        pass


def main():
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--port", type=int, default=2283)
    p.add_argument("--key", required=True)
    p.add_argument("--dir", required=True)
    a = p.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    server.key, server.root = a.key, a.dir
    print(f"immich stand-in on http://127.0.0.1:{server.server_port}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
