# Stand-in for the game's web, update and storage server, which can't be had here.
# Serves stubs/server on localhost:8000: GET and HEAD give its files, PUT keeps the request body
# at the same path under stubs/server (report uploads land in stubs/server/storage/<bucket>/).
import functools
import os
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

ROOT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "server")


class Handler(SimpleHTTPRequestHandler):
    def do_PUT(self):
        path = self.translate_path(self.path)
        os.makedirs(os.path.dirname(path), exist_ok=True)
        with open(path, "wb") as f:
            f.write(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()


if __name__ == "__main__":
    ThreadingHTTPServer(("localhost", 8000), functools.partial(Handler, directory=ROOT)).serve_forever()
