#!/usr/bin/env python3
"""Stand-in for the two vendor services the app calls, on 127.0.0.1:

- product data: /attachments/blender.json and the files it names, from stubs/data/attachments/.
  A folder there named like a file (a .streamDeckPlugin, .zip, ...) is served as a zip of its
  contents, built when asked for.
- sign-in service (a plain stand-in): login, session_login, logout and activate_trial under
  /wp-json/vendor-users/v1/, with the users of stubs/data/users.json. Each login gets a new random
  session token. It knows no payments: nobody is a PRO member, and a trial is always refused.

Usage: server.py [--port N] [--sessions FILE]
--port 0, the default, takes a free port; the first line printed is "PORT <n>". With --sessions
the sessions are kept in FILE, so that they outlive the server as the real service's do.
"""
import io
import json
import mimetypes
import os
import secrets
import sys
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "data")
ATTACHMENTS = os.path.join(DATA, "attachments")
API = "/wp-json/vendor-users/v1/"

with open(os.path.join(DATA, "users.json"), encoding="utf-8") as f:
    USERS = {u["user_email"].lower(): u for u in json.load(f)}
SESSIONS = {}  # session token -> user email
SESSIONS_FILE = sys.argv[sys.argv.index("--sessions") + 1] if "--sessions" in sys.argv else None
if SESSIONS_FILE and os.path.isfile(SESSIONS_FILE):
    with open(SESSIONS_FILE, encoding="utf-8") as f:
        SESSIONS = json.load(f)


def save_sessions():
    if SESSIONS_FILE:
        with open(SESSIONS_FILE, "w", encoding="utf-8") as f:
            json.dump(SESSIONS, f)


def zip_folder(folder):
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
        for root, _, files in os.walk(folder):
            for name in sorted(files):
                path = os.path.join(root, name)
                archive.write(path, os.path.relpath(path, folder))
    return buffer.getvalue()


def user_answer(email, token, message):
    user = {k: v for k, v in USERS[email].items() if k != "password"}
    return dict(user, success=True, message=message, session_token=token, is_pro=False)


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        sys.stderr.write("server: " + (fmt % args) + "\n")

    def send(self, status, body, content_type="application/json"):
        if isinstance(body, dict):
            body = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if not self.path.startswith("/attachments/"):
            return self.send(404, {"success": False, "message": "Not found"})
        relative = self.path[len("/attachments/"):].split("?")[0]
        path = os.path.realpath(os.path.join(ATTACHMENTS, relative))
        if not path.startswith(os.path.realpath(ATTACHMENTS) + os.sep):
            return self.send(404, {"success": False, "message": "Not found"})
        if os.path.isdir(path):
            return self.send(200, zip_folder(path), "application/zip")
        if os.path.isfile(path):
            with open(path, "rb") as f:
                return self.send(200, f.read(), mimetypes.guess_type(path)[0] or "application/octet-stream")
        self.send(404, {"success": False, "message": "Not found"})

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            body = json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            return self.send(400, {"success": False, "message": "The request is not JSON."})
        endpoint = self.path[len(API):] if self.path.startswith(API) else None

        if endpoint == "login":
            email = str(body.get("username", "")).strip().lower()
            user = USERS.get(email)
            if user is None or user["password"] != body.get("password"):
                return self.send(401, {"success": False, "message": "Invalid email or password."})
            token = secrets.token_hex(16)
            SESSIONS[token] = email
            save_sessions()
            return self.send(200, user_answer(email, token, "Login successful."))

        if endpoint == "session_login":
            token = body.get("session_id")
            if token not in SESSIONS:
                return self.send(401, {"success": False, "message": "Your session has expired. Please log in again."})
            return self.send(200, user_answer(SESSIONS[token], token, "Session login successful."))

        if endpoint == "logout":
            if SESSIONS.pop(body.get("session"), None) is None:
                return self.send(401, {"success": False, "message": "Unknown session."})
            save_sessions()
            return self.send(200, {"success": True, "message": "Logged out."})

        if endpoint == "activate_trial":
            return self.send(403, {"success": False, "message": "Trials cannot be activated: this sign-in stand-in has no billing."})

        self.send(404, {"success": False, "message": "Unknown endpoint."})


def main():
    port = int(sys.argv[sys.argv.index("--port") + 1]) if "--port" in sys.argv else 0
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("PORT", server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
