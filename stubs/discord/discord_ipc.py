#!/usr/bin/env python3
"""Stand-in for the Discord desktop client's local RPC socket (replaces Discord itself), so DiscordMonitor can run.

Listens on a Unix socket named discord-ipc-N (give its full path, e.g. $XDG_RUNTIME_DIR/discord-ipc-0)
and speaks Discord's IPC framing (little-endian int32 opcode and length, then JSON): the handshake
(READY, or an ERROR for another client id), and the commands the agent sends: AUTHORIZE,
AUTHENTICATE, GET_GUILDS, GET_GUILD, GET_CHANNELS, GET_CHANNEL, GET_VOICE_SETTINGS,
SET_VOICE_SETTINGS, GET_SELECTED_VOICE_CHANNEL, SELECT_VOICE_CHANNEL, SELECT_TEXT_CHANNEL,
SUBSCRIBE, UNSUBSCRIBE and TOGGLE_SCREENSHARE (which flips the share). A subscriber to
SCREENSHARE_STATE_UPDATE gets the current share state on subscribing and after each toggle. Pings (op 3) get pongs. The account comes from a JSON file:
  {"client_id", "access_token", "code", "scopes": [...], "user": {"id", "username", "global_name"},
   "voice": {"mute", "deaf", "mode": {"type": "VOICE_ACTIVITY"}}, "selected": channel id | null,
   "guilds": [{"id", "name", "channels": [{"id", "name", "type", "voice_states": [...], "messages": [...]}]}]}
Usage: discord_ipc.py DATA.json SOCKET_PATH   (prints "listening SOCKET_PATH" once ready)
"""
import json, os, socket, struct, sys, threading

data = json.load(open(sys.argv[1]))
path = sys.argv[2]
lock = threading.Lock()
sharing = {"active": False}


def channels():
    for g in data["guilds"]:
        for c in g["channels"]:
            yield g, c


def channel(cid):
    for g, c in channels():
        if c["id"] == cid:
            return {"id": c["id"], "name": c["name"], "type": c["type"], "guild_id": g["id"],
                    "voice_states": c.get("voice_states", []), "messages": c.get("messages", [])}
    return None


def send(conn, op, body):
    raw = json.dumps(body).encode()
    with lock:
        conn.sendall(struct.pack("<ii", op, len(raw)) + raw)


def recv(f):
    head = f.read(8)
    if len(head) < 8:
        return None, None
    op, n = struct.unpack("<ii", head)
    return op, json.loads(f.read(n) or b"null")


def answer(cmd, args, state):
    """The data of the reply to one command; raises ValueError for Discord's ERROR reply."""
    if cmd == "AUTHORIZE":
        return {"code": data["code"]}
    if cmd == "AUTHENTICATE":
        if args.get("access_token") != data["access_token"]:
            raise ValueError("Invalid access token")
        state["authed"] = True
        return {"user": data["user"], "scopes": data["scopes"], "expires": "2099-01-01T00:00:00.000Z",
                "application": {"id": data["client_id"], "name": "ZenreNo"}}
    if not state.get("authed"):
        raise ValueError("Not authenticated or invalid scope")
    if cmd == "GET_GUILDS":
        return {"guilds": [{"id": g["id"], "name": g["name"]} for g in data["guilds"]]}
    if cmd == "GET_GUILD":
        g = next((g for g in data["guilds"] if g["id"] == args.get("guild_id")), None)
        if g is None:
            raise ValueError("Invalid guild id")
        return {"id": g["id"], "name": g["name"], "icon_url": None, "members": []}
    if cmd == "GET_CHANNELS":
        return {"channels": [{"id": c["id"], "name": c["name"], "type": c["type"]}
                             for g, c in channels() if g["id"] == args.get("guild_id")]}
    if cmd == "GET_CHANNEL":
        c = channel(args.get("channel_id"))
        if c is None:
            raise ValueError("Invalid channel id")
        return c
    if cmd == "GET_VOICE_SETTINGS":
        return data["voice"]
    if cmd == "SET_VOICE_SETTINGS":
        for k in ("mute", "deaf"):
            if k in args:
                data["voice"][k] = bool(args[k])
        return data["voice"]
    if cmd == "GET_SELECTED_VOICE_CHANNEL":
        return channel(data.get("selected")) if data.get("selected") else None
    if cmd == "SELECT_VOICE_CHANNEL":
        cid = args.get("channel_id")
        if cid is not None and channel(cid) is None:
            raise ValueError("Invalid channel id")
        data["selected"] = cid
        return channel(cid) if cid else None
    if cmd == "SELECT_TEXT_CHANNEL":
        return channel(args.get("channel_id"))
    if cmd == "TOGGLE_SCREENSHARE":
        if not data.get("selected"):
            raise ValueError("Not in a voice channel")
        sharing["active"] = not sharing["active"]
        sharing["pid"] = args.get("pid")
        return {}
    raise ValueError("Unknown command " + cmd)


def share_state(conn):
    send(conn, 1, {"cmd": "DISPATCH", "evt": "SCREENSHARE_STATE_UPDATE",
                   "data": {"active": sharing["active"], "pid": sharing.get("pid")}})


def serve(conn):
    f = conn.makefile("rb")
    state = {"subs": set()}
    try:
        op, hello = recv(f)
        if op != 0 or hello.get("client_id") != data["client_id"]:
            send(conn, 1, {"cmd": "DISPATCH", "evt": "ERROR", "data": {"code": 4000, "message": "Invalid Client ID"}})
            return
        send(conn, 1, {"cmd": "DISPATCH", "evt": "READY", "data": {"v": 1, "user": data["user"]}})
        while True:
            op, msg = recv(f)
            if op is None or op == 2:
                return
            if op == 3:
                send(conn, 4, msg)
                continue
            cmd, nonce, args = msg.get("cmd"), msg.get("nonce"), msg.get("args") or {}
            if cmd in ("SUBSCRIBE", "UNSUBSCRIBE"):
                (state["subs"].add if cmd == "SUBSCRIBE" else state["subs"].discard)(msg.get("evt"))
                send(conn, 1, {"cmd": cmd, "nonce": nonce, "evt": None, "data": {"evt": msg.get("evt")}})
                if cmd == "SUBSCRIBE" and msg.get("evt") == "SCREENSHARE_STATE_UPDATE":
                    share_state(conn)
                continue
            try:
                reply = answer(cmd, args, state)
                send(conn, 1, {"cmd": cmd, "nonce": nonce, "evt": None, "data": reply})
                if cmd == "TOGGLE_SCREENSHARE" and "SCREENSHARE_STATE_UPDATE" in state["subs"]:
                    share_state(conn)
            except ValueError as e:
                send(conn, 1, {"cmd": cmd, "nonce": nonce, "evt": "ERROR", "data": {"code": 4000, "message": str(e)}})
    except (OSError, ValueError):
        pass
    finally:
        conn.close()


if os.path.exists(path):
    os.unlink(path)
server = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
server.bind(path)
server.listen(4)
print("listening", path, flush=True)
while True:
    c, _ = server.accept()
    threading.Thread(target=serve, args=(c,), daemon=True).start()
