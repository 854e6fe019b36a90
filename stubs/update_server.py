#!/usr/bin/env python3
"""Stand-in for the game's update server: serves a release folder on 127.0.0.1.

GET /manifest.json (ETag and If-None-Match on the version), GET /files/<path> (gzip form when
smaller, Range: bytes=N-) and POST /batch (a ustar stream of the asked files), all computed
from the folder at each request. Prints a line per request."""
import argparse
import datetime
import gzip
import hashlib
import io
import json
import os
import tarfile
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def release_files(folder, keep):
    """{path: (bytes to send, manifest entry)} for every file under the folder."""
    files = {}
    for directory, _, names in os.walk(folder):
        for name in names:
            full = os.path.join(directory, name)
            path = os.path.relpath(full, folder).replace(os.sep, "/")
            data = open(full, "rb").read()
            packed = gzip.compress(data, mtime=0)
            gz = len(packed) if len(packed) < len(data) else 0
            entry = {"path": path, "size": len(data), "sha256": hashlib.sha256(data).hexdigest(),
                     "gz": gz, "keep": path in keep}
            files[path] = (packed if gz else data, entry)
    return files


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        files = release_files(self.server.folder, self.server.keep)
        if self.path == "/manifest.json":
            entries = [files[path][1] for path in sorted(files)]
            version = hashlib.sha256(json.dumps(entries, sort_keys=True).encode()).hexdigest()[:16]
            if self.headers.get("If-None-Match") == '"%s"' % version:
                self.send_response(304)
                self.end_headers()
                return
            body = json.dumps({"version": version, "generated": datetime.datetime.now().isoformat(),
                               "files": entries}).encode("utf-8")
            self.send_body(200, body, "application/json", {"ETag": '"%s"' % version})
        elif self.path.startswith("/files/") and urllib.parse.unquote(self.path[7:]) in files:
            data = files[urllib.parse.unquote(self.path[7:])][0]
            requested = self.headers.get("Range", "")
            if requested.startswith("bytes=") and requested.endswith("-"):
                start = int(requested[6:-1])
                self.send_body(206, data[start:], "application/octet-stream",
                               {"Content-Range": "bytes %d-%d/%d" % (start, len(data) - 1, len(data))})
            else:
                self.send_body(200, data, "application/octet-stream")
        else:
            self.send_error(404)

    def do_POST(self):
        files = release_files(self.server.folder, self.server.keep)
        if self.path != "/batch":
            self.send_error(404)
            return
        paths = json.loads(self.rfile.read(int(self.headers["Content-Length"])))["paths"]
        if any(path not in files for path in paths):
            self.send_error(404)
            return
        stream = io.BytesIO()
        with tarfile.open(fileobj=stream, mode="w", format=tarfile.USTAR_FORMAT) as archive:
            for path in paths:
                data, entry = files[path]
                info = tarfile.TarInfo(path + ".gz" if entry["gz"] else path)
                info.size = len(data)
                archive.addfile(info, io.BytesIO(data))
        self.send_body(200, stream.getvalue(), "application/x-tar")

    def send_body(self, code, body, content_type, headers=None):
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("folder", help="the release folder to serve")
    parser.add_argument("--port", type=int, default=11200)
    parser.add_argument("--keep", action="append", default=[], help="a path the player edits")
    arguments = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", arguments.port), Handler)
    server.folder = arguments.folder
    server.keep = set(arguments.keep)
    print("serving %s on 127.0.0.1:%d" % (arguments.folder, arguments.port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
