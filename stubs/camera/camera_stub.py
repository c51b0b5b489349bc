#!/usr/bin/env python3
"""Stand-in for a network camera: serves the JPEG files it is given as camera frames, in turn.

    python3 camera_stub.py --port 8081 [--fps 5] frame1.jpg frame2.jpg ...

GET /snapshot.jpg answers the next frame as one JPEG; GET /mjpeg is an MJPEG stream
(multipart/x-mixed-replace) sending a frame every 1/fps seconds until the client hangs up. Put
http://127.0.0.1:PORT/snapshot.jpg or .../mjpeg as a camera's URL in the settings.
"""
import argparse
import itertools
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def next_frame(self):
        with self.server.lock:
            return next(self.server.frames)

    def do_GET(self):
        if self.path.split("?")[0] == "/snapshot.jpg":
            frame = self.next_frame()
            self.send_response(200)
            self.send_header("Content-Type", "image/jpeg")
            self.send_header("Content-Length", str(len(frame)))
            self.end_headers()
            self.wfile.write(frame)
        elif self.path.split("?")[0] == "/mjpeg":
            self.send_response(200)
            self.send_header("Content-Type", "multipart/x-mixed-replace; boundary=frame")
            self.end_headers()
            try:
                while True:
                    frame = self.next_frame()
                    self.wfile.write(b"--frame\r\nContent-Type: image/jpeg\r\nContent-Length: %d\r\n\r\n" % len(frame))
                    self.wfile.write(frame + b"\r\n")
                    self.wfile.flush()
                    time.sleep(1 / self.server.fps)
            except (BrokenPipeError, ConnectionResetError):
                pass
        else:
            self.send_error(404)

    def log_message(self, *args):
        pass


def main():
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--port", type=int, default=8081)
    p.add_argument("--fps", type=float, default=5)
    p.add_argument("frames", nargs="+")
    a = p.parse_args()
    frames = []
    for name in a.frames:
        with open(name, "rb") as f:
            frames.append(f.read())
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    server.frames, server.lock, server.fps = itertools.cycle(frames), threading.Lock(), a.fps
    server.daemon_threads = True
    print(f"camera stand-in on http://127.0.0.1:{server.server_port}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
