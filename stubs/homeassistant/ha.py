#!/usr/bin/env python3
"""Stand-in for a Home Assistant server (replaces a real HA install), for the agent's HomeAssistant class.

Serves, on 127.0.0.1 and a free port, the parts of HA's REST API the agent calls (GET /api/,
GET /api/states, POST /api/services/<domain>/<service>) and of its WebSocket API (/api/websocket:
auth, lovelace/dashboards/list, lovelace/config). State lives in memory, loaded from a JSON file:
  {"token": "...", "states": [{"entity_id", "state", "attributes", "last_changed"}],
   "dashboards": [{"url_path", "title", "config": {"views": [...]} | null}],
   "default_config": {"views": [...]} | null}
Service calls change the states the way HA's own services do for these domains.
Usage: ha.py DATA.json [PORT]   (prints "listening PORT" once ready)
"""
import base64, hashlib, json, struct, sys, threading
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

data = json.load(open(sys.argv[1]))
lock = threading.Lock()
WS_GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"


def now():
    return datetime.now(timezone.utc).isoformat()


def find(entity_id):
    return next((s for s in data["states"] if s["entity_id"] == entity_id), None)


def set_state(s, value):
    if s["state"] != value:
        s["state"] = value
        s["last_changed"] = now()
    s["last_updated"] = now()


def call_service(domain, service, entity_id):
    """Applies one service call; gives the states it changed (HA answers with those)."""
    s = find(entity_id)
    if s is None:
        return []
    d = entity_id.split(".")[0]
    on_off = {"on": "off", "off": "on"}
    if (domain, service) == ("homeassistant", "toggle"):
        set_state(s, on_off.get(s["state"], s["state"]))
    elif (domain, service) == ("homeassistant", "turn_on"):
        set_state(s, "on")
    elif (domain, service) == ("homeassistant", "turn_off"):
        set_state(s, "off")
    elif (domain, service) == ("cover", "toggle"):
        set_state(s, "closed" if s["state"] == "open" else "open")
    elif (domain, service) == ("media_player", "media_play_pause"):
        set_state(s, "paused" if s["state"] == "playing" else "playing")
    elif domain == "lock" and service in ("lock", "unlock"):
        set_state(s, service + "ed")
    elif (domain, service) == ("vacuum", "start"):
        set_state(s, "cleaning")
    elif (domain, service) == ("vacuum", "return_to_base"):
        set_state(s, "returning")
    elif service == "press" and d == domain:
        set_state(s, now())
    elif service == "turn_on" and d == domain:  # scene, script
        s["last_updated"] = now()
    else:
        raise KeyError(f"Service {domain}.{service} not found.")
    return [s]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *a):
        pass

    def send_json(self, code, body):
        raw = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def authorized(self):
        if self.headers.get("Authorization") == "Bearer " + data["token"]:
            return True
        self.send_json(401, {"message": "401: Unauthorized"})
        return False

    def do_GET(self):
        if self.path == "/api/websocket" and self.headers.get("Upgrade", "").lower() == "websocket":
            return self.websocket()
        if not self.authorized():
            return
        if self.path == "/api/":
            return self.send_json(200, {"message": "API running."})
        if self.path == "/api/states":
            with lock:
                return self.send_json(200, data["states"])
        self.send_json(404, {"message": "Not found"})

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = json.loads(self.rfile.read(length) or b"{}")
        if not self.authorized():
            return
        parts = self.path.strip("/").split("/")
        if len(parts) == 4 and parts[:2] == ["api", "services"]:
            try:
                with lock:
                    changed = call_service(parts[2], parts[3], body.get("entity_id", ""))
                return self.send_json(200, changed)
            except KeyError as e:
                return self.send_json(400, {"message": str(e)})
        self.send_json(404, {"message": "Not found"})

    # ---- WebSocket (RFC 6455, text frames only) ----
    def ws_send(self, obj):
        raw = json.dumps(obj).encode()
        n = len(raw)
        head = bytes([0x81]) + (bytes([n]) if n < 126 else bytes([126]) + struct.pack(">H", n) if n < 65536
                                else bytes([127]) + struct.pack(">Q", n))
        self.wfile.write(head + raw)
        self.wfile.flush()

    def ws_recv(self):
        message = b""
        while True:
            b1, b2 = self.rfile.read(2)
            opcode, n = b1 & 0x0F, b2 & 0x7F
            if n == 126:
                n = struct.unpack(">H", self.rfile.read(2))[0]
            elif n == 127:
                n = struct.unpack(">Q", self.rfile.read(8))[0]
            mask = self.rfile.read(4) if b2 & 0x80 else b"\0\0\0\0"
            payload = bytes(c ^ mask[i % 4] for i, c in enumerate(self.rfile.read(n)))
            if opcode == 8:
                self.wfile.write(bytes([0x88, 0]))
                return None
            if opcode in (0, 1):
                message += payload
                if b1 & 0x80:
                    return json.loads(message)

    def websocket(self):
        accept = base64.b64encode(hashlib.sha1((self.headers["Sec-WebSocket-Key"] + WS_GUID).encode()).digest()).decode()
        self.send_response(101)
        self.send_header("Upgrade", "websocket")
        self.send_header("Connection", "Upgrade")
        self.send_header("Sec-WebSocket-Accept", accept)
        self.end_headers()
        self.close_connection = True
        self.ws_send({"type": "auth_required", "ha_version": "stub"})
        auth = self.ws_recv()
        if not auth or auth.get("type") != "auth" or auth.get("access_token") != data["token"]:
            self.ws_send({"type": "auth_invalid", "message": "Invalid access token or password"})
            return
        self.ws_send({"type": "auth_ok", "ha_version": "stub"})
        while (msg := self.ws_recv()) is not None:
            kind, mid = msg.get("type"), msg.get("id")
            if kind == "lovelace/dashboards/list":
                result = [{"id": d["url_path"], "url_path": d["url_path"], "title": d.get("title"), "mode": "storage"}
                          for d in data.get("dashboards", [])]
                self.ws_send({"id": mid, "type": "result", "success": True, "result": result})
            elif kind == "lovelace/config":
                url = msg.get("url_path")
                config = data.get("default_config") if url is None else next(
                    (d.get("config") for d in data.get("dashboards", []) if d["url_path"] == url), None)
                if config is None:
                    self.ws_send({"id": mid, "type": "result", "success": False,
                                  "error": {"code": "config_not_found", "message": "No config found."}})
                else:
                    self.ws_send({"id": mid, "type": "result", "success": True, "result": config})
            else:
                self.ws_send({"id": mid, "type": "result", "success": False,
                              "error": {"code": "unknown_command", "message": "Unknown command."}})


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
print("listening", server.server_address[1], flush=True)
server.serve_forever()
