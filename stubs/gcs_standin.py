# A stand-in for Google Cloud Storage's JSON API, for tests: the project's own, in-memory, standard library only.
# Usage: python3 gcs_standin.py PORT [TOKEN]   (TOKEN may also come from SELRORO_GCS_TOKEN).
# With a token, every request must carry exactly "Authorization: Bearer TOKEN", else 401.
import json
import os
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

BUCKETS = {}  # bucket name -> {object name -> bytes}
LOCK = threading.Lock()
TOKEN = (sys.argv[2] if len(sys.argv) > 2 else os.environ.get("SELRORO_GCS_TOKEN", "")) or None


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keep-alive, as HttpClient expects

    def log_message(self, *args):
        pass  # quiet: test output stays readable

    def reply(self, code, body=b"", content_type="application/json"):
        if isinstance(body, (dict, list)):
            body = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def fail(self, code, message):
        self.reply(code, {"error": {"code": code, "message": message}})

    def handle_any(self):
        # Read the body first, so an early error answer leaves the connection in step.
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if TOKEN is not None and self.headers.get("Authorization") != "Bearer " + TOKEN:
            return self.fail(401, "Invalid Credentials")
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        # Split the raw path before unescaping, so an object name may hold an escaped "/".
        parts = url.path.strip("/").split("/")
        with LOCK:
            if self.command == "POST" and parts == ["storage", "v1", "b"]:
                name = json.loads(body or b"{}").get("name")
                if not name:
                    return self.fail(400, "Bucket name is required.")
                if name in BUCKETS:
                    return self.fail(409, "The bucket already exists.")
                BUCKETS[name] = {}
                return self.reply(200, {"kind": "storage#bucket", "name": name})
            if self.command == "POST" and len(parts) == 6 and parts[:4] == ["upload", "storage", "v1", "b"] and parts[5] == "o":
                objects = BUCKETS.get(unquote(parts[4]))
                if objects is None:
                    return self.fail(404, "The specified bucket does not exist.")
                if query.get("uploadType") != "media" or not query.get("name"):
                    return self.fail(400, "Only uploadType=media with a name is supported.")
                objects[query["name"]] = body
                return self.reply(200, meta(unquote(parts[4]), query["name"], body))
            if len(parts) == 6 and parts[:3] == ["storage", "v1", "b"] and parts[4] == "o":
                bucket, name = unquote(parts[3]), unquote(parts[5])
                objects = BUCKETS.get(bucket)
                if objects is None:
                    return self.fail(404, "The specified bucket does not exist.")
                if name not in objects:
                    return self.fail(404, "No such object: %s/%s" % (bucket, name))
                if self.command == "GET" and query.get("alt") == "media":
                    return self.reply(200, objects[name], "application/octet-stream")
                if self.command == "DELETE":
                    del objects[name]
                    return self.reply(204)
            return self.fail(404, "Not found.")

    do_GET = do_POST = do_DELETE = handle_any


def meta(bucket, name, data):
    return {"kind": "storage#object", "bucket": bucket, "name": name, "size": str(len(data))}


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
