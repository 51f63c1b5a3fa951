#!/usr/bin/env python3
"""Stand-in for the site's web server (the real one is not available). Python standard library only.

Usage: python3 stubs/server.py [--port 8765] [--images DIR] [--latest VERSION] [--tickets T1,T2]
Everything it receives is kept in memory and shown by GET /admin/received (and printed to stdout).
Admin calls (made by hand or by tests) set up what a user would do on the site:
  POST /admin/tickets/{t}          a folder, installation, classify-folder or pairing ticket
  POST /admin/downloads/{t}        a download task from the images in --images; JSON body options:
                                   {"generating": n, "failed": n, "gone": n, "expired": n, "broken": n, "pageSize": n}
                                   (gone: 410 everywhere; expired: 410 until refreshUrl renews it;
                                   broken: the main address answers 503, fallbackUrl works)
  POST /admin/assign/{t}           hands download ticket t to the next device claim
  POST /admin/revoke               revokes every paired device
  POST /admin/classify/{t}         a classification job; body {"source": pickTicket, "output":
                                   pickTicket, "transferMode": "copy"|"move"}
  POST /admin/classify/{t}/stop    the site stops that job
An unknown ticket answers 404.
"""
import argparse, hashlib, json, os, re, secrets, sys, tempfile, threading
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler


LOCK = threading.Lock()
TICKETS, RECEIVED, PICKS, DEVICES, ASSIGN, TASKS, JOBS = set(), [], {}, {}, [], {}, {}
STYLES = [("红", 1), ("绿", 2), ("蓝", 3)]
TYPES = {".png": "image/png", ".jpg": "image/jpeg", ".jpeg": "image/jpeg", ".webp": "image/webp"}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, code, body=None, ctype="application/json"):
        data = b"" if body is None else body if isinstance(body, bytes) else json.dumps(body, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            raw = b""
            while (size := int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)):
                raw += self.rfile.read(size)
                self.rfile.readline()
            self.rfile.readline()
        else:
            size = int(self.headers.get("Content-Length") or 0)
            raw = self.rfile.read(size) if size else b""
        try:
            return json.loads(raw or b"{}")
        except ValueError:
            return {}

    def keep(self, body):
        record = {"method": self.command, "path": self.path, "body": body}
        with LOCK:
            RECEIVED.append(record)
        print(json.dumps(record, ensure_ascii=False), flush=True)

    def log_message(self, *args):
        pass

    def device(self):
        token = (self.headers.get("Authorization") or "").removeprefix("Bearer ")
        return next((d for d in DEVICES.values() if d["access"] == token and not d["revoked"]), None)

    def do_GET(self):
        path = self.path.split("?")[0]
        query = dict(p.split("=", 1) for p in self.path.partition("?")[2].split("&") if "=" in p)
        if path == "/admin/received":
            return self.reply(200, RECEIVED)
        if path == "/downloads/latest.json" and ARGS.latest:
            return self.reply(200, {"version": ARGS.latest, "installerPath": f"/downloads/TalreRiaSetup-{ARGS.latest}.exe"})
        if ARGS.latest and path == f"/downloads/TalreRiaSetup-{ARGS.latest}.exe":
            self.keep(None)
            return self.reply(200, INSTALLER, "application/octet-stream")
        if path.startswith("/models/") and os.path.basename(path) in ("vision.onnx", "text.onnx"):
            return self.reply(200, open(os.path.join(MODELS, os.path.basename(path)), "rb").read(), "application/octet-stream")
        m = re.fullmatch(r"/api/v1/downloads/([^/]+)/manifest", path)
        if m:
            return self.manifest(m.group(1), query.get("cursor"))
        m = re.fullmatch(r"/files/([^/]+)/([^/]+?)(/refresh|/fallback|/renewed)?", path)
        if m and m.group(1) in TASKS:
            asset, via = next((a for a in TASKS[m.group(1)]["assets"] if a["id"] == m.group(2)), None), m.group(3) or ""
            if asset is None or asset["state"] == "gone" or asset["state"] == "expired" and via in ("", "/fallback"):
                return self.reply(410, {"error": "expired"})
            if asset["state"] == "broken" and via == "":
                return self.reply(503, {"error": "unavailable"})
            if via == "/refresh":
                return self.reply(200, describe(m.group(1), asset) | {"url": f"/files/{m.group(1)}/{asset['id']}/renewed"})
            return self.reply(200, open(asset["path"], "rb").read(), asset["contentType"])
        m = re.fullmatch(r"/api/v1/image-classification/helper/jobs/([^/]+)", path)
        if m and m.group(1) in JOBS:
            job = JOBS[m.group(1)]
            return self.reply(200, {k: job[k] for k in ("id", "sourcePayload", "outputPayload", "transferMode", "styles", "model")})
        return self.reply(404, {"error": "not found"})

    def manifest(self, ticket, cursor):
        task = TASKS.get(ticket)
        if task is None:
            return self.reply(404, {"error": "unknown ticket"})
        with LOCK:
            task["polls"] += 1
            # Images appear as they are generated: all but the still-generating ones at first.
            ready = [a for a in task["assets"] if not a["generating"] or task["polls"] > task["generatingPolls"]]
        done = len(ready) == len(task["assets"])
        start = int(cursor or 0)
        page = ready[start:start + task["pageSize"]]
        nxt = start + task["pageSize"]
        self.reply(200, {
            "id": task["id"], "status": "COMPLETED" if done else "GENERATING", "totalCount": len(task["assets"]) + task["failed"],
            "succeededCount": len(ready), "failedCount": task["failed"] if done else 0, "createdAt": "2026-12-24T00:00:00Z",
            "pollAfterMs": None if done else 300, "nextCursor": str(nxt) if nxt < len(ready) else None,
            "isTerminalSnapshot": done,
            "assets": [describe(ticket, a) for a in page]})

    def do_PUT(self):
        body = self.body()
        m = re.fullmatch(r"/api/v1/(downloader/folder-settings-tickets|image-classification/folder-picks)/([^/]+)", self.path)
        if m:
            if m.group(2) not in TICKETS:
                return self.reply(404, {"error": "unknown ticket"})
            self.keep(body)
            PICKS[m.group(2)] = body
            return self.reply(200, {"ok": True})
        m = re.fullmatch(r"/api/v1/image-classification/helper/jobs/([^/]+)/progress", self.path)
        if m and m.group(1) in JOBS:
            self.keep(body)
            JOBS[m.group(1)]["progress"].append(body)
            stop = JOBS[m.group(1)]["stop"]
            return self.reply(200, {"stop": True, "reason": "网页已停止此分类任务"} if stop else {"ok": True})
        return self.reply(404, {"error": "not found"})

    def do_POST(self):
        body = self.body()
        path = self.path
        m = re.fullmatch(r"/admin/tickets/([^/]+)", path)
        if m:
            TICKETS.add(m.group(1))
            return self.reply(200, {"ticket": m.group(1)})
        m = re.fullmatch(r"/admin/downloads/([^/]+)", path)
        if m:
            return self.reply(200, make_task(m.group(1), body))
        m = re.fullmatch(r"/admin/assign/([^/]+)", path)
        if m:
            ASSIGN.append(m.group(1))
            return self.reply(200, {"queued": len(ASSIGN)})
        if path == "/admin/revoke":
            for d in DEVICES.values():
                d["revoked"] = True
            return self.reply(200, {"revoked": len(DEVICES)})
        m = re.fullmatch(r"/admin/classify/([^/]+)(/stop)?", path)
        if m:
            if m.group(2):
                JOBS[m.group(1)]["stop"] = True
                return self.reply(200, {"stopped": m.group(1)})
            return self.reply(200, make_job(m.group(1), body))
        self.keep(body)
        if path == "/api/v1/downloader/devices/pair":
            if body.get("ticket") not in TICKETS:
                return self.reply(404, {"error": "unknown ticket"})
            TICKETS.discard(body["ticket"])
            device = {"deviceId": "dev-" + secrets.token_hex(4), "refresh": secrets.token_hex(16), "access": secrets.token_hex(16), "revoked": False}
            DEVICES[device["deviceId"]] = device
            return self.reply(200, {"data": {"deviceId": device["deviceId"], "refreshToken": device["refresh"], "accessToken": device["access"]}})
        if path == "/api/v1/downloader/devices/refresh":
            device = DEVICES.get(body.get("deviceId"))
            if not device or device["revoked"] or device["refresh"] != body.get("refreshToken"):
                return self.reply(401, {"error": "revoked"})
            device["refresh"], device["access"] = secrets.token_hex(16), secrets.token_hex(16)
            return self.reply(200, {"deviceId": device["deviceId"], "refreshToken": device["refresh"], "accessToken": device["access"]})
        if path in ("/api/v1/downloader/devices/heartbeat", "/api/v1/downloader/devices/claim"):
            device = self.device()
            if device is None:
                return self.reply(401, {"error": "revoked"})
            if path.endswith("heartbeat"):
                return self.reply(200, {"ok": True})
            with LOCK:
                ticket = ASSIGN.pop(0) if ASSIGN else None
            return self.reply(200, {"assignment": {"id": "as-" + secrets.token_hex(3), "ticket": ticket}} if ticket else {})
        return self.reply(404, {"error": "not found"})


def describe(ticket, a):
    return {"id": a["id"], "fileName": a["fileName"], "contentType": a["contentType"], "byteSize": a["byteSize"],
            "url": f"/files/{ticket}/{a['id']}", "fallbackUrl": f"/files/{ticket}/{a['id']}/fallback",
            "contentSha256": a["sha256"], "hashStatus": "AVAILABLE", "refreshUrl": f"/files/{ticket}/{a['id']}/refresh"}


def make_task(ticket, options):
    files = sorted(f for f in os.listdir(ARGS.images) if os.path.splitext(f)[1].lower() in TYPES) if ARGS.images else []
    generating = int(options.get("generating", 0))
    # The first images are gone, then expired, then broken, in that order; the rest download as they are.
    states = [s for s in ("gone", "expired", "broken") for _ in range(int(options.get(s, 0)))]
    assets = []
    for i, name in enumerate(files):
        path = os.path.join(ARGS.images, name)
        data = open(path, "rb").read()
        assets.append({"id": f"a{i:03d}", "fileName": name, "path": path, "contentType": TYPES[os.path.splitext(name)[1].lower()],
                       "byteSize": len(data), "sha256": hashlib.sha256(data).hexdigest(),
                       "generating": i >= len(files) - generating, "state": states[i] if i < len(states) else "ok"})
    TASKS[ticket] = {"id": "task-" + ticket, "assets": assets, "polls": 0, "generatingPolls": 2 if generating else 0,
                     "failed": int(options.get("failed", 0)), "pageSize": int(options.get("pageSize", 2))}
    return {"id": TASKS[ticket]["id"], "assets": len(assets)}


def make_job(ticket, options):
    def payload(pick):
        if pick not in PICKS or "payload" not in PICKS[pick]:
            raise KeyError(pick)
        return PICKS[pick]["payload"]
    JOBS[ticket] = {"id": "job-" + ticket, "sourcePayload": payload(options["source"]), "outputPayload": payload(options["output"]),
                    "transferMode": options.get("transferMode", "copy"),
                    "styles": [{"name": n, "tokenIds": [t] + [0] * 76} for n, t in STYLES],
                    "model": {"version": "stub-1", "visionUrl": "/models/vision.onnx", "textUrl": "/models/text.onnx"},
                    "progress": [], "stop": False}
    return {"id": JOBS[ticket]["id"]}


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--images")
    parser.add_argument("--latest")
    parser.add_argument("--tickets", default="")
    ARGS = parser.parse_args()
    TICKETS.update(t for t in ARGS.tickets.split(",") if t)
    MODELS = tempfile.mkdtemp(prefix="talreria-models-")
    os.system(f"{sys.executable} {os.path.join(os.path.dirname(os.path.abspath(__file__)), 'make_models.py')} {MODELS}")
    # An installer-sized file built at run time, so the update download has something real to fetch.
    INSTALLER = b"MZ" + os.urandom(1_200_000)
    server = ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler)
    print(f"listening on http://127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()
