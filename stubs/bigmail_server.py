#!/usr/bin/env python3
"""Stand-in for the BigMail web server (the real one can't be had).

Serves the pages that httpWrap calls, under any path:
  upload.aspx    POST ?file=F&offset=N     stores the body (gunzipped when sent gzipped) at offset N of F
                 GET  ?action=size&file=F  the size of F, 0 when there is none (for resume)
                 POST ?action=delete&file=F deletes F (404 when there is none)
                 POST ?action=confirm      keeps the posted confirmation in confirmations/
  download.aspx  GET  ?file=F              sends F, a Range from a byte on, gzip when asked
  send.aspx      POST                      keeps the posted email in emails/
F is a path under the root folder (users/x.txt, registered/x.txt, name_CRC.bma).

Usage: bigmail_server.py ROOT PORT   (binds 127.0.0.1)
"""
import gzip
import os
import sys
import time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ROOT = os.path.abspath(sys.argv[1]) if __name__ == "__main__" else "."


class Handler(BaseHTTPRequestHandler):
    def parts(self):
        url = urllib.parse.urlsplit(self.path)
        query = dict(urllib.parse.parse_qsl(url.query))
        page = url.path.rsplit("/", 1)[-1]
        path = os.path.join(ROOT, query.get("file", ""))
        return page, query, path

    def answer(self, code, text=b""):
        self.send_response(code)
        self.send_header("Content-Length", str(len(text)))
        self.end_headers()
        self.wfile.write(text)

    def body(self):
        data = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if self.headers.get("Content-Encoding") == "gzip":
            data = gzip.decompress(data)
        return data

    def keep(self, folder, data):
        os.makedirs(os.path.join(ROOT, folder), exist_ok=True)
        name = "%d-%d" % (time.time() * 1000000, os.getpid())
        with open(os.path.join(ROOT, folder, name), "wb") as f:
            f.write(data)

    def do_GET(self):
        page, query, path = self.parts()
        if page == "upload.aspx" and query.get("action") == "size":
            size = os.path.getsize(path) if os.path.isfile(path) else 0
            return self.answer(200, str(size).encode())
        if page != "download.aspx" or not os.path.isfile(path):
            return self.answer(404)
        with open(path, "rb") as f:
            data = f.read()
        start = 0
        ranged = self.headers.get("Range", "")
        if ranged.startswith("bytes="):
            start = min(int(ranged[6:].split("-")[0]), len(data))
            self.send_response(206)
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, len(data) - 1, len(data)))
        else:
            self.send_response(200)
            if "gzip" in self.headers.get("Accept-Encoding", ""):
                data = gzip.compress(data)
                self.send_header("Content-Encoding", "gzip")
        self.send_header("Content-Length", str(len(data) - start))
        self.end_headers()
        self.wfile.write(data[start:])

    def do_POST(self):
        page, query, path = self.parts()
        if page == "send.aspx":
            self.keep("emails", self.body())
            return self.answer(200, b"OK")
        if page != "upload.aspx":
            return self.answer(404)
        action = query.get("action")
        if action == "confirm":
            self.keep("confirmations", self.body())
            return self.answer(200, b"OK")
        if action == "delete":
            if not os.path.isfile(path):
                return self.answer(404)
            os.remove(path)
            return self.answer(200, b"OK")
        offset = int(query.get("offset", 0))
        os.makedirs(os.path.dirname(path), exist_ok=True)
        with open(path, "r+b" if offset and os.path.isfile(path) else "wb") as f:
            f.truncate(offset)
            f.seek(offset)
            f.write(self.body())
        self.answer(200, b"OK")


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), Handler).serve_forever()
