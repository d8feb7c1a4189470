#!/usr/bin/env python3
# Stand-in for the HamQTH-style XML callbook service (xml.php) that SH/HAMMELMELIO queries.
#   GET /xml.php?u=<account call>&p=<password>           -> <session><session_id>..</session_id></session>
#   GET /xml.php?id=<session id>&callsign=<call>&prg=..  -> <search>..fields..</search>
# Wrong account, unknown or expired session and unknown call answer <session><error>..</error>.
# Records come from calls.csv (header row = XML element names); accounts from --account CALL:PASSWORD.
# Binds to 127.0.0.1 only.   python3 hamqth_xml.py --port 8081 [--account N0CALL:secret]
import argparse, csv, os, re, signal, threading, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse
from xml.sax.saxutils import escape

HERE = os.path.dirname(os.path.abspath(__file__))
NS = "https://www.hamqth.com"
SESSION_SECONDS = 3600


def load_calls(path):
    with open(path, newline="", encoding="utf-8") as f:
        return {row["callsign"].strip().upper(): row for row in csv.DictReader(f)}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keep-alive and 100-continue, as .NET clients expect

    def answer(self, body, status=200):
        data = ('<?xml version="1.0"?>\n<HamQTH version="2.8" xmlns="%s">\n%s\n</HamQTH>\n' % (NS, body)).encode()
        self.send_response(status)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):  # the login password is not written to the log
        print(re.sub(r"([?&]p=)[^& ]*", r"\1***", fmt % args), flush=True)

    def error(self, text):
        self.answer("<session>\n<error>%s</error>\n</session>" % escape(text))

    def do_GET(self):
        url = urlparse(self.path)
        if url.path not in ("/xml.php", "/"):
            return self.send_error(404)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        srv = self.server
        if "u" in q:
            if srv.accounts.get(q["u"].upper()) != q.get("p"):
                return self.error("Wrong user name or password")
            sid = uuid.uuid4().hex
            with srv.gate:
                srv.sessions[sid] = time.time() + SESSION_SECONDS
            return self.answer("<session>\n<session_id>%s</session_id>\n</session>" % sid)
        with srv.gate:
            alive = srv.sessions.get(q.get("id", ""), 0) > time.time()
        if not alive:
            return self.error("Session does not exist or expired")
        call = q.get("callsign", "").strip().upper()
        row = srv.calls.get(call)
        if not call or row is None:
            return self.error("Callsign not found")
        with srv.gate:
            srv.lookups[call] = srv.lookups.get(call, 0) + 1
            count = srv.lookups[call]
        fields = "".join("<%s>%s</%s>\n" % (k, escape(v), k) for k, v in row.items() if k and v)
        self.answer("<search>\n%s<lookups>%d</lookups>\n</search>" % (fields, count))


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--port", type=int, default=8081)
    p.add_argument("--calls", default=os.path.join(HERE, "calls.csv"))
    p.add_argument("--account", action="append", default=None, help="CALL:PASSWORD (default N0CALL:secret)")
    args = p.parse_args()
    srv = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    srv.daemon_threads = True
    srv.calls, srv.sessions, srv.lookups, srv.gate = load_calls(args.calls), {}, {}, threading.Lock()
    srv.accounts = dict(a.split(":", 1) for a in (args.account or ["N0CALL:secret"]))
    srv.accounts = {k.upper(): v for k, v in srv.accounts.items()}

    def stop(*_):
        threading.Thread(target=srv.shutdown, daemon=True).start()
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    print("HamQTH-style XML stand-in on http://127.0.0.1:%d/xml.php, %d calls" % (args.port, len(srv.calls)), flush=True)
    srv.serve_forever()
    srv.server_close()


if __name__ == "__main__":
    main()
