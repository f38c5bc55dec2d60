#!/usr/bin/env python3
"""Stand-in for the vendor's install stats service: on 127.0.0.1, appends each request's path and
body to a log and answers 200. Usage: stats_server.py PORT LOGFILE"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        with open(sys.argv[2], "ab") as log:
            log.write(b"POST " + self.path.encode() + b"\n" + body + b"\n")
        self.send_response(200)
        self.end_headers()
        self.wfile.write(b"ok")


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
