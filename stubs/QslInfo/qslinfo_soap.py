#!/usr/bin/env python3
# Stand-in for the qslinfo.de SOAP web service that SH/QSLINFO calls through qslinfoSoapClient
# (contract "QslInfo.qslinfoSoap", namespace http://www.qslinfo.de, action
# http://www.qslinfo.de/qslinfo). Takes <qslinfo><call/><msg/></qslinfo> in a SOAP 1.1 (or 1.2)
# envelope and answers <qslinfoResponse><qslinfoResult/></qslinfoResponse>: the QSL routing lines
# for the call from qslinfo.txt joined with '\n', or an empty result when the call is unknown.
# Binds to 127.0.0.1 only.   python3 qslinfo_soap.py --port 8082   (endpoint http://127.0.0.1:8082/qslinfo.asmx)
import argparse, os, signal, threading
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

HERE = os.path.dirname(os.path.abspath(__file__))
NS = "http://www.qslinfo.de"
ACTION = NS + "/qslinfo"
SOAP11 = "http://schemas.xmlsoap.org/soap/envelope/"
SOAP12 = "http://www.w3.org/2003/05/soap-envelope"


def load(path):
    """One call per line: CALL, whitespace, routing lines separated by ' | '."""
    table = {}
    with open(path, encoding="utf-8") as f:
        for line in f:
            if line.strip() and not line.startswith("#"):
                call, _, text = line.strip().partition(" ")
                table[call.upper()] = "\n".join(part.strip() for part in text.split("|"))
    return table


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keep-alive and 100-continue, as .NET clients expect

    def reply(self, soap, body, status=200):
        data = ('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="%s"><soap:Body>%s'
                '</soap:Body></soap:Envelope>' % (soap, body)).encode("utf-8")
        ctype = "application/soap+xml" if soap == SOAP12 else "text/xml"
        self.send_response(status)
        self.send_header("Content-Type", ctype + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def fault(self, soap, text):
        code = "<faultcode>soap:Client</faultcode><faultstring>%s</faultstring>" % escape(text)
        if soap == SOAP12:
            code = ("<soap:Code><soap:Value>soap:Sender</soap:Value></soap:Code>"
                    "<soap:Reason><soap:Text xml:lang=\"en\">%s</soap:Text></soap:Reason>" % escape(text))
        self.reply(soap, "<soap:Fault>%s</soap:Fault>" % code, 500)

    def do_POST(self):
        ctype = self.headers.get("Content-Type", "")
        soap = SOAP12 if "application/soap+xml" in ctype else SOAP11
        action = self.headers.get("SOAPAction", "").strip('"') if soap == SOAP11 else \
            next((p.split("=", 1)[1].strip('" ') for p in ctype.split(";") if p.strip().startswith("action=")), "")
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        if action != ACTION:
            return self.fault(soap, "Unknown SOAP action: " + action)
        try:
            request = ET.fromstring(body).find("{%s}Body/{%s}qslinfo" % (soap, NS))
            call = (request.findtext("{%s}call" % NS) or "").strip().upper()
            asker = request.findtext("{%s}msg" % NS) or ""
        except (ET.ParseError, AttributeError):
            return self.fault(soap, "Request is not a qslinfo call in a SOAP envelope")
        result = self.server.table.get(call, "")
        print("qslinfo %s (%s): %s" % (call, asker, "found" if result else "unknown"), flush=True)
        self.reply(soap, '<qslinfoResponse xmlns="%s"><qslinfoResult>%s</qslinfoResult></qslinfoResponse>'
                   % (NS, escape(result)))


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--port", type=int, default=8082)
    p.add_argument("--data", default=os.path.join(HERE, "qslinfo.txt"))
    args = p.parse_args()
    srv = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    srv.daemon_threads = True
    srv.table = load(args.data)

    def stop(*_):
        threading.Thread(target=srv.shutdown, daemon=True).start()
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    print("qslinfo SOAP stand-in on http://127.0.0.1:%d/qslinfo.asmx, %d calls" % (args.port, len(srv.table)), flush=True)
    srv.serve_forever()
    srv.server_close()


if __name__ == "__main__":
    main()
