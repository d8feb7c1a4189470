#!/bin/sh
# Stand-in for the dataset download hosts (country-files CTY, super-check-partial MASTER.SCP) and
# the IP block-list feeds (Security IpFeed1-4). Fills ./www with links to Debian's hamradio-files
# data (/usr/share/hamradio-files/cty.dat, MASTER.SCP) and to the small lists in ./feeds, laid out
# under the same paths as the default URLs, then serves it on 127.0.0.1 only:
#   sh serve.sh 8090            -> python3 -m http.server --bind 127.0.0.1 8090 --directory www
#   sh serve.sh 8443 --https    -> the same over TLS with a self-signed certificate for 127.0.0.1
#                                  (IP feed URLs must be https; trust cert/cert.pem in Mono with
#                                  `cert-sync --user stubs/Datasets/cert/cert.pem`)
# URLs: /cty/cty_wt_mod.dat  /MASTER.SCP  /torbulkexitlist  /security/feeds/dxspider/badip.{torrelay,global,curated}
# Stops on SIGTERM / Ctrl-C.
set -e
port=${1:-8090}
here=$(cd "$(dirname "$0")" && pwd)
www=$here/www
src=${HAMRADIO_FILES:-/usr/share/hamradio-files}
for f in cty.dat MASTER.SCP; do [ -r "$src/$f" ] || { echo "missing $src/$f (apt-get install hamradio-files)" >&2; exit 1; }; done
mkdir -p "$www/cty" "$www/security/feeds/dxspider"
ln -sfn "$src/cty.dat" "$www/cty/cty_wt_mod.dat"
ln -sfn "$src/MASTER.SCP" "$www/MASTER.SCP"
ln -sfn "$here/feeds/torbulkexitlist" "$www/torbulkexitlist"
for f in badip.torrelay badip.global badip.curated; do ln -sfn "$here/feeds/$f" "$www/security/feeds/dxspider/$f"; done
if [ "$2" != "--https" ]; then
    exec python3 -m http.server --bind 127.0.0.1 "$port" --directory "$www"
fi
mkdir -p "$here/cert"
[ -f "$here/cert/cert.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=127.0.0.1 \
    -addext subjectAltName=IP:127.0.0.1 -keyout "$here/cert/key.pem" -out "$here/cert/cert.pem" 2>/dev/null
exec python3 -c 'import functools, http.server as h, ssl, sys
s = h.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), functools.partial(h.SimpleHTTPRequestHandler, directory=sys.argv[2]))
c = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER); c.load_cert_chain(sys.argv[3], sys.argv[4])
s.socket = c.wrap_socket(s.socket, server_side=True)
print("serving https://127.0.0.1:%s/ from %s" % (sys.argv[1], sys.argv[2]), flush=True)
s.serve_forever()' "$port" "$www" "$here/cert/cert.pem" "$here/cert/key.pem"
