#!/usr/bin/env python3
"""Stand-in for a llama-swap proxy server (replaces llama-swap and its model servers), for LlamaSwapMonitor.

Serves, on 127.0.0.1 and a free port, the endpoints the agent reads: GET /api/version,
GET /v1/models (each model with its status), GET /api/metrics/activity (start/limit/page
filtering and paging over the recorded requests, newest first, with the total) and
GET /api/events (an SSE stream whose "inflight" messages carry a snapshot of the requests
in flight). Everything comes from a JSON file:
  {"version": "...", "models": [{"id", "loaded": bool}],
   "activity": [{"id", "timestamp", "model", "tokens": {"input_tokens", "output_tokens", "tokens_per_second"}}],
   "inflight": [{"id", "model", "req_path", "elapsed_ms", "resp_bytes"}]}
Usage: llamaswap.py DATA.json [PORT]   (prints "listening PORT" once ready)
"""
import json, sys, time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

data = json.load(open(sys.argv[1]))


def when(text):
    t = datetime.fromisoformat(text.replace("Z", "+00:00"))
    return t if t.tzinfo else t.replace(tzinfo=timezone.utc)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *a):
        pass

    def send_json(self, body):
        raw = json.dumps(body).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def do_GET(self):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == "/api/version":
            return self.send_json({"version": data["version"], "commit": "stub", "build_date": "stub"})
        if url.path == "/v1/models":
            return self.send_json({"object": "list", "data": [
                {"id": m["id"], "object": "model", "owned_by": "llama-swap",
                 "status": {"value": "loaded" if m.get("loaded") else "unloaded"}} for m in data["models"]]})
        if url.path == "/api/metrics/activity":
            rows = sorted(data["activity"], key=lambda r: when(r["timestamp"]), reverse=True)
            if "start" in q:
                start = when(q["start"])
                rows = [r for r in rows if when(r["timestamp"]) >= start]
            limit, page = int(q.get("limit", 100)), int(q.get("page", 1))
            return self.send_json({"data": rows[(page - 1) * limit: page * limit], "total": len(rows),
                                   "page": page, "limit": limit})
        if url.path == "/api/events":
            self.send_response(200)
            self.send_header("Content-Type", "text/event-stream")
            self.send_header("Cache-Control", "no-cache")
            self.end_headers()
            self.close_connection = True
            snapshot = json.dumps({"operation": "snapshot", "requests": data["inflight"]})
            try:
                self.wfile.write(b"data: " + json.dumps({"type": "inflight", "data": snapshot}).encode() + b"\n\n")
                self.wfile.flush()
                while True:  # keeps the stream open, as llama-swap does between events
                    time.sleep(15)
                    self.wfile.write(b": ping\n\n")
                    self.wfile.flush()
            except (BrokenPipeError, ConnectionResetError):
                return
        self.send_response(404)
        self.send_header("Content-Length", "0")
        self.end_headers()


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
server.daemon_threads = True
print("listening", server.server_address[1], flush=True)
server.serve_forever()
