#!/usr/bin/env python3
# Stand-in for the update publication host update-source.example (Help > Check for Updates and
# Download Update). A local HTTP CONNECT proxy: it tunnels only update-source.example:443, into its
# own TLS server (a self-signed certificate for update-source.example, made with openssl on first
# run in ./cert), and refuses every other host. Through the tunnel it serves
#   /updates/arc6/<stable|trial>-<arch>.xml  the manifest UpdateDelivery.Parse reads: version from the
#                                            command line, length and SHA-256 of the kit ZIP as it was
#                                            when the stand-in started
#   /updates/arc6/ARC6-<version>-<arch>.zip  the kit ZIP as it is now (a later change fails verification)
# Anything else answers 404. Binds to 127.0.0.1 only; trust the certificate in Mono with
# `cert-sync --user stubs/UpdateSource/cert/cert.pem` and start the server with https_proxy pointing here.
#   python3 update_source.py --port 8480 --kit kit.zip --version 6.6.142.0 [--arch x64]
import argparse, datetime, hashlib, os, signal, ssl, subprocess, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

HERE = os.path.dirname(os.path.abspath(__file__))
HOST = "update-source.example"


def certificate():
    cert, key = os.path.join(HERE, "cert", "cert.pem"), os.path.join(HERE, "cert", "key.pem")
    if not os.path.exists(cert):
        os.makedirs(os.path.dirname(cert), exist_ok=True)
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365", "-subj", "/CN=" + HOST,
                        "-addext", "subjectAltName=DNS:" + HOST, "-keyout", key, "-out", cert],
                       check=True, stderr=subprocess.DEVNULL)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    return context


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tunnel = False

    def answer(self, status, body=b"", kind="text/plain"):
        self.close_connection = status == 403  # a refused client gets nothing more on this connection
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_CONNECT(self):
        host, _, port = self.path.rpartition(":")
        if self.tunnel or host.lower() != HOST or port != "443":
            self.answer(403, b"only update-source.example:443 is tunnelled\n")
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        # From here on this connection is the TLS server of update-source.example.
        self.connection = self.server.tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.tunnel = True
        self.close_connection = False

    def do_GET(self):
        cfg = self.server.cfg
        if not self.tunnel:
            self.answer(403, b"only update-source.example:443 is tunnelled\n")
        elif self.path in ("/updates/arc6/%s-%s.xml" % (channel, cfg.arch) for channel in ("stable", "trial")):
            self.answer(200, self.server.manifest(self.path.rsplit("/", 1)[1].split("-")[0]).encode(), "text/xml; charset=utf-8")
        elif self.path == self.server.artifact:
            with open(cfg.kit, "rb") as f:
                self.answer(200, f.read(), "application/zip")
        else:
            self.answer(404, b"not found\n")

    def log_message(self, fmt, *args):
        print(("[tls] " if self.tunnel else "") + fmt % args, flush=True)


class Server(ThreadingHTTPServer):
    daemon_threads = True

    def manifest(self, channel):
        cfg = self.cfg
        fields = [("Version", cfg.version), ("Architecture", cfg.arch), ("Channel", channel),
                  ("PublishedUtc", self.published.strftime("%Y-%m-%dT%H:%M:%SZ")),
                  ("ExpiresUtc", (self.published + datetime.timedelta(days=7)).strftime("%Y-%m-%dT%H:%M:%SZ")),
                  ("Artifact", "https://" + HOST + self.artifact), ("Bytes", str(self.length)), ("Sha256", self.sha256),
                  ("ReleaseNotes", cfg.notes or "ARC6 %s (%s), kit %s" % (cfg.version, cfg.arch, os.path.basename(cfg.kit))),
                  ("Urgency", cfg.urgency)]
        return '<?xml version="1.0" encoding="utf-8"?>\n<Arc6Update schema="1">\n%s</Arc6Update>\n' % "".join(
            "  <%s>%s</%s>\n" % (name, escape(value), name) for name, value in fields)


def main():
    p = argparse.ArgumentParser(description="update-source.example stand-in (CONNECT proxy + TLS server)")
    p.add_argument("--port", type=int, default=8480)
    p.add_argument("--kit", required=True, help="the update kit ZIP to publish")
    p.add_argument("--version", required=True, help="the version the manifest offers, e.g. 6.6.142.0")
    p.add_argument("--arch", default="x64", choices=("x64", "x86"))
    p.add_argument("--notes", default=None)
    p.add_argument("--urgency", default="normal", choices=("normal", "critical"))
    cfg = p.parse_args()
    with open(cfg.kit, "rb") as f:
        data = f.read()
    server = Server(("127.0.0.1", cfg.port), Handler)
    server.cfg, server.tls = cfg, certificate()
    server.length, server.sha256 = len(data), hashlib.sha256(data).hexdigest()
    server.published = datetime.datetime.now(datetime.timezone.utc).replace(microsecond=0)
    server.artifact = "/updates/arc6/ARC6-%s-%s.zip" % (cfg.version, cfg.arch)
    signal.signal(signal.SIGTERM, lambda *_: threading.Thread(target=server.shutdown, daemon=True).start())
    print("update source stand-in: proxy on 127.0.0.1:%d, %s %s, %s (%d bytes, sha256 %s)" % (
        cfg.port, cfg.version, cfg.arch, cfg.kit, server.length, server.sha256), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    server.server_close()


if __name__ == "__main__":
    main()
