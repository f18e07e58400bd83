#!/usr/bin/env python3
"""Stand-in for the web app's server (not the server itself): serves only its update API.

    python3 stubs/update-server.py PORT EXE VERSION

GET /api/bridge/latest answers with success, version, sha256, size and downloadUrl computed from
the built TorleRel.exe given as EXE; GET on that downloadUrl serves the file. It listens on
127.0.0.1 only.
"""
import hashlib, http.server, json, os, sys

port, exe, version = int(sys.argv[1]), sys.argv[2], sys.argv[3]
with open(exe, "rb") as f:
    data = f.read()
latest = json.dumps({"success": True, "version": version, "sha256": hashlib.sha256(data).hexdigest(),
                     "size": len(data), "downloadUrl": "/api/bridge/download/" + os.path.basename(exe)}).encode()

class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0]
        body, kind = {"/api/bridge/latest": (latest, "application/json"),
                      "/api/bridge/download/" + os.path.basename(exe): (data, "application/octet-stream")}.get(path, (None, None))
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
