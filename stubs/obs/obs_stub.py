#!/usr/bin/env python3
"""Stand-in for OBS Studio's WebSocket server (obs-websocket 5.x), for tests on loopback.

Speaks the v5 JSON protocol over a plain WebSocket: Hello with a SHA-256 challenge when a password
is set, Identify/Identified (closes with 4009 on a wrong password), and the requests ObsMonitor
sends: GetVersion, Get{Stream,Record,VirtualCam}Status, GetSceneList, SetCurrentProgramScene,
Start/Stop/Toggle of Stream, Record and VirtualCam, ToggleRecordPause, GetSpecialInputs,
GetInputMute and ToggleInputMute. It keeps the outputs' state for the scenes it is given.

    python3 obs_stub.py --port 4455 [--password secret] [--scenes "Scene A,Scene B"]

Prints "listening PORT" once ready (port 0 picks a free one).
"""
import argparse, base64, hashlib, json, os, socket, struct, threading, time

GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"


class Obs:
    def __init__(self, scenes):
        self.lock = threading.Lock()
        self.scenes = scenes
        self.current = scenes[0] if scenes else ""
        self.stream_at = None
        self.record_at = None
        self.record_paused = False
        self.vcam = False
        self.mic = "Mic/Aux"
        self.mic_muted = False

    @staticmethod
    def since(at):
        return int((time.time() - at) * 1000) if at else 0

    def handle(self, kind, data):
        """Returns (ok, code, comment, responseData)."""
        with self.lock:
            if kind == "GetVersion":
                return True, 100, None, {"obsVersion": "30.0.0-stub", "obsWebSocketVersion": "5.3.0", "rpcVersion": 1}
            if kind == "GetStreamStatus":
                return True, 100, None, {"outputActive": self.stream_at is not None, "outputDuration": self.since(self.stream_at)}
            if kind == "GetRecordStatus":
                return True, 100, None, {"outputActive": self.record_at is not None, "outputPaused": self.record_paused,
                                         "outputDuration": self.since(self.record_at)}
            if kind == "GetVirtualCamStatus":
                return True, 100, None, {"outputActive": self.vcam}
            if kind == "GetSceneList":
                # OBS lists scenes bottom-up, with the index counting from the bottom.
                n = len(self.scenes)
                listed = [{"sceneName": s, "sceneIndex": n - 1 - i} for i, s in enumerate(self.scenes)][::-1]
                return True, 100, None, {"currentProgramSceneName": self.current, "scenes": listed}
            if kind == "SetCurrentProgramScene":
                name = (data or {}).get("sceneName")
                if name not in self.scenes:
                    return False, 600, "No source was found by the name of `%s`." % name, None
                self.current = name
                return True, 100, None, None
            if kind == "GetSpecialInputs":
                return True, 100, None, {"desktop1": None, "desktop2": None, "mic1": self.mic, "mic2": None}
            if kind in ("GetInputMute", "ToggleInputMute"):
                if (data or {}).get("inputName") != self.mic:
                    return False, 600, "No source was found.", None
                if kind == "ToggleInputMute":
                    self.mic_muted = not self.mic_muted
                return True, 100, None, {"inputMuted": self.mic_muted}
            for output, attr in (("Stream", "stream_at"), ("Record", "record_at")):
                active = getattr(self, attr) is not None
                if kind in ("Start" + output, "Stop" + output, "Toggle" + output):
                    want = not active if kind.startswith("Toggle") else kind.startswith("Start")
                    if want == active and not kind.startswith("Toggle"):
                        return False, 500 if active else 501, "Output already " + ("active" if active else "inactive"), None
                    setattr(self, attr, time.time() if want else None)
                    if output == "Record":
                        self.record_paused = False
                    return True, 100, None, {"outputActive": want} if kind.startswith("Toggle") else None
            if kind in ("StartVirtualCam", "StopVirtualCam", "ToggleVirtualCam"):
                want = not self.vcam if kind.startswith("Toggle") else kind.startswith("Start")
                if want == self.vcam and not kind.startswith("Toggle"):
                    return False, 500 if self.vcam else 501, "Output already in that state", None
                self.vcam = want
                return True, 100, None, {"outputActive": want} if kind.startswith("Toggle") else None
            if kind == "ToggleRecordPause":
                if self.record_at is None:
                    return False, 501, "Record output is not active", None
                self.record_paused = not self.record_paused
                return True, 100, None, None
            return False, 204, "Unknown request type", None


def read_exact(conn, n):
    buf = b""
    while len(buf) < n:
        part = conn.recv(n - len(buf))
        if not part:
            raise ConnectionError("closed")
        buf += part
    return buf


def read_frame(conn):
    """Reads one whole message (joining continuation frames; pings are answered and pongs skipped);
    returns (opcode, payload)."""
    message, first = b"", None
    while True:
        b1, b2 = read_exact(conn, 2)
        fin, opcode = b1 & 0x80, b1 & 0x0F
        length = b2 & 0x7F
        if length == 126:
            length = struct.unpack(">H", read_exact(conn, 2))[0]
        elif length == 127:
            length = struct.unpack(">Q", read_exact(conn, 8))[0]
        mask = read_exact(conn, 4) if b2 & 0x80 else b"\0\0\0\0"
        data = bytes(b ^ mask[i % 4] for i, b in enumerate(read_exact(conn, length)))
        if opcode >= 8:
            if opcode == 9:
                send_frame(conn, 10, data)
            if opcode != 8:
                continue
            return opcode, data
        first = opcode if first is None else first
        message += data
        if fin:
            return first, message


def send_frame(conn, opcode, data):
    head = bytes([0x80 | opcode])
    n = len(data)
    head += bytes([n]) if n < 126 else bytes([126]) + struct.pack(">H", n) if n < 65536 else bytes([127]) + struct.pack(">Q", n)
    conn.sendall(head + data)


def send_json(conn, op, d):
    send_frame(conn, 1, json.dumps({"op": op, "d": d}).encode())


def close(conn, code, reason):
    send_frame(conn, 8, struct.pack(">H", code) + reason.encode())


def serve(conn, obs, password):
    try:
        request = b""
        while b"\r\n\r\n" not in request:
            part = conn.recv(4096)
            if not part:
                return
            request += part
        headers = {}
        for line in request.decode("latin-1").split("\r\n")[1:]:
            if ":" in line:
                k, v = line.split(":", 1)
                headers[k.strip().lower()] = v.strip()
        accept = base64.b64encode(hashlib.sha1((headers.get("sec-websocket-key", "") + GUID).encode()).digest()).decode()
        reply = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: %s\r\n" % accept
        if "obswebsocket.json" in headers.get("sec-websocket-protocol", ""):
            reply += "Sec-WebSocket-Protocol: obswebsocket.json\r\n"
        conn.sendall((reply + "\r\n").encode())

        hello = {"obsWebSocketVersion": "5.3.0", "rpcVersion": 1}
        if password:
            salt = base64.b64encode(os.urandom(32)).decode()
            challenge = base64.b64encode(os.urandom(32)).decode()
            hello["authentication"] = {"challenge": challenge, "salt": salt}
            secret = base64.b64encode(hashlib.sha256((password + salt).encode()).digest()).decode()
            expected = base64.b64encode(hashlib.sha256((secret + challenge).encode()).digest()).decode()
        send_json(conn, 0, hello)
        identified = False
        while True:
            opcode, payload = read_frame(conn)
            if opcode == 8:
                close(conn, 1000, "")
                return
            message = json.loads(payload)
            op, d = message.get("op"), message.get("d") or {}
            if not identified:
                if op != 1:
                    close(conn, 4007, "Not identified")
                    return
                if password and d.get("authentication") != expected:
                    close(conn, 4009, "Authentication failed.")
                    return
                identified = True
                send_json(conn, 2, {"negotiatedRpcVersion": 1})
            elif op == 6:
                ok, code, comment, data = obs.handle(d.get("requestType"), d.get("requestData"))
                status = {"result": ok, "code": code}
                if comment:
                    status["comment"] = comment
                reply = {"requestType": d.get("requestType"), "requestId": d.get("requestId"), "requestStatus": status}
                if data is not None:
                    reply["responseData"] = data
                send_json(conn, 7, reply)
    except (ConnectionError, OSError, ValueError):
        pass
    finally:
        conn.close()


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--port", type=int, default=4455)
    p.add_argument("--password", default="")
    p.add_argument("--scenes", default="Scene")
    a = p.parse_args()
    obs = Obs([s for s in a.scenes.split(",") if s])
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", a.port))
    server.listen(16)
    print("listening %d" % server.getsockname()[1], flush=True)
    while True:
        conn, _ = server.accept()
        threading.Thread(target=serve, args=(conn, obs, a.password), daemon=True).start()


if __name__ == "__main__":
    main()
