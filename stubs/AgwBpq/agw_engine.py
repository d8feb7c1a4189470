#!/usr/bin/env python3
# Stand-in for an AGW packet engine (AGWPE / BPQ32 AGW interface, TCP port 8000) on the radio side
# of the server's AGW/BPQ listener. The server connects out to it and registers its call ('X'
# frame); this answers the registration, then plays one radio user connecting to that call ('C'
# frame), sends the lines of a script file as data ('D' frames, one every --delay seconds) and
# prints what the server sends back. After the script it disconnects the user ('d' frame).
# Binds to 127.0.0.1 only.
#   python3 agw_engine.py --port 8000 [--user G4ABC] [--script script.txt] [--once]
import argparse, os, signal, socket, struct, sys, threading, time

HERE = os.path.dirname(os.path.abspath(__file__))
HEADER = struct.Struct("<B3xcxBx10s10sI4x")  # port, kind, pid, call from, call to, data length


def frame(kind, frm, to, data=b"", port=0, pid=0):
    return HEADER.pack(port, kind.encode(), pid, frm.encode()[:9], to.encode()[:9], len(data)) + data


def read_exactly(sock, count):
    buf = b""
    while len(buf) < count:
        chunk = sock.recv(count - len(buf))
        if not chunk:
            raise ConnectionError("server closed the engine link")
        buf += chunk
    return buf


def call_of(field):
    return field.split(b"\0", 1)[0].decode("ascii", "replace").strip()


def reader(sock, state):
    """Handles frames from the server: registration, data and disconnects for the user."""
    try:
        while True:
            port, kind, pid, frm, to, length = HEADER.unpack(read_exactly(sock, HEADER.size))
            data = read_exactly(sock, length)
            kind, frm, to = kind.decode(), call_of(frm), call_of(to)
            if kind == "X":
                ok = 1 if frm and frm not in state["registered"] else 0
                if ok:
                    state["registered"].add(frm)
                print("[engine] register %s: %s" % (frm, "ok" if ok else "refused"), flush=True)
                sock.sendall(frame("X", frm, "", bytes([ok]), port))
                state["ready"].set()
            elif kind == "x":
                state["registered"].discard(frm)
            elif kind == "D" and to == state["user"]:
                # Text may come in several frames; whole lines are printed as they complete.
                lines = (state["pending"] + data.decode("latin-1").replace("\n", "\r")).split("\r")
                state["pending"] = lines.pop()
                for line in lines:
                    print("%s> %s" % (frm, line), flush=True)
            elif kind == "d" and to == state["user"]:
                print("[engine] %s disconnected %s" % (frm, to), flush=True)
                sock.sendall(frame("d", to, frm, ("*** DISCONNECTED From Station %s\r" % frm).encode(), port))
                state["gone"].set()
            else:
                print("[engine] frame %r from %s to %s, %d bytes" % (kind, frm, to, length), flush=True)
    except (ConnectionError, OSError):
        pass
    state["closed"].set()
    state["gone"].set()


def serve(sock, args, stopping):
    state = {"registered": set(), "user": args.user, "pending": "", "ready": threading.Event(),
             "gone": threading.Event(), "closed": threading.Event()}
    threading.Thread(target=reader, args=(sock, state), daemon=True).start()
    if not state["ready"].wait(30) or not state["registered"]:
        print("[engine] no registration from the server", flush=True)
        return
    node = sorted(state["registered"])[0]
    if stopping.wait(1):
        return
    print("[engine] %s connects to %s" % (args.user, node), flush=True)
    sock.sendall(frame("C", args.user, node, ("*** CONNECTED With Station %s\r" % args.user).encode()))
    with open(args.script, encoding="ascii") as f:
        lines = [l.rstrip("\r\n") for l in f if not l.startswith("#")]
    for line in lines:
        if stopping.wait(args.delay) or state["gone"].is_set():
            break
        print("%s< %s" % (args.user, line), flush=True)
        sock.sendall(frame("D", args.user, node, (line + "\r").encode("latin-1"), pid=0xF0))
    if not state["gone"].wait(args.delay + 5) and not stopping.is_set():
        print("[engine] %s disconnects" % args.user, flush=True)
        sock.sendall(frame("d", args.user, node, ("*** DISCONNECTED From Station %s\r" % node).encode()))
    if not args.once:
        while not stopping.wait(1) and not state["closed"].is_set():
            pass


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--port", type=int, default=8000)
    p.add_argument("--user", default="G4ABC", help="call of the simulated radio user")
    p.add_argument("--script", default=os.path.join(HERE, "script.txt"))
    p.add_argument("--delay", type=float, default=3.0, help="seconds between script lines")
    p.add_argument("--once", action="store_true", help="exit after the user's session")
    args = p.parse_args()
    args.user, args.delay = args.user.upper(), max(args.delay, 1.0)
    stopping = threading.Event()
    listener = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    listener.bind(("127.0.0.1", args.port))
    listener.listen(1)
    listener.settimeout(1)
    signal.signal(signal.SIGTERM, lambda *_: stopping.set())
    signal.signal(signal.SIGINT, lambda *_: stopping.set())
    print("AGW engine stand-in on 127.0.0.1:%d" % args.port, flush=True)
    while not stopping.is_set():
        try:
            sock, addr = listener.accept()
        except socket.timeout:
            continue
        print("[engine] server link from %s:%d" % addr, flush=True)
        try:
            serve(sock, args, stopping)
        except OSError as e:
            print("[engine] link error: %s" % e, flush=True)
        sock.close()
        if args.once:
            break
    listener.close()


if __name__ == "__main__":
    main()
