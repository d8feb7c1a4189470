#!/usr/bin/env python3
# Stand-in for a Reverse Beacon Network telnet spot server (telnet.reversebeacon.net ports 7000/7001)
# and for a plain DX-cluster telnet spot feed. Asks for a callsign (optionally a password), then
# streams the "DX de" lines of a spots file in a loop, one per --interval seconds, with the
# trailing HHMMZ time set to the current UTC time. Binds to 127.0.0.1 only.
#   python3 rbn_telnet.py --port 7300                      (RBN style, spots.txt)
#   python3 rbn_telnet.py --port 7301 --prompt "login: "   (cluster style prompt)
import argparse
import os
import re
import signal
import socketserver
import sys
import threading
import time

HERE = os.path.dirname(os.path.abspath(__file__))
TIME_RE = re.compile(r"(?<!\S)\d{4}Z(\s+\S+)?\s*$")
CALL_RE = re.compile(r"^(?=[A-Z0-9/]*[0-9])(?=[A-Z0-9/]*[A-Z])[A-Z0-9/]{3,15}(-\d{1,2})?$")


def load_spots(path):
    with open(path, encoding="ascii") as f:
        lines = [l.rstrip("\r\n") for l in f if l.startswith("DX de ")]
    if not lines:
        sys.exit("no 'DX de' lines in " + path)
    return lines


def stamp(line):
    """Puts the current UTC HHMM into the line's time field, keeping any locator after it."""
    now = time.strftime("%H%M", time.gmtime())
    return TIME_RE.sub(lambda m: now + "Z" + (m.group(1) or ""), line, count=1)


class Handler(socketserver.StreamRequestHandler):
    def send(self, text):
        with self.lock:
            self.wfile.write(text.encode("ascii", "replace"))
            self.wfile.flush()

    def ask(self, prompt):
        self.send(prompt)
        line = self.rfile.readline(256)
        if not line:
            raise ConnectionError("closed")
        # Drop telnet negotiation bytes (IAC sequences) a client may send.
        raw = re.sub(rb"\xff[\xfb-\xfe].|\xff.", b"", line)
        return raw.decode("ascii", "replace").strip()

    def handle(self):
        self.lock = threading.Lock()
        cfg = self.server.cfg
        peer = "%s:%d" % self.client_address
        try:
            self.send(cfg.banner + "\r\n\r\n")
            call = self.ask(cfg.prompt).upper()
            if not CALL_RE.match(call):
                self.send("Sorry, '%s' is not a valid callsign.\r\n" % call)
                return
            if cfg.password is not None and self.ask("password: ") != cfg.password:
                self.send("Sorry, wrong password.\r\n")
                return
            print("%s logged in as %s" % (peer, call), flush=True)
            self.send("Hello %s, this is %s.\r\n%s de %s >\r\n" % (call, cfg.node, call, cfg.node))
            threading.Thread(target=self.read_commands, args=(call,), daemon=True).start()
            i = 0
            while not self.server.stopping.is_set():
                self.send(stamp(cfg.spots[i % len(cfg.spots)]) + "\r\n")
                i += 1
                if self.server.stopping.wait(cfg.interval):
                    break
        except (ConnectionError, OSError):
            pass
        print("%s disconnected" % peer, flush=True)

    def read_commands(self, call):
        # Commands after login are answered with the node prompt; "bye"/"quit" ends the link.
        try:
            for line in self.rfile:
                text = line.decode("ascii", "replace").strip()
                if text.lower() in ("bye", "quit", "b", "q"):
                    self.send("73 %s\r\n" % call)
                    self.request.shutdown(2)
                    return
                if text:
                    self.send("%s de %s >\r\n" % (call, self.server.cfg.node))
        except (ConnectionError, OSError, ValueError):
            pass


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    p = argparse.ArgumentParser(description=__doc__)
    p.add_argument("--port", type=int, default=7300)
    p.add_argument("--spots", default=os.path.join(HERE, "spots.txt"))
    p.add_argument("--prompt", default="Please enter your call: ")
    p.add_argument("--password", default=None, help="ask for this password after the call")
    p.add_argument("--banner", default="Welcome to the local reverse beacon stand-in.")
    p.add_argument("--node", default="RBN-LOCAL")
    p.add_argument("--interval", type=float, default=1.0)
    cfg = p.parse_args()
    cfg.interval = max(cfg.interval, 1.0)
    cfg.spots = load_spots(cfg.spots)
    server = Server(("127.0.0.1", cfg.port), Handler)
    server.cfg = cfg
    server.stopping = threading.Event()

    def stop(*_):
        server.stopping.set()
        threading.Thread(target=server.shutdown, daemon=True).start()
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    print("telnet spot stand-in on 127.0.0.1:%d, %d spots" % (cfg.port, len(cfg.spots)), flush=True)
    server.serve_forever()
    server.server_close()


if __name__ == "__main__":
    main()
