#!/usr/bin/env python3
"""Stand-in of the mixi service, for this machine only: the sign-in page, the token endpoint and the
photo album API that the uploader calls (a token only over https), kept in memory. The client it registers is read from the
program's App.config. Settings (environment): STAND_IN_DIR (stored photos, certificates),
STAND_IN_TOKEN_LIFETIME (seconds an access token lives, default 3600)."""
import json, os, secrets, ssl, sys, threading, time, xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
DIR = os.environ.get("STAND_IN_DIR", "/tmp/mixi-stand-in")
LIFETIME = int(os.environ.get("STAND_IN_TOKEN_LIFETIME", "3600"))
CONFIG = {e.get("key"): e.get("value") for e in ET.parse(os.path.join(HERE, "..", "src", "App.config")).iter("add")}
VISIBILITIES = ("everyone", "friends", "friends_of_friends", "top_friends", "self")
ALBUMS_PATH = "/2/photo/albums/@me/@self"
MEDIA_PATH = "/2/photo/mediaItems/@me/@self/"

lock = threading.Lock()
codes, refresh_tokens, access_tokens = set(), set(), {}
albums = {}  # id -> {"title", "description", "visibility", "count"}


def entry(album_id):
    a = albums[album_id]
    return {"id": album_id, "title": a["title"], "description": a["description"],
            "mediaItemCount": a["count"], "privacy": {"visibility": a["visibility"]},
            "owner": {"id": "@me"}, "viewPageUrl": "http://photo.mixi.jp/view_album.pl?id=" + album_id}


def issue():
    access, refresh = secrets.token_hex(16), secrets.token_hex(16)
    access_tokens[access] = time.time() + LIFETIME
    refresh_tokens.add(refresh)
    return 200, {"access_token": access, "refresh_token": refresh, "expires_in": LIFETIME}


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, headers=()):
        data = json.dumps(body).encode() if isinstance(body, dict) else body.encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json" if isinstance(body, dict) else "text/plain")
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length", 0)))

    def form(self):
        return {k: v[0] for k, v in parse_qs(self.body().decode(), keep_blank_values=True).items()}

    def signed_in(self):
        # A token counts only over https, as a bearer token sent in the clear could be reused.
        scheme, _, token = self.headers.get("Authorization", "").partition(" ")
        return isinstance(self.connection, ssl.SSLSocket) and scheme == "OAuth" and access_tokens.get(token, 0) > time.time()

    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        with lock:
            if url.path == "/connect_authorize.pl":
                if query.get("client_id") != CONFIG["ClientID"] or query.get("response_type") != "code":
                    return self.answer(400, "unknown client or response type")
                code = secrets.token_hex(8)
                codes.add(code)
                sep = "&" if "?" in CONFIG["RedirectUrl"] else "?"
                return self.answer(302, "signed in", [("Location", CONFIG["RedirectUrl"] + sep + "code=" + code)])
            if url.path == "/view_album.pl" and query.get("id") in albums:
                a = albums[query["id"]]
                return self.answer(200, "%s: %d photos" % (a["title"], a["count"]))
            if not url.path.startswith(ALBUMS_PATH):
                return self.answer(404, "not found")
            if not self.signed_in():
                return self.answer(401, {"error": "invalid_token"})
            album_id = url.path[len(ALBUMS_PATH) + 1:]
            if album_id and album_id not in albums:
                return self.answer(404, {"error": "no such album"})
            return self.answer(200, {"entry": [entry(i) for i in ([album_id] if album_id else albums)]})

    def do_POST(self):
        path = urlsplit(self.path).path
        with lock:
            if path == "/2/token":
                f = self.form()
                if f.get("client_id") != CONFIG["ClientID"] or f.get("client_secret") != CONFIG["ClientSecret"]:
                    return self.answer(401, {"error": "invalid_client"})
                if f.get("grant_type") == "authorization_code" and f.get("code") in codes \
                        and f.get("redirect_uri") == CONFIG["RedirectUrl"]:
                    codes.remove(f["code"])
                    return self.answer(*issue())
                if f.get("grant_type") == "refresh_token" and f.get("refresh_token") in refresh_tokens:
                    refresh_tokens.remove(f["refresh_token"])
                    return self.answer(*issue())
                return self.answer(400, {"error": "invalid_grant"})
            if not self.signed_in():
                self.body()
                return self.answer(401, {"error": "invalid_token"})
            if path == ALBUMS_PATH:
                f = self.form()
                if not f.get("title") or f.get("visibility") not in VISIBILITIES:
                    return self.answer(400, {"error": "title and visibility are required"})
                album_id = str(len(albums) + 1)
                albums[album_id] = {"title": f["title"], "description": f.get("description", ""),
                                    "visibility": f["visibility"], "count": 0}
                return self.answer(201, entry(album_id))
            if path.startswith(MEDIA_PATH):
                album_id, data = path[len(MEDIA_PATH):], self.body()
                if album_id not in albums:
                    return self.answer(404, {"error": "no such album"})
                if self.headers.get("Content-Type") != "image/jpeg" or not data.startswith(b"\xff\xd8"):
                    return self.answer(400, {"error": "not a JPEG"})
                albums[album_id]["count"] += 1
                photo_id = "%s-%d" % (album_id, albums[album_id]["count"])
                os.makedirs(os.path.join(DIR, "photos", album_id), exist_ok=True)
                with open(os.path.join(DIR, "photos", album_id, photo_id + ".jpg"), "wb") as out:
                    out.write(data)
                return self.answer(201, {"id": photo_id, "albumId": album_id})
            return self.answer(404, {"error": "not found"})


def serve(port, tls):
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    if tls:
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(os.path.join(DIR, "server.crt"), os.path.join(DIR, "server.key"))
        server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    threading.Thread(target=serve, args=(443, True), daemon=True).start()
    print("mixi stand-in serving on 127.0.0.1:80 and :443, photos in", os.path.join(DIR, "photos"), flush=True)
    serve(80, False)
