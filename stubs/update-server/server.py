#!/usr/bin/env python3
"""Stand-in for the vendor's update server and blog feed, for ElleRia and AldeRix's AboutPage.

python3 server.py PORT [FOLDER]   (FOLDER defaults to files/ beside this script)
Serves on 127.0.0.1:PORT:
  /filelist   one line a file of FOLDER, "<sha1> <relative path>" (lowercase hex, / separators),
              built anew on every request
  /<path>     the file at that relative path in FOLDER
  /feed       feed.xml beside this script, as it is
"""
import hashlib
import os
import sys
from functools import partial
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))


def file_list(folder):
    lines = []
    for root, _, names in os.walk(folder):
        for name in names:
            path = os.path.join(root, name)
            with open(path, "rb") as f:
                digest = hashlib.sha1(f.read()).hexdigest()
            lines.append((os.path.relpath(path, folder).replace(os.sep, "/"), digest))
    return "".join(f"{digest} {rel}\n" for rel, digest in sorted(lines))


class Handler(SimpleHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/filelist":
            self.send_body(file_list(self.directory).encode(), "text/plain; charset=utf-8")
        elif self.path == "/feed":
            with open(os.path.join(HERE, "feed.xml"), "rb") as f:
                self.send_body(f.read(), "application/rss+xml; charset=utf-8")
        else:
            super().do_GET()  # serves the folder's files; it keeps paths inside the folder

    def send_body(self, body, content_type):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port = int(sys.argv[1])
    folder = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else os.path.join(HERE, "files"))
    ThreadingHTTPServer(("127.0.0.1", port), partial(Handler, directory=folder)).serve_forever()
