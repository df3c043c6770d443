#!/usr/bin/env python3
"""Stand-in for the game's download-URL API and its CDN, which can't be reached from here.

Usage: python3 stubs/cdn_server.py FOLDER PORT

It listens on 127.0.0.1 only.
- GET /php/launcher-url.php?path=P checks the X-Solnera-* signature headers the way
  GameCdnClient.ResolveDownloadUrlAsync makes them and answers {"url": "<this server>/cdn/P"}.
- GET and HEAD /cdn/<path> serve FOLDER/<path>, with an MD5 ETag and "Range: bytes=N-" support.
"""
import hashlib
import hmac
import json
import os
import sys
import time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

# The same placeholder secret that GameCdnClient holds.
SECRET = b"YOUR_DOWNLOAD_API_SECRET"
MAX_SKEW_SECONDS = 120


class Handler(BaseHTTPRequestHandler):
    root = "."

    def do_GET(self):
        self.route(send_body=True)

    def do_HEAD(self):
        self.route(send_body=False)

    def route(self, send_body):
        url = urllib.parse.urlsplit(self.path)
        if url.path == "/php/launcher-url.php" and send_body:
            self.signed_url(urllib.parse.parse_qs(url.query).get("path", [""])[0])
        elif url.path.startswith("/cdn/"):
            self.serve_file(urllib.parse.unquote(url.path[len("/cdn/"):]), send_body)
        else:
            self.answer(404, {"error": "not found"}, send_body)

    def signed_url(self, path):
        timestamp = self.headers.get("X-Solnera-Timestamp", "")
        nonce = self.headers.get("X-Solnera-Nonce", "")
        signature = self.headers.get("X-Solnera-Signature", "")
        data = "\n".join([timestamp, nonce, path]).encode("utf-8")
        expected = hmac.new(SECRET, data, hashlib.sha256).hexdigest()
        if not signature or not hmac.compare_digest(signature, expected):
            return self.answer(403, {"error": "bad signature"})
        if not timestamp.isdigit() or abs(time.time() - int(timestamp)) > MAX_SKEW_SECONDS:
            return self.answer(403, {"error": "timestamp out of range"})
        if not path or ".." in path:
            return self.answer(400, {"error": "bad path"})
        quoted = "/".join(urllib.parse.quote(segment, safe="") for segment in path.split("/"))
        host, port = self.server.server_address[:2]
        self.answer(200, {"url": "http://%s:%d/cdn/%s" % (host, port, quoted)})

    def serve_file(self, path, send_body):
        full = os.path.realpath(os.path.join(self.root, path))
        if not full.startswith(self.root + os.sep) or not os.path.isfile(full):
            return self.answer(404, {"error": "not found"}, send_body)
        with open(full, "rb") as f:
            data = f.read()
        status, start = 200, 0
        ranged = self.headers.get("Range", "")
        if ranged.startswith("bytes=") and ranged.endswith("-") and ranged[6:-1].isdigit():
            status, start = 206, min(int(ranged[6:-1]), len(data))
        self.send_response(status)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(len(data) - start))
        self.send_header("ETag", '"%s"' % hashlib.md5(data).hexdigest())
        if status == 206:
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, len(data) - 1, len(data)))
        self.end_headers()
        if send_body:
            self.wfile.write(data[start:])

    def answer(self, status, payload, send_body=True):
        body = json.dumps(payload).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if send_body:
            self.wfile.write(body)


def main():
    if len(sys.argv) != 3:
        sys.exit("usage: cdn_server.py FOLDER PORT")
    Handler.root = os.path.realpath(sys.argv[1])
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), Handler)
    host, port = server.server_address[:2]
    print("GARLAREL_DOWNLOAD_API=http://%s:%d/php/launcher-url.php" % (host, port))
    print("GARLAREL_CDN_BASE=http://%s:%d/cdn/" % (host, port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
