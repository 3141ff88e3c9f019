#!/usr/bin/python3
"""Stand-in for the external-address service that CheckURL names and for the online
service that PostTrueIPOnline posts to, on loopback, for running and testing the service
here. It is not a copy of either. A GET of / is answered with the caller's address as
plain text; every other GET and POST (the custom URL, the online service's /post_ip.php)
is answered with OK and appended to LOGFILE as one line: method, path, query and form
body, separated by tabs.

Usage: /usr/bin/python3 stubs/checkip.py PORT LOGFILE"""
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit


class Handler(BaseHTTPRequestHandler):
    def answer(self, text):
        data = text.encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def record(self, body):
        url = urlsplit(self.path)
        with open(sys.argv[2], "a") as log:
            log.write("\t".join([self.command, url.path, url.query, body]) + "\n")
        self.answer("OK")

    def do_GET(self):
        if urlsplit(self.path).path == "/":
            self.answer(self.client_address[0])
        else:
            self.record("")

    def do_POST(self):
        length = int(self.headers.get("Content-Length", 0))
        self.record(self.rfile.read(length).decode())


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
