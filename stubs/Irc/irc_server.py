#!/usr/bin/env python3
# Stand-in for an IRC server carrying a DX-spot channel (such as #CQDX) for the engine's IRC feed
# client (MircIo). Speaks enough IRC for it: PASS/NICK/USER registration (001 welcome, 433 nick in
# use), JOIN, PING/PONG, QUIT, channel PRIVMSG. A bot posts the spots of lines.txt
# to --channel in a loop, one per --interval seconds, each formatted as the fixed 66-column spot
# text the engine reads (after a 5-character prefix) with the current UTC time. 127.0.0.1 only.
#   python3 irc_server.py --port 6667 [--channel "#CQDX"] [--password pw]
import argparse, os, signal, socketserver, sys, threading, time

HERE = os.path.dirname(os.path.abspath(__file__))
SERVER = "irc.local"


def spot_text(prefix, f):
    """prefix + spotter/freq (20) + call (12) + comment (30) + HHMM (4): 5 + 66 characters."""
    return (prefix[:5].ljust(5) + (f[0] + " " + f[1])[:20].ljust(20) + f[2][:12].ljust(12)
            + " ".join(f[3:])[:30].ljust(30) + time.strftime("%H%M", time.gmtime()))


class Client(socketserver.StreamRequestHandler):
    def send(self, line):
        try:
            with self.lock:
                self.wfile.write((line + "\r\n").encode("utf-8", "replace"))
                self.wfile.flush()
        except OSError:
            pass

    def reply(self, code, text):
        self.send(":%s %s %s %s" % (SERVER, code, self.nick or "*", text))

    def handle(self):
        srv, cfg = self.server, self.server.cfg
        self.lock, self.nick, self.user, self.channels, self.registered = threading.Lock(), None, None, set(), False
        authed = cfg.password is None
        try:
            for raw in self.rfile:
                line = raw.decode("utf-8", "replace").rstrip("\r\n")
                if line.startswith(":"):  # a client may send its own prefix; it is ignored
                    line = line.partition(" ")[2]
                cmd, _, rest = line.partition(" ")
                cmd = cmd.upper()
                if cmd == "PASS":
                    authed = rest.lstrip(":") == cfg.password
                elif cmd == "NICK":
                    nick = rest.lstrip(":").strip()
                    with srv.gate:
                        if not nick or srv.nicks.get(nick.lower(), self) is not self:
                            self.reply("433", "%s :Nickname is already in use" % (nick or "*"))
                            continue
                        srv.nicks.pop((self.nick or "").lower(), None)
                        srv.nicks[nick.lower()] = self
                    self.nick = nick
                    if self.user and not self.register(authed):
                        return
                elif cmd == "USER":
                    self.user = rest.split(" ")[0]
                    if self.nick and not self.register(authed):
                        return
                elif cmd == "PING":
                    self.send(":%s PONG %s %s" % (SERVER, SERVER, rest))
                elif cmd == "PONG" or not self.registered:
                    continue
                elif cmd == "JOIN":
                    for chan in rest.split(" ")[0].split(","):
                        if chan.startswith("#"):
                            self.channels.add(chan.lower())
                            srv.to_channel(chan, ":%s!%s@127.0.0.1 JOIN %s" % (self.nick, self.user, chan))
                            bot = ["CQDXbot"] if chan.lower() == cfg.channel.lower() else []
                            self.reply("353", "= %s :%s" % (chan, " ".join([c.nick for c in srv.members(chan)] + bot)))
                            self.reply("366", "%s :End of /NAMES list." % chan)
                elif cmd == "PRIVMSG" and rest.startswith("#"):
                    target, _, text = rest.partition(" ")
                    srv.to_channel(target, ":%s!%s@127.0.0.1 PRIVMSG %s %s" % (self.nick, self.user, target, text), skip=self)
                elif cmd == "QUIT":
                    return self.send("ERROR :Closing link")
                else:
                    self.reply("421", "%s :Unknown command" % cmd)
        except (OSError, ValueError):
            pass
        finally:
            with srv.gate:
                if self.nick and srv.nicks.get(self.nick.lower()) is self:
                    del srv.nicks[self.nick.lower()]

    def register(self, authed):
        if not authed:
            self.reply("464", ":Password incorrect")
            self.send("ERROR :Closing link")
        elif not self.registered:
            self.registered = True
            self.reply("001", ":Welcome to the local IRC network %s" % self.nick)
            self.reply("376", ":End of /MOTD command.")
        return authed


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True

    def members(self, chan):
        with self.gate:
            return [c for c in self.nicks.values() if chan.lower() in c.channels]

    def to_channel(self, chan, line, skip=None):
        [c.send(line) for c in self.members(chan) if c is not skip]

    def bot(self):
        cfg, i = self.cfg, 0
        while not self.stopping.wait(cfg.interval):
            text = spot_text(cfg.prefix, cfg.spots[i % len(cfg.spots)])
            self.to_channel(cfg.channel, ":CQDXbot!bot@127.0.0.1 PRIVMSG %s :%s" % (cfg.channel, text))
            i += 1
            if i % 60 == 0:  # keep-alive PING, which the client answers with PONG
                self.to_channel(cfg.channel, "PING :%s" % SERVER)


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--port", type=int, default=6667)
    p.add_argument("--channel", default="#CQDX")
    p.add_argument("--lines", default=os.path.join(HERE, "lines.txt"))
    p.add_argument("--prefix", default="CQDX ", help="5 characters before the 66-column spot text")
    p.add_argument("--password", default=None)
    p.add_argument("--interval", type=float, default=2.0)
    cfg = p.parse_args()
    cfg.interval = max(cfg.interval, 1.0)
    with open(cfg.lines, encoding="ascii") as f:
        cfg.spots = [l.split() for l in f if l.strip() and not l.startswith("#")]
    if not cfg.spots or min(len(s) for s in cfg.spots) < 3:
        sys.exit("lines.txt: need 'spotter freq call [comment]' on each line")
    srv = Server(("127.0.0.1", cfg.port), Client)
    srv.cfg, srv.gate, srv.nicks, srv.stopping = cfg, threading.Lock(), {}, threading.Event()

    def stop(*_):
        srv.stopping.set()
        threading.Thread(target=srv.shutdown, daemon=True).start()
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    threading.Thread(target=srv.bot, daemon=True).start()
    print("IRC stand-in on 127.0.0.1:%d, bot posts to %s" % (cfg.port, cfg.channel), flush=True)
    srv.serve_forever()


if __name__ == "__main__":
    main()
