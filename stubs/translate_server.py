#!/usr/bin/env python3
# Stand-in for Google's translate front end, which can't be reached here. Serves HTTPS on port 443
# of each loopback address given, with the certificate and key given, until it is stopped.
# /translate_a/single answers 200 with a JSON body built from the request's text (q); every other
# path answers 404. Touches the ready file once all addresses listen.
# Usage: translate_server.py CERT KEY READY_FILE ADDRESS...
import http.server, json, ssl, sys, threading, urllib.parse


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        if url.path != "/translate_a/single":
            self.send_error(404)
            return
        q = urllib.parse.parse_qs(url.query)
        text = q.get("q", [""])[0]
        body = json.dumps([[["[" + q.get("tl", ["?"])[0] + "] " + text, text]], None, q.get("sl", ["auto"])[0]],
                          ensure_ascii=False).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        pass


def main():
    cert, key, ready, addresses = sys.argv[1], sys.argv[2], sys.argv[3], sys.argv[4:]
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(cert, key)
    servers = []
    for a in addresses:
        s = http.server.ThreadingHTTPServer((a, 443), Handler)
        s.socket = ctx.wrap_socket(s.socket, server_side=True)
        servers.append(s)
    open(ready, "w").close()
    for s in servers[1:]:
        threading.Thread(target=s.serve_forever, daemon=True).start()
    servers[0].serve_forever()


main()
