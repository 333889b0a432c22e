#!/usr/bin/env python3
"""Stand-in for a printer on the network: its OctoPrint API answers GET /api/version.

Run only inside the test run's own network namespace.
"""
import argparse, json
from http.server import BaseHTTPRequestHandler, HTTPServer


def main():
    p = argparse.ArgumentParser(description=__doc__)
    p.add_argument("--bind", required=True)
    p.add_argument("--port", type=int, default=80)
    p.add_argument("--name", default="PW1200 HQ")
    a = p.parse_args()

    class Handler(BaseHTTPRequestHandler):
        def log_message(self, *args):
            pass

        def do_GET(self):
            if self.path.split("?")[0] == "/api/version":
                body, code = json.dumps({"api": "0.1", "server": "1.10.0", "text": a.name}).encode(), 200
            else:
                body, code = b'{"error": "not found"}', 404
            self.send_response(code)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    HTTPServer((a.bind, a.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
