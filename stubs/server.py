#!/usr/bin/env python3
"""Stand-in for the maker's web services (sound library export, update check, unit and remote firmware,
sound checksum lists, sound store), bound to 127.0.0.1 only.

Usage: server.py [port] [--stdin]   (port: default $SELSARA_STUB_PORT or 8765; 0 picks a free port). Prints its origin
when ready. With --stdin it stops when its standard input closes (the tests use that, so it never outlives them).
Answers are computed from stubs/server-data/*.json and from the sample card's sounds (stubs/make_card.py, generated
into a temporary folder at start): hashes from the bytes served, zips built from folders on request, firmware files
generated from the version they carry. The store lists no purchases until `POST /test/purchases {"dlc_id": ...}`
(called by tests only) adds one. Tests may also replace a data file's content for a while (`POST /test/data/<name>`
with the JSON) and undo that and the purchases with `POST /test/reset`.
"""
import datetime, hashlib, io, json, os, re, signal, subprocess, sys, tempfile, threading, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
OVERRIDES = {}
def data(name):
    if name in OVERRIDES:
        return json.loads(OVERRIDES[name])
    with open(os.path.join(HERE, "server-data", name), encoding="utf-8") as f:
        return json.load(f)

WORK = tempfile.TemporaryDirectory(prefix="selsara-server-")
subprocess.run([sys.executable, os.path.join(HERE, "make_card.py"), WORK.name], check=True)
SOUNDS = {name: os.path.join(d, name) for d, _, names in os.walk(os.path.join(WORK.name, "Sounds")) for name in names}
PURCHASES = []

def remote_hex(model, version):
    """Intel HEX image for the remote: program data from 0x9D001E00 carrying the model token and version."""
    body = f"TX2000 {model} V%S\0{version}\0V%s\0".encode() + bytes((i * 7 + len(version)) & 0xFF for i in range(480))
    body += b"\xff" * (-len(body) % 16)
    def record(kind, address, payload):
        raw = bytes([len(payload), address >> 8, address & 0xFF, kind]) + payload
        return ":" + (raw + bytes([-sum(raw) & 0xFF])).hex().upper() + "\n"
    lines = [record(4, 0, b"\x1d\x00")]
    lines += [record(0, 0x1E00 + i, body[i:i + 16]) for i in range(0, len(body), 16)]
    return "".join(lines + [record(1, 0, b"")]).encode("ascii")

def unit_bin(model, version):
    return (f"{model} unit firmware {version}\n".encode() * 200)[:4096]

def audio_sha256(path):
    """SHA-256 of the data chunk, .xfp decoded (nibbles swapped back) first."""
    raw = open(path, "rb").read()
    if path.lower().endswith(".xfp"):
        raw = bytes(((b & 0x0F) << 4) | (b >> 4) for b in raw)
    i = raw.find(b"data")
    return hashlib.sha256(raw[i + 8:i + 8 + int.from_bytes(raw[i + 4:i + 8], "little")]).hexdigest().upper() if i >= 0 else ""

def checksum_csv(producer):
    rows = ["FileName,Size,Sha256,ModifiedAt,AudioSha256"]
    for entry in data("library.json"):
        path = SOUNDS.get(entry["FileName"])
        if entry["LibraryId"] == producer and path:
            raw = open(path, "rb").read()
            modified = datetime.datetime.fromtimestamp(os.path.getmtime(path), datetime.timezone.utc).strftime("%Y-%m-%d %H:%M:%S")
            rows.append(f"{entry['FileName']},{len(raw)},{hashlib.sha256(raw).hexdigest().upper()},{modified},{audio_sha256(path)}")
    return ("\n".join(rows) + "\n").encode()

def pack_zip(folder):
    out = io.BytesIO()
    with zipfile.ZipFile(out, "w", zipfile.ZIP_DEFLATED) as z:
        for d, _, names in os.walk(folder):
            for name in sorted(names):
                z.write(os.path.join(d, name), os.path.relpath(os.path.join(d, name), folder))
    return out.getvalue()

def pack_files(folder):
    return ",".join(sorted(os.path.relpath(os.path.join(d, n), folder).replace(os.sep, "/") for d, _, ns in os.walk(folder) for n in ns))

def api_key():
    store = data("store.json")
    return "key-" + hashlib.sha256(f"{store['username']}:{store['password']}".encode()).hexdigest()[:24]

def envelope(kind, payload=None, error=None):
    return {"type": kind, "data": payload, "errors": {"detail": error} if error else None}

class Handler(BaseHTTPRequestHandler):
    def send(self, status, body, kind="application/json"):
        if not isinstance(body, bytes):
            body = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlsplit(self.path)
        path, query, origin = unquote(url.path), parse_qs(url.query), f"http://127.0.0.1:{self.server.server_port}"
        firmware = data("firmware.json")
        m = re.fullmatch(r"/firmware/(unit|remote)/(\w+)\.(json|hex|bin)", path)
        if path == "/cart/1/get/export-sound-library":
            return self.send(200, data("library.json"))
        if path == "/update/latest.json":
            return self.send(200, dict(data("update.json"), url=origin + "/update/download"))
        if path == "/update/download":
            return self.send(200, f"<html><body>Stand-in download page, version {data('update.json')['version']}</body></html>".encode(), "text/html")
        if m and m[2] in firmware[m[1]]:
            kind, model, ext = m[1], m[2], m[3]
            info = firmware[kind][model]
            file = remote_hex(model, info["firmware"]) if kind == "remote" else unit_bin(model, info["version"])
            if ext == "json":
                url = f"{origin}/firmware/{kind}/{model}.{'hex' if kind == 'remote' else 'bin'}"
                return self.send(200, dict(info, model=model, sha256=hashlib.sha256(file).hexdigest(), url=url))
            if ext == ("hex" if kind == "remote" else "bin"):
                return self.send(200, file, "application/octet-stream")
        producers = sorted({e["LibraryId"] for e in data("library.json")})
        if path == "/checksums/index.json":
            return self.send(200, [f"sndsum{p}1.csv" for p in producers])
        m = re.fullmatch(r"/checksums/sndsum([a-z]+)1\.csv", path)
        if m and m[1] in producers:
            return self.send(200, checksum_csv(m[1]), "text/csv")
        m = re.fullmatch(r"/api/soundpacks(?:/([^/]+)/download)?", path)
        if m:
            if query.get("api_key") != [api_key()]:
                return self.send(401, envelope("error", error="The API key was refused."))
            folders = {p["dlc_id"]: os.path.join(WORK.name, data("store.json")["packs"][p["dlc_id"]]) for p in PURCHASES}
            if m[1] is None:
                packs = [dict(p, file_list=pack_files(folders[p["dlc_id"]])) for p in PURCHASES]
                return self.send(200, envelope("soundpacks", {"soundpacks_collection": packs}))
            if m[1] not in folders:
                return self.send(403, envelope("error", error="This sound pack wasn't purchased."))
            next(p for p in PURCHASES if p["dlc_id"] == m[1])["download_count"] += 1
            return self.send(200, pack_zip(folders[m[1]]), "application/zip")
        self.send(404, envelope("error", error="Not found."))

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":  # HttpClient's JSON content is chunked
            while (size := int(self.rfile.readline().split(b";")[0], 16)) > 0:
                raw += self.rfile.read(size)
                self.rfile.readline()
            self.rfile.readline()
        body = json.loads(raw or b"{}")
        store = data("store.json")
        if self.path == "/api/login":
            if (body.get("username"), body.get("password")) != (store["username"], store["password"]):
                return self.send(401, envelope("error", error="Wrong e-mail address or password."))
            return self.send(200, envelope("account", {"api_key": api_key()}))
        if self.path == "/test/purchases" and body.get("dlc_id") in store["packs"]:
            PURCHASES.append({"invoice_number": f"INV-{len(PURCHASES) + 1:04}", "purchase_date": datetime.date.today().isoformat(),
                              "dlc_id": body["dlc_id"], "download_count": 0})
            return self.send(200, envelope("purchase", PURCHASES[-1]))
        if self.path.startswith("/test/data/"):
            OVERRIDES[self.path[len("/test/data/"):]] = json.dumps(body)
            return self.send(200, {})
        if self.path == "/test/reset":
            OVERRIDES.clear()
            PURCHASES.clear()
            return self.send(200, {})
        self.send(404, envelope("error", error="Not found."))

if __name__ == "__main__":
    args = [a for a in sys.argv[1:] if a != "--stdin"]
    server = ThreadingHTTPServer(("127.0.0.1", int(args[0] if args else os.environ.get("SELSARA_STUB_PORT", 8765))), Handler)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    if "--stdin" in sys.argv:
        threading.Thread(target=lambda: (sys.stdin.read(), server.shutdown()), daemon=True).start()
    print(f"stand-in server on http://127.0.0.1:{server.server_port}", flush=True)
    try:
        server.serve_forever()
    finally:
        WORK.cleanup()
