# Stand-in for the update web server that WWPLoader reads when srcpath starts with http://.
# Not part of the product: the real server is not in this project. It serves the files of one folder:
#   GET .../getfiles?mask=MASK    -> {"Files":[{"FileName","Length","CreationTime","LastWriteTime"}]}, times in UTC
#   GET .../getfile?fileName=NAME -> the bytes of that file
# Usage: python3 stubs/updateserver.py FOLDER PORT   (listens on 127.0.0.1:PORT)
import datetime
import fnmatch
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

FOLDER = sys.argv[1]


def utc(seconds):
    return datetime.datetime.fromtimestamp(seconds, datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%S.%fZ")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        action = url.path.rstrip("/").rsplit("/", 1)[-1]
        if action == "getfiles":
            mask = query.get("mask", ["*"])[0]
            files = []
            for name in sorted(os.listdir(FOLDER)):
                path = os.path.join(FOLDER, name)
                if os.path.isfile(path) and fnmatch.fnmatch(name, mask):
                    st = os.stat(path)
                    # Linux keeps no creation time: the earlier of mtime and ctime, as Mono reports it
                    files.append({"FileName": name, "Length": st.st_size,
                                  "CreationTime": utc(min(st.st_mtime, st.st_ctime)),
                                  "LastWriteTime": utc(st.st_mtime)})
            self.answer(200, "application/json", json.dumps({"Files": files}).encode())
        elif action == "getfile" and os.path.isfile(path := os.path.join(FOLDER, query.get("fileName", [""])[0])):
            with open(path, "rb") as f:
                self.answer(200, "application/octet-stream", f.read())
        else:
            self.answer(404, "text/plain", b"not found")

    def answer(self, status, content_type, body):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), Handler).serve_forever()
