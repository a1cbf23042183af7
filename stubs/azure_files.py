"""Stand-in for the Azure Files REST service, for trying and testing the library here.

Keeps the shares (top-level folders), their folders and files in FOLDER and answers only the
calls that the library and its callers make through Azure.Storage.Files.Shares; it ignores
authentication. Start: python3 stubs/azure_files.py PORT FOLDER
"""
import os, shutil, sys, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

ROOT = sys.argv[2]
COPIES = {}  # destination file -> (copy status, description), sent with each HEAD of it


def local(path):
    """/ACCOUNT/SHARE/DIR.../FILE -> the share's folder or the path under it."""
    return os.path.join(ROOT, *(unquote(s) for s in path.split("/")[2:]))


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def reply(self, status, error=None, headers=(), body=b"", length=None):
        self.send_response(status)
        if error:
            self.send_header("x-ms-error-code", error)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(body) if length is None else length))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def route(self):
        url = urlsplit(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        return local(url.path), parse_qs(url.query), body

    def do_GET(self):
        path, query, _ = self.route()
        restype = query.get("restype", [""])[0]
        if restype:
            return self.reply(200) if os.path.isdir(path) else self.reply(404, "ShareNotFound" if restype == "share" else "ResourceNotFound")
        if not os.path.isfile(path):
            return self.reply(404, "ResourceNotFound")
        with open(path, "rb") as f:
            self.reply(200, headers=[("x-ms-type", "File")], body=f.read())

    def do_HEAD(self):
        path, _, _ = self.route()
        if not os.path.isfile(path):
            return self.reply(404, "ResourceNotFound")
        headers = [("x-ms-type", "File")]
        if path in COPIES:
            status, description = COPIES[path]
            headers += [("x-ms-copy-status", status), ("x-ms-copy-status-description", description)]
        self.reply(200, headers=headers, length=os.path.getsize(path))

    def do_PUT(self):
        path, query, body = self.route()
        restype = query.get("restype", [""])[0]
        if restype:
            if os.path.isdir(path):
                return self.reply(409, "ShareAlreadyExists" if restype == "share" else "ResourceAlreadyExists")
            os.mkdir(path)
            return self.reply(201)
        if query.get("comp") == ["range"]:
            start = int(self.headers["x-ms-range"].split("=")[1].split("-")[0])
            with open(path, "r+b") as f:
                f.seek(start)
                f.write(body)
            return self.reply(201)
        source = self.headers.get("x-ms-copy-source")
        if source:
            source = local(urlsplit(source).path)
            if os.path.isfile(source):
                shutil.copyfile(source, path)
                COPIES[path] = ("success", "")
            else:
                open(path, "wb").close()
                COPIES[path] = ("failed", "404 The source file does not exist.")
            return self.reply(202, headers=[("x-ms-copy-id", str(uuid.uuid4())), ("x-ms-copy-status", COPIES[path][0])])
        with open(path, "wb") as f:
            f.truncate(int(self.headers["x-ms-content-length"]))
        COPIES.pop(path, None)
        self.reply(201)

    def do_DELETE(self):
        path, _, _ = self.route()
        if not os.path.isfile(path):
            return self.reply(404, "ResourceNotFound")
        os.remove(path)
        COPIES.pop(path, None)
        self.reply(202)


if __name__ == "__main__":
    os.makedirs(ROOT, exist_ok=True)
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
