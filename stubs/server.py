# Stand-in for the CheckWrite server (not in this repository): answers
# /api/health and serves stubs/app/ as the app, on 127.0.0.1 at CH_PORT.
import functools, http.server, os

class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/api/health":
            return super().do_GET()
        self.send_response(200)
        self.end_headers()
        self.wfile.write(b"ok")

app = os.path.join(os.path.dirname(os.path.abspath(__file__)), "app")
port = int(os.environ.get("CH_PORT", "3212"))
http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=app)).serve_forever()
