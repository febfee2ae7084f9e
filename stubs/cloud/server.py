#!/usr/bin/env python3
"""Stand-in for the Google Drive, Microsoft Graph (OneDrive) and Dropbox HTTP APIs, for the few endpoints the
cloud backup calls: the token check and the simple and resumable/session uploads. Uploaded files are stored under
DATA/<googledrive|onedrive|dropbox>/. Requests need "Authorization: Bearer <token>" with a token given by --token.

    python3 server.py PORT --data DIR --token TOKEN [--token TOKEN2] [--email ADDRESS]

Point the program at it with LORRINO_CLOUD_GOOGLEDRIVE_URL, LORRINO_CLOUD_ONEDRIVE_URL and LORRINO_CLOUD_DROPBOX_URL
set to http://127.0.0.1:PORT.
"""
import argparse
import json
import os
import re
import shutil
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

ARGS = None
SESSIONS = {}  # id -> {"provider", "path", "size"}


def store_path(provider, name):
    parts = [p for p in name.replace("\\", "/").split("/") if p not in ("", ".", "..")]
    path = os.path.join(ARGS.data, provider, *parts)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    return path


def free_name(path):
    """Dropbox autorename: 'a.zip' becomes 'a (1).zip' when taken."""
    base, ext = os.path.splitext(path)
    n = 1
    while os.path.exists(path):
        path, n = f"{base} ({n}){ext}", n + 1
    return path


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def send(self, code, body=None, headers=None):
        data = b"" if body is None else json.dumps(body).encode()
        self.send_response(code)
        for key, value in (headers or {}).items():
            self.send_header(key, value)
        if body is not None:
            self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def authorized(self, provider):
        token = (self.headers.get("Authorization") or "").removeprefix("Bearer ").strip()
        if token in ARGS.token:
            return True
        self.body()
        self.send(401, {
            "googledrive": {"error": {"code": 401, "message": "Request had invalid authentication credentials."}},
            "onedrive": {"error": {"code": "InvalidAuthenticationToken", "message": "Access token is invalid."}},
            "dropbox": {"error_summary": "invalid_access_token/", "error": {".tag": "invalid_access_token"}},
        }[provider])
        return False

    def base(self):
        return f"http://{self.headers.get('Host')}"

    def content_range(self):
        m = re.fullmatch(r"bytes (\d+)-(\d+)/(\d+)", self.headers.get("Content-Range") or "")
        return tuple(map(int, m.groups())) if m else None

    def append(self, session, offset, data):
        part = os.path.join(ARGS.data, ".sessions", session)
        if os.path.getsize(part) != offset:
            return False
        with open(part, "ab") as f:
            f.write(data)
        return True

    def new_session(self, provider, path):
        session = uuid.uuid4().hex
        os.makedirs(os.path.join(ARGS.data, ".sessions"), exist_ok=True)
        open(os.path.join(ARGS.data, ".sessions", session), "wb").close()
        SESSIONS[session] = {"provider": provider, "path": path}
        return session

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == "/drive/v3/about":
            if self.authorized("googledrive"):
                self.send(200, {"user": {"displayName": ARGS.email.split("@")[0], "emailAddress": ARGS.email}})
        elif url.path == "/v1.0/me/drive":
            if self.authorized("onedrive"):
                used = sum(os.path.getsize(os.path.join(d, f)) for d, _, fs in os.walk(os.path.join(ARGS.data, "onedrive"))
                           for f in fs)
                self.send(200, {"id": "local", "driveType": "personal",
                                "owner": {"user": {"displayName": ARGS.email.split("@")[0]}},
                                "quota": {"total": shutil.disk_usage(ARGS.data).total, "used": used}})
        else:
            self.send(404, {"error": {"message": "not found"}})

    def do_POST(self):
        url = urlsplit(self.path)
        if url.path == "/upload/drive/v3/files" and parse_qs(url.query).get("uploadType") == ["resumable"]:
            if self.authorized("googledrive"):
                name = json.loads(self.body() or b"{}").get("name") or "untitled"
                session = self.new_session("googledrive", name)
                self.send(200, None, {"Location": f"{self.base()}/upload/drive/v3/files?uploadType=resumable&upload_id={session}"})
        elif m := re.fullmatch(r"/v1\.0/me/drive/root:/(.+):/createUploadSession", url.path):
            if self.authorized("onedrive"):
                self.body()
                session = self.new_session("onedrive", unquote(m.group(1)))
                self.send(200, {"uploadUrl": f"{self.base()}/onedrive-upload/{session}",
                                "expirationDateTime": "2999-01-01T00:00:00Z"})
        elif url.path == "/2/users/get_current_account":
            if self.authorized("dropbox"):
                self.body()
                self.send(200, {"account_id": "dbid:local", "name": {"display_name": ARGS.email.split("@")[0]},
                                "email": ARGS.email})
        elif url.path.startswith("/2/files/"):
            if self.authorized("dropbox"):
                self.dropbox_upload(url.path[len("/2/files/"):], json.loads(self.headers.get("Dropbox-API-Arg") or "{}"),
                                    self.body())
        else:
            self.body()
            self.send(404, {"error": {"message": "not found"}})

    def dropbox_upload(self, endpoint, arg, data):
        def commit(path, content_file):
            target = store_path("dropbox", path)
            if os.path.exists(target) and arg.get("commit", arg).get("autorename"):
                target = free_name(target)
            if content_file:
                shutil.move(content_file, target)
            else:
                with open(target, "wb") as f:
                    f.write(data)
            name = os.path.basename(target)
            self.send(200, {"id": "id:" + uuid.uuid4().hex, "name": name,
                            "path_display": "/" + os.path.relpath(target, os.path.join(ARGS.data, "dropbox")),
                            "size": os.path.getsize(target)})

        if endpoint == "upload":
            commit(arg["path"], None)
        elif endpoint == "upload_session/start":
            session = self.new_session("dropbox", None)
            self.append(session, 0, data)
            self.send(200, {"session_id": session})
        elif endpoint in ("upload_session/append_v2", "upload_session/finish"):
            cursor = arg.get("cursor", {})
            session = cursor.get("session_id")
            if session not in SESSIONS or not self.append(session, cursor.get("offset", -1), data):
                self.send(409, {"error_summary": "lookup_failed/incorrect_offset/", "error": {".tag": "lookup_failed"}})
            elif endpoint == "upload_session/finish":
                SESSIONS.pop(session)
                commit(arg["commit"]["path"], os.path.join(ARGS.data, ".sessions", session))
            else:
                self.send(200, None)
        else:
            self.send(404, {"error_summary": "not_found/"})

    def do_PUT(self):
        url = urlsplit(self.path)
        data = self.body()
        if m := re.fullmatch(r"/v1\.0/me/drive/root:/(.+):/content", url.path):
            if self.authorized("onedrive"):
                target = store_path("onedrive", unquote(m.group(1)))
                with open(target, "wb") as f:
                    f.write(data)
                self.send(201, {"id": uuid.uuid4().hex, "name": os.path.basename(target), "size": len(data)})
            return
        if url.path == "/upload/drive/v3/files":
            session = (parse_qs(url.query).get("upload_id") or [""])[0]
        elif url.path.startswith("/onedrive-upload/"):
            session = url.path[len("/onedrive-upload/"):]
        else:
            return self.send(404, {"error": {"message": "not found"}})
        rng = self.content_range()
        if session not in SESSIONS or rng is None or not self.append(session, rng[0], data):
            return self.send(400, {"error": {"message": "unknown upload session or wrong range"}})
        first, last, total = rng
        info = SESSIONS[session]
        if last + 1 < total:
            if info["provider"] == "googledrive":
                self.send(308, None, {"Range": f"bytes=0-{last}"})
            else:
                self.send(202, {"nextExpectedRanges": [f"{last + 1}-"]})
            return
        target = store_path(info["provider"], info["path"])
        shutil.move(os.path.join(ARGS.data, ".sessions", session), target)
        del SESSIONS[session]
        self.send(201 if info["provider"] == "onedrive" else 200,
                  {"id": uuid.uuid4().hex, "name": os.path.basename(target), "size": total})


def main():
    global ARGS
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("port", type=int)
    parser.add_argument("--data", required=True)
    parser.add_argument("--token", action="append", required=True)
    parser.add_argument("--email", default="lorrino@localhost")
    ARGS = parser.parse_args()
    os.makedirs(ARGS.data, exist_ok=True)
    ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
