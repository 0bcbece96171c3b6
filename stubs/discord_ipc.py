#!/usr/bin/env python3
"""Stand-in for the Discord client's local rich-presence IPC, so the player's presence can be seen
without Discord.

Listens on the socket a rich-presence client looks for ($XDG_RUNTIME_DIR, $TMPDIR, $TMP, $TEMP
or /tmp, then discord-ipc-0), answers the handshake with READY, answers each command, and prints
each presence it is sent, with its large image. Frames are a little-endian opcode and length,
then JSON: 0 handshake, 1 frame, 2 close, 3 ping, 4 pong. Standard library only.

    python3 stubs/discord_ipc.py [--path SOCKET]
"""
import argparse, json, os, socket, struct, threading


def default_path():
    folder = next((os.environ[v] for v in ("XDG_RUNTIME_DIR", "TMPDIR", "TMP", "TEMP") if os.environ.get(v)), "/tmp")
    return os.path.join(folder, "discord-ipc-0")


def read_exact(conn, size):
    data = b""
    while len(data) < size:
        chunk = conn.recv(size - len(data))
        if not chunk:
            raise ConnectionError("closed")
        data += chunk
    return data


def send(conn, opcode, body):
    data = json.dumps(body).encode()
    conn.sendall(struct.pack("<ii", opcode, len(data)) + data)


def serve(conn):
    with conn:
        try:
            while True:
                opcode, length = struct.unpack("<ii", read_exact(conn, 8))
                body = json.loads(read_exact(conn, length) or b"{}")
                if opcode == 0:
                    print(f"handshake from application {body.get('client_id')}", flush=True)
                    send(conn, 1, {"cmd": "DISPATCH", "evt": "READY", "nonce": None, "data": {
                        "v": 1, "config": {"cdn_host": "localhost", "api_endpoint": "//localhost/api", "environment": "production"},
                        "user": {"id": "1", "username": "listener", "discriminator": "0", "avatar": None}}})
                elif opcode == 1:
                    activity = body.get("args", {}).get("activity")
                    if body.get("cmd") == "SET_ACTIVITY":
                        print("presence cleared" if not activity else
                              f"presence: {activity.get('details', '')} | {activity.get('state', '')} | {activity.get('timestamps', {})}"
                              f" | large image {activity.get('assets', {}).get('large_image', '')}", flush=True)
                    send(conn, 1, {"cmd": body.get("cmd"), "evt": None, "nonce": body.get("nonce"), "data": activity})
                elif opcode == 3:
                    send(conn, 4, body)
                elif opcode == 2:
                    return
        except (ConnectionError, OSError, ValueError):
            return


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--path", default=default_path())
    args = parser.parse_args()
    if os.path.exists(args.path):
        os.unlink(args.path)
    server = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    server.bind(args.path)
    server.listen()
    print(f"Discord IPC stand-in on {args.path}", flush=True)
    while True:
        threading.Thread(target=serve, args=(server.accept()[0],), daemon=True).start()
