#!/usr/bin/env python3
"""Stand-in for a Plex Media Server and a Plex player (Plexamp's player API), for tests on loopback.

The server side answers the calls PlexControl makes with JSON, after checking X-Plex-Token:
/identity, /playlists?playlistType=audio, POST /playQueues?playlistID=N (builds a play queue from
that playlist) and /playQueues/N. The player side keeps what it is playing: /player/timeline/poll
(XML), /player/playback/playMedia (starts a queue of this server's) and /player/playback/skipTo.

    python3 plex_stub.py --data library.json [--server-port 0] [--player-port 0]

library.json: {"machineIdentifier": "...", "token": "...",
               "playlists": [{"id": "10", "title": "...", "tracks": [{"id": "101", "title": "...", "artist": "..."}]}]}
Prints "listening SERVER_PORT PLAYER_PORT" once ready.
"""
import argparse, json, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs
from xml.sax.saxutils import quoteattr

lock = threading.Lock()
library = {}
queues = {}          # playQueueID -> list of items
player = {"state": "stopped", "queue": None, "item": None}


def queue_items(playlist):
    items = []
    for track in playlist["tracks"]:
        items.append({"playQueueItemID": 1000 + len(items) + 100 * len(queues), "key": "/library/metadata/" + track["id"],
                      "ratingKey": track["id"], "title": track["title"], "grandparentTitle": track.get("artist", "")})
    return items


class Base(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def reply(self, status, body=b"", kind="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def json(self, container):
        self.reply(200, json.dumps({"MediaContainer": container}).encode())


class Server(Base):
    def route(self, method):
        url = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == "/identity":
            return self.json({"machineIdentifier": library["machineIdentifier"]})
        if self.headers.get("X-Plex-Token") != library["token"]:
            return self.reply(401)
        with lock:
            if method == "GET" and url.path == "/playlists":
                lists = [{"ratingKey": p["id"], "title": p["title"], "playlistType": "audio"} for p in library["playlists"]]
                return self.json({"size": len(lists), "Metadata": lists})
            if method == "POST" and url.path == "/playQueues":
                playlist = next((p for p in library["playlists"] if p["id"] == q.get("playlistID")), None)
                if playlist is None or not playlist["tracks"]:
                    return self.reply(404)
                pid = 50 + len(queues)
                queues[pid] = queue_items(playlist)
                return self.json({"playQueueID": pid, "playQueueSelectedMetadataItemID": queues[pid][0]["ratingKey"],
                                  "Metadata": queues[pid]})
            if method == "GET" and url.path.startswith("/playQueues/"):
                pid = url.path.rsplit("/", 1)[1]
                if not pid.isdigit() or int(pid) not in queues:
                    return self.reply(404)
                return self.json({"playQueueID": int(pid), "Metadata": queues[int(pid)]})
        self.reply(404)

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")


class Player(Base):
    def do_GET(self):
        url = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        with lock:
            if url.path == "/player/timeline/poll":
                attrs = {"type": "music", "state": player["state"]}
                if player["queue"] is not None:
                    item = player["item"]
                    attrs.update({"machineIdentifier": library["machineIdentifier"], "playQueueID": str(player["queue"]),
                                  "playQueueItemID": str(item["playQueueItemID"]), "key": item["key"]})
                timeline = "<Timeline %s />" % " ".join("%s=%s" % (k, quoteattr(v)) for k, v in attrs.items())
                body = '<?xml version="1.0" encoding="UTF-8"?><MediaContainer commandID=%s>%s</MediaContainer>' % (
                    quoteattr(q.get("commandID", "0")), timeline)
                return self.reply(200, body.encode(), "text/xml")
            if url.path == "/player/playback/playMedia":
                # The container key names the queue on the server the player was pointed at.
                if q.get("machineIdentifier") != library["machineIdentifier"]:
                    return self.reply(400)
                container = urlsplit(q.get("containerKey", "")).path
                pid = container.rsplit("/", 1)[-1]
                items = queues.get(int(pid)) if pid.isdigit() else None
                item = next((i for i in items or [] if i["key"] == q.get("key")), None)
                if item is None:
                    return self.reply(404)
                player.update(state="playing", queue=int(pid), item=item)
                return self.reply(200)
            if url.path == "/player/playback/skipTo":
                items = queues.get(player["queue"]) or []
                item = next((i for i in items if str(i["playQueueItemID"]) == q.get("playQueueItemID") and i["key"] == q.get("key")), None)
                if item is None:
                    return self.reply(404)
                player.update(state="playing", item=item)
                return self.reply(200)
        self.reply(404)


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--data", required=True)
    p.add_argument("--server-port", type=int, default=0)
    p.add_argument("--player-port", type=int, default=0)
    a = p.parse_args()
    with open(a.data) as f:
        library.update(json.load(f))
    server = ThreadingHTTPServer(("127.0.0.1", a.server_port), Server)
    player_server = ThreadingHTTPServer(("127.0.0.1", a.player_port), Player)
    threading.Thread(target=player_server.serve_forever, daemon=True).start()
    print("listening %d %d" % (server.server_address[1], player_server.server_address[1]), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
