#!/usr/bin/env python3
"""Stand-in for the letter-engine server: only the calls the agent makes, on 127.0.0.1.

Prints one line per request: method, path and the agent headers it got.
"""
import argparse, json, os, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, unquote

HERE = os.path.dirname(os.path.abspath(__file__))
PAGE = b"<!doctype html><meta charset=utf-8><title>letter-engine</title><p>letter-engine stand-in page</p>"
PRINTING = threading.Lock()


def say(*parts):
    """Writes one whole line: the request threads share standard output."""
    line = " ".join(map(str, parts)) + "\n"
    with PRINTING:
        sys.stdout.write(line)
        sys.stdout.flush()


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def reply(self, code, body=b"", kind="application/json"):
        if isinstance(body, (dict, list)):
            body = json.dumps(body, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            return json.loads(raw or b"null")
        except ValueError:
            return None

    def handle_any(self, method):
        path = urlsplit(self.path).path
        key = self.headers.get("x-agent-key")
        say(method, self.path, "key=%s device=%s name=%s" % (
            key, self.headers.get("x-agent-device"), self.headers.get("x-agent-device-name")))
        state = self.server.state
        if path.startswith("/api/agent/"):
            if key not in state["models"]:
                return self.reply(401, {"error": "unknown agent key"})
            if method == "GET" and path == "/api/agent/me":
                return self.reply(200, {"models": state["models"][key], "user": {"owner": state["owner"]}})
            if method == "PUT" and path == "/api/agent/models":
                data = self.body()
                if not isinstance(data, dict) or not isinstance(data.get("models"), list):
                    return self.reply(400, {"error": "models array expected"})
                state["models"][key] = data["models"]
                say("models", key, ",".join(map(str, data["models"])))
                return self.reply(200, {"models": data["models"]})
            if method == "POST" and path == "/api/agent/model-requests":
                data = self.body() or {}
                state["requests"].append(data)
                say("model-request", json.dumps(data, ensure_ascii=False))
                return self.reply(200, {"ok": True})
            if method == "GET" and path == "/api/agent/printer-profile":
                with open(os.path.join(HERE, "printer-profile.json"), "rb") as f:
                    return self.reply(200, f.read())
        elif method == "GET" and path in ("/agent/ui", "/agent/onboarding"):
            return self.reply(200, PAGE, "text/html; charset=utf-8")
        elif method == "GET" and path.startswith("/files/") and state["files"]:
            name = os.path.basename(unquote(path[len("/files/"):]))
            file = os.path.join(state["files"], name)
            if name and os.path.isfile(file):
                with open(file, "rb") as f:
                    return self.reply(200, f.read(), "application/octet-stream")
        self.reply(404, {"error": "not found"})

    def do_GET(self):
        self.handle_any("GET")

    def do_PUT(self):
        self.handle_any("PUT")

    def do_POST(self):
        self.handle_any("POST")


def main():
    p = argparse.ArgumentParser(description=__doc__)
    p.add_argument("--port", type=int, default=0)
    p.add_argument("--token", action="append", default=[])
    p.add_argument("--models", default="")
    p.add_argument("--owner", default="")
    p.add_argument("--files")
    a = p.parse_args()
    models = [m for m in a.models.split(",") if m]
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    server.daemon_threads = True
    server.state = {"models": {t: list(models) for t in a.token}, "owner": a.owner,
                    "files": a.files, "requests": []}
    print("listening", server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.exit(main())
