#!/usr/bin/env python3
"""Stand-in for the product's cloud host, for runs on this machine: serves on 127.0.0.1 the two
requests the installer makes, answered from the JSON file it is started with.

usage: python3 cloud.py PORT ANSWERS.json
  GET /stats/enable_btstats  -> {"success": <the file's "success">}
  GET /api/getcacodes?...    -> the file's caCode, pcode, country, caSelector and noChangesDroidG
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlparse

CODES = ("caCode", "pcode", "country", "caSelector", "noChangesDroidG")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        with open(sys.argv[2]) as f:
            answers = json.load(f)
        path = urlparse(self.path).path
        if path == "/stats/enable_btstats":
            body = {"success": answers.get("success", "false")}
        elif path == "/api/getcacodes":
            body = {key: answers[key] for key in CODES if key in answers}
        else:
            self.send_error(404)
            return
        data = json.dumps(body).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
