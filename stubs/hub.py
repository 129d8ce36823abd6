#!/usr/bin/env python3
"""Stand-in for the monitoring hub's update API, for trying and testing the self-update on this machine.

Serves, on 127.0.0.1 only, the releases in a folder: linuxmonitor_{version}_{architecture}.{deb|tar.gz}, each
with its base64 signature beside it as {file}.sig.
  GET /api/updates/latest?architecture=A&package=P  -> 200 {"version", "url", "signature"} of the newest signed
                                                       release for A and P; 204 when there is none
  GET /api/updates/files/NAME                        -> the file
Every request needs the header X-Api-Key; a wrong one gets 401.
Usage: hub.py --releases DIR --api-key KEY --port N
"""
import argparse
import json
import os
import re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlparse

RELEASE = re.compile(r"linuxmonitor_(\d+(?:\.\d+)*)_([^_]+)\.(deb|tar\.gz)")


class Hub(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.headers.get("X-Api-Key") != options.api_key:
            return self.send_error(401)
        url = urlparse(self.path)
        if url.path == "/api/updates/latest":
            query = parse_qs(url.query)
            wanted = (query.get("architecture", [""])[0], query.get("package", [""])[0])
            releases = []
            for name in os.listdir(options.releases):
                match = RELEASE.fullmatch(name)
                if match and (match[2], match[3]) == wanted and os.path.isfile(self.path_of(name + ".sig")):
                    releases.append((tuple(map(int, match[1].split("."))), match[1], name))
            if not releases:
                self.send_response(204)
                return self.end_headers()
            _, version, name = max(releases)
            with open(self.path_of(name + ".sig")) as f:
                signature = f.read().strip()
            body = json.dumps({"version": version, "url": "/api/updates/files/" + quote(name), "signature": signature})
            return self.send(body.encode(), "application/json")
        name = unquote(url.path[len("/api/updates/files/"):]) if url.path.startswith("/api/updates/files/") else ""
        if not RELEASE.fullmatch(name) or not os.path.isfile(self.path_of(name)):
            return self.send_error(404)
        with open(self.path_of(name), "rb") as f:
            self.send(f.read(), "application/octet-stream")

    def path_of(self, name):
        return os.path.join(options.releases, name)

    def send(self, body, content_type):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


parser = argparse.ArgumentParser(description="Stand-in for the update hub")
parser.add_argument("--releases", required=True)
parser.add_argument("--api-key", required=True)
parser.add_argument("--port", type=int, default=8080)
options = parser.parse_args()
ThreadingHTTPServer(("127.0.0.1", options.port), Hub).serve_forever()
