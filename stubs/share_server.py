#!/usr/bin/env python3
"""Stand-in for PSnap's share service, which cannot be reached from here.

Usage: share_server.py PORT KEY [FOLDER]
Binds 127.0.0.1:PORT. POST /upload.php takes multipart/form-data with the fields key and file;
a JPEG sent with the right key is stored in FOLDER under a new name and the answer is its link,
http://127.0.0.1:PORT/<name>.jpg, which GET serves back.
"""
import os
import sys
import uuid
from email import policy
from email.parser import BytesParser
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT, KEY = int(sys.argv[1]), sys.argv[2]
FOLDER = sys.argv[3] if len(sys.argv) > 3 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "shared")


def form_fields(content_type, body):
    message = BytesParser(policy=policy.HTTP).parsebytes(
        b"Content-Type: " + content_type.encode() + b"\r\n\r\n" + body)
    if not message.is_multipart():
        return {}
    return {part.get_param("name", header="content-disposition"): part.get_payload(decode=True)
            for part in message.iter_parts()}


class Handler(BaseHTTPRequestHandler):
    # HTTP/1.1 answers the client's Expect: 100-continue at once instead of letting it wait.
    protocol_version = "HTTP/1.1"

    def answer(self, status, body, content_type="text/plain"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        if self.path != "/upload.php":
            return self.answer(404, b"no such page")
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        fields = form_fields(self.headers.get("Content-Type", ""), body)
        if (fields.get("key") or b"").decode("utf-8", "replace") != KEY:
            return self.answer(403, b"wrong key")
        data = fields.get("file") or b""
        if not data.startswith(b"\xff\xd8\xff"):
            return self.answer(415, b"the file is not a JPEG")
        name = uuid.uuid4().hex + ".jpg"
        with open(os.path.join(FOLDER, name), "wb") as f:
            f.write(data)
        self.answer(200, f"http://127.0.0.1:{PORT}/{name}".encode())

    def do_GET(self):
        path = os.path.join(FOLDER, os.path.basename(self.path))
        if not path.endswith(".jpg") or not os.path.isfile(path):
            return self.answer(404, b"not found")
        with open(path, "rb") as f:
            self.answer(200, f.read(), "image/jpeg")


if __name__ == "__main__":
    os.makedirs(FOLDER, exist_ok=True)
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
