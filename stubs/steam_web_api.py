#!/usr/bin/env python3
"""Stand-in for Steam's web API (ISteamRemoteStorage), for runs and tests here.

Answers GetPublishedFileDetails and GetCollectionDetails on 127.0.0.1 from a folder that plays
the Workshop: one folder per item id holding its .gma. Title, type, tags and size come from the
.gma itself; an item.json beside it (written by the steam_api stand-in on upload) adds
visibility. A collection's folder holds collection.json: {"title": "...", "children": [ids]}.
A folder may hold app_id.txt to belong to another game (default 4000, Garry's Mod).
An unknown id is answered as Steam answers one: result 9.

    python3 stubs/steam_web_api.py <workshop folder> [port]   (prints the port it listens on)
"""
import json
import os
import struct
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

ROOT = sys.argv[1]


def read_gma(path):
    """Title and the description's JSON (type, tags) of a .gma."""
    with open(path, "rb") as f:
        data = f.read(65536)
    if data[:4] != b"GMAD":
        return None, {}
    version = data[4]
    pos = 5 + 16

    def cstr(p):
        e = data.index(b"\0", p)
        return data[p:e].decode("utf-8", "replace"), e + 1

    if version > 1:
        while True:
            s, pos = cstr(pos)
            if not s:
                break
    title, pos = cstr(pos)
    desc, pos = cstr(pos)
    try:
        info = json.loads(desc)
    except ValueError:
        info = {}
    return title, info if isinstance(info, dict) else {}


def item_folder(pid):
    d = os.path.join(ROOT, pid)
    return d if pid.isdigit() and os.path.isdir(d) else None


def details(pid):
    d = item_folder(pid)
    if d is None:
        return {"publishedfileid": pid, "result": 9}
    app = 4000
    if os.path.exists(os.path.join(d, "app_id.txt")):
        app = int(open(os.path.join(d, "app_id.txt")).read().strip())
    out = {"publishedfileid": pid, "result": 1, "creator_app_id": app, "consumer_app_id": app,
           "banned": 0, "preview_url": "", "visibility": 0}
    coll = os.path.join(d, "collection.json")
    if os.path.exists(coll):
        c = json.load(open(coll))
        out.update(title=c.get("title", ""), file_size=0, creator_app_id=766, tags=[])
        return out
    gmas = sorted(f for f in os.listdir(d) if f.endswith(".gma"))
    if not gmas:
        return {"publishedfileid": pid, "result": 9}
    gma = os.path.join(d, gmas[0])
    title, info = read_gma(gma)
    kind = str(info.get("type", "model"))
    tags = ["Addon", kind.capitalize()] if kind.lower() not in ("save", "dupe", "demo") else [kind.capitalize()]
    tags += [str(t) for t in info.get("tags", [])]
    out.update(title=title, description=info.get("description", ""), file_size=os.path.getsize(gma),
               tags=[{"tag": t} for t in tags])
    meta = os.path.join(d, "item.json")
    if os.path.exists(meta):
        out["visibility"] = json.load(open(meta)).get("visibility", 0)
    if os.path.exists(os.path.join(d, "preview.jpg")):
        out["preview_url"] = "http://127.0.0.1:%d/preview/%s.jpg" % (PORT, pid)
    return out


def collection(pid):
    d = item_folder(pid)
    coll = d and os.path.join(d, "collection.json")
    if not coll or not os.path.exists(coll):
        return {"publishedfileid": pid, "result": 9}
    children = json.load(open(coll)).get("children", [])
    return {"publishedfileid": pid, "result": 1,
            "children": [{"publishedfileid": str(c), "sortorder": i + 1, "filetype": 0} for i, c in enumerate(children)]}


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body, kind="application/json"):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        form = parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode())
        count = len([k for k in form if k.startswith("publishedfileids[")])
        ordered = [form["publishedfileids[%d]" % i][0] for i in range(count)]
        if self.path.startswith("/ISteamRemoteStorage/GetPublishedFileDetails/"):
            res = [details(p) for p in ordered]
            body = {"response": {"result": 1, "resultcount": len(res), "publishedfiledetails": res}}
        elif self.path.startswith("/ISteamRemoteStorage/GetCollectionDetails/"):
            res = [collection(p) for p in ordered]
            body = {"response": {"result": 1, "resultcount": len(res), "collectiondetails": res}}
        else:
            return self.answer(404, b"{}")
        self.answer(200, json.dumps(body).encode())

    def do_GET(self):
        parts = self.path.strip("/").split("/")
        if len(parts) == 2 and parts[0] == "preview" and item_folder(parts[1][:-4]):
            p = os.path.join(ROOT, parts[1][:-4], "preview.jpg")
            if os.path.exists(p):
                return self.answer(200, open(p, "rb").read(), "image/jpeg")
        self.answer(404, b"")

    def log_message(self, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
PORT = server.server_address[1]
print(PORT, flush=True)
server.serve_forever()
