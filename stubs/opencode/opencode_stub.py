#!/usr/bin/env python3
"""Stand-in for a running OpenCode server (the instance its plugin announces in service.json).

Answers what the agent asks of it (OpenCodeSessions, OpenCodeApprovals), with Basic auth
"opencode:<password>":
  GET  /api/session                    -> {"data": [session, ...]}   sessions given to it
  GET  /api/permission                 -> {"data": [request, ...]}   requests still pending
  POST /api/permission/{id}/reply      {"reply": "once"|"always"|"reject"}; the request leaves
                                       the pending list and the answer is kept
Feeding it (what OpenCode itself would produce):
  POST /api/session                    a session object; replaces one with the same id
  POST /api/permission                 a request object {id, sessionID, action, resources, ...}
  DELETE /api/permission/{id}          answered in OpenCode itself: the request goes away
  GET  /api/reply                      -> {"data": [{"id": ..., "reply": ...}, ...]}

Usage: opencode_stub.py --state-dir DIR [--password PW] [--port N]
Binds 127.0.0.1 (port 0 picks a free one), writes DIR/opencode/service.json with its url and
password, and prints the url on stdout.
"""
import argparse, base64, json, os, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

lock = threading.Lock()
sessions, pending, replies = {}, {}, []


class Handler(BaseHTTPRequestHandler):
    password = ""

    def log_message(self, *args):
        pass

    def _send(self, code, body=None):
        data = b"" if body is None else json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def _authorized(self):
        expected = "Basic " + base64.b64encode(("opencode:" + self.password).encode()).decode()
        if self.headers.get("Authorization") != expected:
            self._send(401, {"error": "unauthorized"})
            return False
        return True

    def _body(self):
        n = int(self.headers.get("Content-Length") or 0)
        return json.loads(self.rfile.read(n) or b"null")

    def do_GET(self):
        if not self._authorized():
            return
        with lock:
            if self.path == "/api/session":
                return self._send(200, {"data": list(sessions.values())})
            if self.path == "/api/permission":
                return self._send(200, {"data": list(pending.values())})
            if self.path == "/api/reply":
                return self._send(200, {"data": list(replies)})
        self._send(404, {"error": "not found"})

    def do_POST(self):
        if not self._authorized():
            return
        parts = self.path.strip("/").split("/")
        try:
            body = self._body()
        except ValueError:
            return self._send(400, {"error": "bad json"})
        with lock:
            if parts == ["api", "session"] and isinstance(body, dict) and body.get("id"):
                sessions[body["id"]] = body
                return self._send(200, body)
            if parts == ["api", "permission"] and isinstance(body, dict) and body.get("id"):
                pending[body["id"]] = body
                return self._send(200, body)
            if len(parts) == 4 and parts[:2] == ["api", "permission"] and parts[3] == "reply":
                reply = body.get("reply") if isinstance(body, dict) else None
                if parts[2] not in pending:
                    return self._send(404, {"error": "no such request"})
                if reply not in ("once", "always", "reject"):
                    return self._send(400, {"error": "reply must be once, always or reject"})
                del pending[parts[2]]
                replies.append({"id": parts[2], "reply": reply})
                return self._send(200, {"ok": True})
        self._send(404, {"error": "not found"})

    def do_DELETE(self):
        if not self._authorized():
            return
        parts = self.path.strip("/").split("/")
        with lock:
            if len(parts) == 3 and parts[:2] == ["api", "permission"] and pending.pop(parts[2], None):
                return self._send(200, {"ok": True})
        self._send(404, {"error": "not found"})


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--state-dir", required=True)
    ap.add_argument("--password", default="stub-password")
    ap.add_argument("--port", type=int, default=0)
    a = ap.parse_args()
    Handler.password = a.password
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    url = "http://127.0.0.1:%d" % server.server_address[1]
    folder = os.path.join(a.state_dir, "opencode")
    os.makedirs(folder, exist_ok=True)
    with open(os.path.join(folder, "service.json"), "w") as f:
        json.dump({"url": url, "password": a.password}, f)
    print(url, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.exit(main())
