#!/usr/bin/env python3
"""Stand-in for the CP (the broker's trading side): appends every POSTed body as one line to a file.
Usage: cp_receiver.py PORT FILE (listens on 127.0.0.1)."""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Receiver(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        with open(sys.argv[2], "ab") as out:
            out.write(body + b"\n")
        self.send_response(200)
        self.end_headers()


HTTPServer(("127.0.0.1", int(sys.argv[1])), Receiver).serve_forever()
