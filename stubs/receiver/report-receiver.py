#!/usr/bin/env python3
# Stand-in for the crash-report server (not reachable here): listens on 127.0.0.1 and appends the JSON
# body of every POST to a file, one line each, answering 200.
# Usage: python3 stubs/receiver/report-receiver.py PORT FILE   (the game: CHESS_REPORT_URL=http://127.0.0.1:PORT/api/report)
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

port, path = int(sys.argv[1]), sys.argv[2]

class Receiver(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        with open(path, "ab") as f:
            f.write(body + b"\n")
        self.send_response(200)
        self.end_headers()

    def log_message(self, *args):
        pass

HTTPServer(("127.0.0.1", port), Receiver).serve_forever()
