#!/usr/bin/env python3
"""Stand-in for the Docker Engine API, for DockerMonitor where no Docker engine runs.

Answers the requests DockerMonitor makes: GET /containers/json (all=1 lists stopped ones too) and
POST /containers/{id}/start|stop|restart, which change the kept containers' state. The containers
come from a JSON file: a list of {"Id", "Names", "Image", "State"} objects (State "running" or
"exited"). It listens on a unix socket (what DOCKER_HOST=unix://PATH points at) or a loopback port.

    python3 stubs/docker/docker_engine.py --socket /tmp/docker.sock --containers containers.json
    DOCKER_HOST=unix:///tmp/docker.sock   (or --port 2375 and DOCKER_HOST=tcp://127.0.0.1:2375)
"""
import argparse
import json
import os
import re
import socketserver
import threading
import time
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlparse, parse_qs

LOCK = threading.Lock()
CONTAINERS = []


def status(c):
    ago = int(time.time() - c["_since"])
    return f"Up {ago} seconds" if c["State"] == "running" else f"Exited (0) {ago} seconds ago"


def find(ref):
    for c in CONTAINERS:
        if c["Id"] == ref or (len(ref) >= 3 and c["Id"].startswith(ref)) or "/" + ref in c["Names"]:
            return c
    return None


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def address_string(self):
        return "unix" if isinstance(self.client_address, (str, bytes)) else self.client_address[0]

    def reply(self, code, body=None):
        data = b"" if body is None else json.dumps(body).encode()
        self.send_response(code)
        if body is not None:
            self.send_header("Content-Type", "application/json")
        # 204 and 304 carry no body and no length.
        if body is not None:
            self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if data:
            self.wfile.write(data)

    def path_parts(self):
        url = urlparse(self.path)
        # The engine also answers under a version prefix: /v1.41/containers/json.
        return re.sub(r"^/v[0-9.]+", "", url.path), parse_qs(url.query)

    def do_GET(self):
        path, query = self.path_parts()
        if path != "/containers/json":
            return self.reply(404, {"message": "page not found"})
        show_all = query.get("all", ["0"])[0] in ("1", "true")
        with LOCK:
            listed = [{k: v for k, v in c.items() if not k.startswith("_")} | {"Status": status(c)}
                      for c in CONTAINERS if show_all or c["State"] == "running"]
        self.reply(200, listed)

    def do_POST(self):
        path, _ = self.path_parts()
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        m = re.fullmatch(r"/containers/([^/]+)/(start|stop|restart)", path)
        if not m:
            return self.reply(404, {"message": "page not found"})
        with LOCK:
            c = find(m.group(1))
            if c is None:
                return self.reply(404, {"message": f"No such container: {m.group(1)}"})
            action = m.group(2)
            wanted = "exited" if action == "stop" else "running"
            if action != "restart" and c["State"] == wanted:
                return self.reply(304)
            c["State"], c["_since"] = wanted, time.time()
        self.reply(204)

    def log_message(self, fmt, *args):
        pass


class UnixServer(socketserver.ThreadingMixIn, socketserver.UnixStreamServer):
    daemon_threads = True


class TcpServer(socketserver.ThreadingMixIn, HTTPServer):
    daemon_threads = True


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--socket")
    ap.add_argument("--port", type=int)
    ap.add_argument("--containers", help="JSON file with the containers to keep")
    a = ap.parse_args()
    if a.containers:
        with open(a.containers) as f:
            CONTAINERS.extend(json.load(f))
    for c in CONTAINERS:
        c.setdefault("Names", ["/" + c["Id"][:12]])
        c.setdefault("Image", "")
        c.setdefault("State", "exited")
        c["_since"] = time.time()
    if a.socket:
        if os.path.exists(a.socket):
            os.unlink(a.socket)
        server = UnixServer(a.socket, Handler)
    else:
        server = TcpServer(("127.0.0.1", a.port or 2375), Handler)
    print("ready", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
