#!/usr/bin/env python3
"""Stand-ins for the two servers the program talks to, on one HTTPS port, routed by Host.

license-service.example: stand-in for the licence service. It ALWAYS refuses: every request gets
  status 403 and {"error": "refused", "message": ...}. It issues no token, no lease and no key, and
  nothing can get the program past the licence check through it.
update.example: stand-in for the update server. It serves the releases in one folder, each as
  <version>.zip; /latest.json is computed from that folder on every request (highest version, its
  address, the base64url SHA-256 of its bytes), or is 404 when there is no release.

python3 services.py --cert cert.pem --key key.pem --releases DIR [--port 443]
"""
import argparse, base64, hashlib, http.server, json, os, re, ssl

REFUSAL = {"error": "refused", "message": "授权服务拒绝了此次请求。"}


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    releases = "."

    def reply(self, status, body, kind="application/json"):
        if isinstance(body, dict):
            body = json.dumps(body, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def handle_any(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        host = (self.headers.get("Host") or "").split(":")[0]
        if host == "update.example" and self.command == "GET":
            return self.update()
        if host == "license-service.example":
            return self.reply(403, REFUSAL)
        self.reply(404, {"error": "not_found"})

    do_GET = do_POST = do_PUT = do_DELETE = handle_any

    def versions(self):
        found = []
        for name in os.listdir(self.releases):
            m = re.fullmatch(r"(\d+(?:\.\d+){0,3})\.zip", name)
            if m:
                found.append((tuple(int(p) for p in m.group(1).split(".")), m.group(1)))
        return [v for _, v in sorted(found)]

    def update(self):
        versions = self.versions()
        if self.path == "/latest.json":
            if not versions:
                return self.reply(404, {"error": "no_release"})
            newest = versions[-1]
            with open(os.path.join(self.releases, newest + ".zip"), "rb") as f:
                digest = base64.urlsafe_b64encode(hashlib.sha256(f.read()).digest()).rstrip(b"=").decode()
            return self.reply(200, {"version": newest, "url": f"https://update.example/{newest}.zip", "sha256": digest})
        name = self.path.lstrip("/")
        if name.endswith(".zip") and name[:-4] in versions:
            with open(os.path.join(self.releases, name), "rb") as f:
                return self.reply(200, f.read(), "application/zip")
        self.reply(404, {"error": "not_found"})


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--releases", required=True)
    parser.add_argument("--port", type=int, default=443)
    args = parser.parse_args()
    Handler.releases = args.releases
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
