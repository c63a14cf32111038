#!/usr/bin/env python3
# 업데이트 서버 대역(stub): https://remote-support.example/Remote/API.php 를 대신한다.
# 사용법: server.py 빌드폴더 인증서.pem 키.pem  (127.0.0.1:443 에서 HTTPS)
# 빌드폴더/<Type>/<파일> 이 그 Type 의 최신 빌드이다 (예: Viewer/RemoteViewer.exe).
import hashlib, http.server, json, os, ssl, sys, urllib.parse

ROOT, CERT, KEY = sys.argv[1:4]
BASE = "https://remote-support.example/Remote/Download/"


def build_of(app_type):
    folder = os.path.join(ROOT, app_type)
    if not app_type or not os.path.isdir(folder):
        return None
    names = sorted(os.listdir(folder))
    return os.path.join(folder, names[0]) if names else None


class Handler(http.server.BaseHTTPRequestHandler):
    def send(self, body, ctype):
        self.send_response(200)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        form = urllib.parse.parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode())
        path = build_of(form.get("Type", [""])[0])
        answer = {"Result": "FAIL"}
        if self.path == "/Remote/API.php" and form.get("Action") == ["Check_Update"] and path:
            with open(path, "rb") as f:
                answer = {"Result": "OK", "Sha256": hashlib.sha256(f.read()).hexdigest(),
                          "DownloadUrl": BASE + form["Type"][0] + "/" + os.path.basename(path)}
        self.send(json.dumps(answer).encode(), "application/json")

    def do_GET(self):
        parts = self.path.split("/")
        path = build_of(parts[3]) if len(parts) == 5 and self.path.startswith("/Remote/Download/") else None
        if not path or os.path.basename(path) != parts[4]:
            self.send_error(404)
            return
        with open(path, "rb") as f:
            self.send(f.read(), "application/octet-stream")


server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
ctx.load_cert_chain(CERT, KEY)
server.socket = ctx.wrap_socket(server.socket, server_side=True)
server.serve_forever()
