#!/usr/bin/env python3
"""Stand-in for the V.U. Community site, a server these machines can't reach.

python3 serve.py PORT [FOLDER] serves on 127.0.0.1: /api/community/session answers 200 with JSON, /community/
and /qa are small pages, and whatever else FOLDER (this script's folder by default) holds is served as it is."""
import functools, http.server, os, sys

COMMUNITY = ("text/html; charset=utf-8", b"<!doctype html><title>V.U. Community</title><h1>Community</h1>")
PAGES = {
    "/api/community/session": ("application/json", b'{"signedIn":false}'),
    "/community": COMMUNITY,
    "/community/": COMMUNITY,
    "/qa": ("text/html; charset=utf-8", b"<!doctype html><title>V.U. Community QA</title><h1>QA</h1>"),
}


class Site(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        page = PAGES.get(self.path.split("?", 1)[0])
        if page is None:
            return super().do_GET()
        self.send_response(200)
        self.send_header("Content-Type", page[0])
        self.send_header("Content-Length", str(len(page[1])))
        self.end_headers()
        self.wfile.write(page[1])


if __name__ == "__main__":
    folder = sys.argv[2] if len(sys.argv) > 2 else os.path.dirname(os.path.abspath(__file__))
    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), functools.partial(Site, directory=folder))
    print("serving http://127.0.0.1:%d/" % server.server_port, flush=True)
    server.serve_forever()
