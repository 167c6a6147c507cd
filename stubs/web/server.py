#!/usr/bin/env python3
"""Stand-in for the fixed HTTPS hosts the program calls (ValnoVik stubs/web).

One HTTPS server (Python 3 standard library) on 127.0.0.1:443 answering by Host header and
path from the JSON data files in data/, doing the work on them.  start.sh makes the CA and
certificate, trusts the CA, maps the host names to 127.0.0.1 in /etc/hosts and starts this;
stop.sh stops it.  Run by hand:
    python3 server.py --hosts          print the host names served (start.sh uses it)
    python3 server.py                  serve (needs the certificate from start.sh)
Environment: WEBSTUB_STATE (state folder, default run/ beside this file: certificates,
pid, log, records, built packages), WEBSTUB_PORT (default 443), WEBSTUB_BIND (127.0.0.1).

Hosts and what they do:
  api.relay.example      cloud sign-in stand-in (data/cloud.json).  POST api/account/login/request
                         prints a six-digit code to the log and records it; .../login/verify
                         {email, code, deviceName} returns {accessToken, customerEmail, displayName,
                         expiresUtc}; .../login/reviewer refuses; GET api/account/me (Bearer);
                         POST api/account/logout.  Licence activation always refuses (403), and so
                         do device registration, proof-key bind, device list/delete, pairing codes,
                         server sync and the relay WebSocket, which need a licence.  POST
                         api/desktop-account-recovery/{id}/email logs the reset code and answers
                         {message, maskedEmail, expiresUtc}.
  discord.com            POST api/webhooks/{id}/{token}: checked as Discord does, recorded, 204
                         (200 with the message for ?wait=true); 429 on demand (see /__control).
  piston-meta.mojang.com, launchermeta.mojang.com   mc/game/version_manifest(_v2).json and
                         v1/packages/{sha1}/{id}.json built from data/mojang.json;
  piston-data.mojang.com, launcher.mojang.com      v1/objects/{sha1}/server.jar: a jar built at
                         start from mcjar/Main.java that runs the game server stand-in;
  api.mojang.com         users/profiles/minecraft/{name} from data/mojang.json.
  updates.servermanager.example, updates.example, api3.vendor.example   update manifests from
                         data/updates.json with packages zipped at start (true sha256 and size).
  api.github.com, github.com, objects.githubusercontent.com   releases from data/github.json,
                         assets zipped at start; a file given as {"launcher": flavor} is a .exe
                         built with mcs from exe/Launcher.cs that runs the game server stand-in.
  api.modrinth.com, cdn.modrinth.com, api.curseforge.com, edge.forgecdn.net   mod catalogues
                         from data/mods.json with jars built at start (mods.py).
  api.ipify.org, portchecker.io, and api.steampowered.com's GetServersAtAddress   the public
                         address and the reachability of ports forwarded by the NAT-PMP
                         stand-in (network.py, data/network.json).
  any host               files/<host>/<path> is served as a static file (GET/HEAD), so a host
                         can be added with data alone (start.sh picks up the folder name).
Test endpoints on every host:
  GET /__health                      "ok"
  GET /__records[?kind=K]            JSON array of what was recorded (kinds: discord,
                                     signin-code, recovery-email); DELETE /__records clears.
  POST /__control {"discord429": n, "retryAfter": 0.2}
                                     the next n webhook posts answer 429 {"retry_after", "global"}.
"""

import datetime
import glob
import hashlib
import io
import json
import mimetypes
import os
import re
import secrets
import shutil
import ssl
import subprocess
import sys
import threading
import time
import traceback
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit

sys.path.insert(0, os.path.dirname(os.path.realpath(__file__)))
import gametools  # noqa: E402  (added for the per-game tools)
import mods  # noqa: E402  (added for the mod catalogues)
import network  # noqa: E402  (added for the port-forwarding check)

HERE = os.path.dirname(os.path.realpath(__file__))
DATA = os.path.join(HERE, "data")
FILES = os.path.join(HERE, "files")
STATE = os.path.abspath(os.environ.get("WEBSTUB_STATE") or os.path.join(HERE, "run"))
ZIP_TIME = (2025, 1, 1, 0, 0, 0)

CLOUD = "api.relay.example"
DISCORD = "discord.com"
MOJANG_META = ("piston-meta.mojang.com", "launchermeta.mojang.com")
MOJANG_DATA = ("piston-data.mojang.com", "launcher.mojang.com")
MOJANG_API = "api.mojang.com"
GITHUB_API = "api.github.com"
GITHUB = "github.com"
GITHUB_OBJECTS = "objects.githubusercontent.com"
ASSET_PREFIX = "/github-production-release-asset-2e65be"

LOCK = threading.RLock()


def load(name):
    with open(os.path.join(DATA, name), "r", encoding="utf-8") as f:
        return json.load(f)


def log(message):
    sys.stdout.write("[%s] %s\n" % (datetime.datetime.now().strftime("%Y-%m-%d %H:%M:%S"), message))
    sys.stdout.flush()


def utc(seconds_from_now=0.0):
    t = datetime.datetime.now(datetime.timezone.utc) + datetime.timedelta(seconds=seconds_from_now)
    return t.strftime("%Y-%m-%dT%H:%M:%S.%f")[:-3] + "Z"


def parse_utc(value):
    try:
        return datetime.datetime.strptime(value[:19], "%Y-%m-%dT%H:%M:%S").replace(
            tzinfo=datetime.timezone.utc).timestamp()
    except (TypeError, ValueError):
        return 0.0


def build_zip(files):
    """files: list of (archive name, bytes).  Fixed timestamps, so the hash is stable."""
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        for name, data in sorted(files):
            info = zipfile.ZipInfo(name, ZIP_TIME)
            info.compress_type = zipfile.ZIP_DEFLATED
            info.external_attr = 0o644 << 16
            z.writestr(info, data)
    return buf.getvalue()


def version_key(v):
    parts = re.split(r"[.\-+]", str(v))
    return [(0, int(p), "") if p.isdigit() else (-1, 0, p) for p in parts]


def mask_email(email):
    local, _, domain = email.partition("@")
    if not local or not domain:
        return "the purchase email"
    visible = local[:1] if len(local) <= 2 else local[:2]
    return visible + "*" * max(3, len(local) - len(visible)) + "@" + domain


# ---------------------------------------------------------------------------- requests


class Request(object):
    def __init__(self, method, host, path, query, headers, body):
        self.method = method
        self.host = host
        self.path = path
        self.query = query
        self.headers = headers
        self.body = body

    def json(self):
        try:
            value = json.loads(self.body.decode("utf-8-sig") or "null")
        except ValueError:
            return None
        return value

    def bearer(self):
        auth = self.headers.get("Authorization") or ""
        if auth[:7].lower() == "bearer ":
            return auth[7:].strip()
        return ""


class Response(object):
    def __init__(self, status=200, body=b"", content_type="application/json; charset=utf-8", headers=None):
        self.status = status
        self.body = body if isinstance(body, bytes) else body.encode("utf-8")
        self.content_type = content_type
        self.headers = headers or {}


def js(status, obj, headers=None):
    return Response(status, json.dumps(obj, indent=2), headers=headers)


def empty(status):
    return Response(status, b"", content_type=None)


def error(status, message, **extra):
    body = {"error": message}
    body.update(extra)
    return js(status, body)


# ---------------------------------------------------------------------------- records


def record(kind, **fields):
    entry = {"kind": kind, "time": utc()}
    entry.update(fields)
    with LOCK:
        with open(os.path.join(STATE, "records.jsonl"), "a", encoding="utf-8") as f:
            f.write(json.dumps(entry) + "\n")


def read_records(kind=None):
    path = os.path.join(STATE, "records.jsonl")
    out = []
    with LOCK:
        if os.path.exists(path):
            with open(path, "r", encoding="utf-8") as f:
                for line in f:
                    try:
                        entry = json.loads(line)
                    except ValueError:
                        continue
                    if kind is None or entry.get("kind") == kind:
                        out.append(entry)
    return out


CONTROL = {"discord429": 0, "retryAfter": 0.2}


def h_health(req):
    return Response(200, "ok", "text/plain; charset=utf-8")


def h_records(req):
    if req.method == "DELETE":
        with LOCK:
            open(os.path.join(STATE, "records.jsonl"), "w").close()
        return empty(204)
    return js(200, read_records((req.query.get("kind") or [None])[0]))


def h_control(req):
    body = req.json()
    if not isinstance(body, dict):
        return error(400, "Expected a JSON object.")
    with LOCK:
        if "discord429" in body:
            CONTROL["discord429"] = max(0, int(body["discord429"]))
        if "retryAfter" in body:
            CONTROL["retryAfter"] = float(body["retryAfter"])
        return js(200, dict(CONTROL))


# ---------------------------------------------------------------------------- cloud (sign-in)


class Cloud(object):
    EMAIL = re.compile(r"^[^@\s]+@[^@\s]+\.[^@\s]+$")

    def __init__(self):
        self.cfg = load("cloud.json")
        self.codes = {}
        self.sessions_path = os.path.join(STATE, "sessions.json")
        try:
            with open(self.sessions_path, "r", encoding="utf-8") as f:
                self.sessions = json.load(f)
        except (OSError, ValueError):
            self.sessions = {}

    def save_sessions(self):
        now = time.time()
        self.sessions = dict((k, v) for k, v in self.sessions.items() if v["expires"] > now)
        tmp = self.sessions_path + ".tmp"
        with open(tmp, "w", encoding="utf-8") as f:
            json.dump(self.sessions, f)
        os.replace(tmp, self.sessions_path)

    def display_name(self, email):
        account = self.cfg.get("accounts", {}).get(email.lower()) or {}
        return account.get("displayName") or email.split("@")[0]

    def email_of(self, body):
        if not isinstance(body, dict):
            return None
        email = str((body or {}).get("email") or (body or {}).get("Email") or "").strip()
        return email if self.EMAIL.match(email) else None

    def login_request(self, req):
        email = self.email_of(req.json())
        if not email:
            return error(400, "Enter a valid email address.")
        code = "%06d" % secrets.randbelow(1000000)
        minutes = float(self.cfg.get("codeMinutes", 10))
        with LOCK:
            self.codes[email.lower()] = {"code": code, "expires": time.time() + minutes * 60, "attempts": 0}
        log("SIGN-IN CODE for %s: %s (valid %g minutes)" % (email, code, minutes))
        record("signin-code", email=email, code=code)
        return js(200, {"message": "A sign-in code was sent to %s." % mask_email(email), "expiresUtc": utc(minutes * 60)})

    def login_verify(self, req):
        body = req.json()
        body = body if isinstance(body, dict) else {}
        email = self.email_of(body)
        code = re.sub(r"\D", "", str(body.get("code") or body.get("Code") or ""))
        if not email:
            return error(400, "Enter a valid email address.")
        with LOCK:
            pending = self.codes.get(email.lower())
            if not pending or pending["expires"] < time.time():
                self.codes.pop(email.lower(), None)
                return error(400, "The sign-in code has expired. Request a new code.")
            if not secrets.compare_digest(pending["code"], code):
                pending["attempts"] += 1
                if pending["attempts"] >= int(self.cfg.get("maxCodeAttempts", 5)):
                    self.codes.pop(email.lower(), None)
                return error(401, "The sign-in code is not correct.")
            self.codes.pop(email.lower(), None)
            token = secrets.token_urlsafe(32)
            days = float(self.cfg.get("sessionDays", 30))
            session = {"email": email, "displayName": self.display_name(email), "expires": time.time() + days * 86400,
                       "deviceName": str(body.get("deviceName") or body.get("DeviceName") or "")}
            self.sessions[token] = session
            self.save_sessions()
        log("Signed in %s (device %s)" % (email, session["deviceName"] or "?"))
        return js(200, {"accessToken": token, "customerEmail": email, "displayName": session["displayName"],
                        "expiresUtc": utc(session["expires"] - time.time())})

    def session(self, req):
        token = req.bearer()
        with LOCK:
            s = self.sessions.get(token) if token else None
            if s and s["expires"] <= time.time():
                self.sessions.pop(token, None)
                self.save_sessions()
                s = None
        return token, s

    def me(self, req):
        _, s = self.session(req)
        if not s:
            return error(401, "The account session is missing or has expired.")
        return js(200, {"customerEmail": s["email"], "displayName": s["displayName"],
                        "expiresUtc": utc(s["expires"] - time.time())})

    def logout(self, req):
        token, s = self.session(req)
        if s:
            with LOCK:
                self.sessions.pop(token, None)
                self.save_sessions()
            log("Signed out %s" % s["email"])
        return empty(204)

    def reviewer(self, req):
        return error(403, self.cfg["refusals"]["accessKey"])

    def license_refused(self, req, **_):
        log("Refused %s %s (no licence)" % (req.method, req.path))
        return error(403, self.cfg["refusals"]["license"])

    def device_refused(self, req, **_):
        log("Refused %s %s (no licence)" % (req.method, req.path))
        return error(403, self.cfg["refusals"]["device"])

    def recovery(self, req, device):
        if not req.bearer():
            return error(401, "A device token is required.")
        body = req.json()
        body = body if isinstance(body, dict) else {}
        code = str(body.get("resetCode") or "")
        if not re.match(r"^\d{8}$", code):
            return error(400, "The recovery request needs an eight-digit reset code.")
        usernames = [str(u) for u in (body.get("usernames") or [])]
        expires = str(body.get("expiresUtc") or utc(15 * 60))
        email = self.cfg.get("recoveryEmail") or "owner@example.com"
        log("RECOVERY EMAIL to %s for device %s: reset code %s, accounts %s" % (email, device, code, ", ".join(usernames)))
        record("recovery-email", deviceId=device, email=email, resetCode=code, usernames=usernames,
               requestId=body.get("requestId"), expiresUtc=expires)
        return js(200, {"message": "A recovery email was sent.", "maskedEmail": mask_email(email), "expiresUtc": expires})


# ---------------------------------------------------------------------------- discord


SNOWFLAKE_EPOCH = 1420070400000


def snowflake():
    return str(((int(time.time() * 1000) - SNOWFLAKE_EPOCH) << 22) | secrets.randbelow(1 << 22))


def h_discord_webhook(req, wid, token):
    wait = (req.query.get("wait") or ["false"])[0].lower() == "true"
    with LOCK:
        if CONTROL["discord429"] > 0:
            CONTROL["discord429"] -= 1
            retry = CONTROL["retryAfter"]
            log("Discord webhook %s answered 429 (retry_after %s)" % (wid, retry))
            return js(429, {"message": "You are being rate limited.", "retry_after": retry, "global": False},
                      headers={"Retry-After": str(max(1, int(round(retry)))), "X-RateLimit-Reset-After": str(retry),
                               "X-RateLimit-Scope": "user"})
    body = req.json()
    if not isinstance(body, dict):
        return js(400, {"message": "Cannot send an empty message", "code": 50006})
    content = body.get("content") or ""
    embeds = body.get("embeds") or []
    if not content and not embeds and not body.get("components"):
        return js(400, {"message": "Cannot send an empty message", "code": 50006})
    errors = {}
    if len(content) > 2000:
        errors["content"] = {"_errors": [{"code": "BASE_TYPE_MAX_LENGTH", "message": "Must be 2000 or fewer in length."}]}
    if len(embeds) > 10:
        errors["embeds"] = {"_errors": [{"code": "BASE_TYPE_MAX_LENGTH", "message": "Must be 10 or fewer in length."}]}
    for i, e in enumerate(embeds if isinstance(embeds, list) else []):
        if len(str((e or {}).get("title") or "")) > 256:
            errors.setdefault("embeds", {})[str(i)] = {"title": {"_errors": [{"code": "BASE_TYPE_MAX_LENGTH",
                                                                             "message": "Must be 256 or fewer in length."}]}}
        if len(str((e or {}).get("description") or "")) > 4096:
            errors.setdefault("embeds", {})[str(i)] = {"description": {"_errors": [{"code": "BASE_TYPE_MAX_LENGTH",
                                                                                   "message": "Must be 4096 or fewer in length."}]}}
    if errors:
        return js(400, {"message": "Invalid Form Body", "code": 50035, "errors": errors})
    message_id = snowflake()
    record("discord", webhookId=wid, token=token, path=req.path, messageId=message_id, payload=body)
    log("Discord webhook %s: %s" % (wid, (content or (embeds[0] or {}).get("title") or "embed")[:120]))
    if not wait:
        return empty(204)
    return js(200, {"id": message_id, "type": 0, "content": content, "embeds": embeds, "channel_id": "1000000000000000001",
                    "webhook_id": wid, "author": {"id": wid, "username": body.get("username") or "Webhook", "bot": True},
                    "timestamp": utc(), "attachments": [], "mentions": [], "tts": False, "flags": 0})


# ---------------------------------------------------------------------------- mojang


class Mojang(object):
    def __init__(self):
        self.data = load("mojang.json")
        self.jars = {}          # sha1 -> bytes
        self.version_json = {}  # sha1 -> bytes
        self.entries = []
        self.build()

    def compile_main(self):
        javac = shutil.which("javac")
        if not javac:
            log("WARNING: javac not found; the Mojang stand-in lists no versions")
            return None
        out = os.path.join(STATE, "mcjar")
        if os.path.isdir(out):
            shutil.rmtree(out)
        os.makedirs(out)
        cmd = [javac, "--release", "8", "-nowarn", "-d", out, os.path.join(HERE, "mcjar", "Main.java")]
        result = subprocess.run(cmd, stdout=subprocess.PIPE, stderr=subprocess.STDOUT)
        if result.returncode != 0:
            cmd.remove("--release")
            cmd.remove("8")
            result = subprocess.run(cmd, stdout=subprocess.PIPE, stderr=subprocess.STDOUT)
        if result.returncode != 0:
            log("WARNING: javac failed: %s" % result.stdout.decode("utf-8", "replace"))
            return None
        classes = []
        for path in sorted(glob.glob(os.path.join(out, "*.class"))):
            with open(path, "rb") as f:
                classes.append((os.path.basename(path), f.read()))
        return classes

    def build(self):
        classes = self.compile_main()
        if not classes:
            return
        script = os.path.realpath(os.path.join(HERE, "..", "gameserver", "gameserver.py"))
        for v in self.data.get("versions", []):
            vid = v["id"]
            files = list(classes) + [
                ("META-INF/MANIFEST.MF", b"Manifest-Version: 1.0\r\nMain-Class: Main\r\n\r\n"),
                ("stub/version.txt", (vid + "\n").encode("utf-8")),
                ("stub/gameserver.path", (script + "\n").encode("utf-8")),
                ("version.json", json.dumps({"id": vid, "name": vid, "java_version": v.get("javaMajor", 17)}).encode("utf-8")),
            ]
            # MANIFEST first, as jar tools write it.
            jar = build_zip_ordered(files)
            jar_sha1 = hashlib.sha1(jar).hexdigest()
            self.jars[jar_sha1] = jar
            doc = {
                "id": vid, "type": v.get("type", "release"), "time": v["releaseTime"], "releaseTime": v["releaseTime"],
                "mainClass": "net.minecraft.client.main.Main", "minimumLauncherVersion": 21, "complianceLevel": 1,
                "javaVersion": {"component": "java-runtime-gamma" if v.get("javaMajor", 17) >= 17 else "jre-legacy",
                                "majorVersion": v.get("javaMajor", 17)},
                "downloads": {"server": {"sha1": jar_sha1, "size": len(jar),
                                         "url": "https://piston-data.mojang.com/v1/objects/%s/server.jar" % jar_sha1}},
            }
            raw = json.dumps(doc, indent=2).encode("utf-8")
            doc_sha1 = hashlib.sha1(raw).hexdigest()
            self.version_json[doc_sha1] = raw
            self.entries.append({"id": vid, "type": doc["type"], "time": doc["time"], "releaseTime": doc["releaseTime"],
                                 "sha1": doc_sha1, "complianceLevel": 1,
                                 "url": "https://piston-meta.mojang.com/v1/packages/%s/%s.json" % (doc_sha1, vid)})
            log("Minecraft %s: server.jar sha1 %s, %d bytes" % (vid, jar_sha1, len(jar)))
        self.entries.sort(key=lambda e: e["releaseTime"], reverse=True)

    def manifest(self, req, v2):
        latest = {}
        for kind in ("release", "snapshot"):
            ids = [e["id"] for e in self.entries if e["type"] == kind]
            if ids:
                latest[kind] = ids[0]
        versions = []
        for e in self.entries:
            item = dict(e)
            if not v2:
                item.pop("sha1")
                item.pop("complianceLevel")
            versions.append(item)
        return js(200, {"latest": latest, "versions": versions})

    def package(self, req, sha1, vid):
        raw = self.version_json.get(sha1.lower())
        if raw is None or json.loads(raw.decode("utf-8"))["id"] != vid:
            return error(404, "Not Found")
        return Response(200, raw)

    def jar(self, req, sha1):
        data = self.jars.get(sha1.lower())
        if data is None:
            return error(404, "Not Found")
        return Response(200, data, "application/java-archive")

    def profile(self, req, name):
        if not re.match(r"^[A-Za-z0-9_]{1,16}$", name):
            return js(400, {"path": req.path, "errorMessage": "Invalid username: %s" % name})
        for p in self.data.get("profiles", []):
            if p["name"].lower() == name.lower():
                return js(200, {"id": p["id"], "name": p["name"]})
        return js(404, {"path": req.path, "errorMessage": "Couldn't find any profile with name %s" % name})


def build_zip_ordered(files):
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        for name, data in sorted(files, key=lambda f: (not f[0].startswith("META-INF/"), f[0])):
            info = zipfile.ZipInfo(name, ZIP_TIME)
            info.compress_type = zipfile.ZIP_DEFLATED
            info.external_attr = 0o644 << 16
            z.writestr(info, data)
    return buf.getvalue()


# ---------------------------------------------------------------------------- update feeds


class Updates(object):
    def __init__(self):
        self.data = load("updates.json")
        self.packages = {}   # (host, product, version, fileName) -> bytes
        self.built = {}      # (product, version) -> (fileName, sha256, size, bytes)
        for product, info in self.data.get("products", {}).items():
            for rel in info.get("releases", []):
                pkg = rel.get("package")
                if not pkg:
                    continue
                data = self.zip_from(pkg.get("from") or [])
                self.built[(product, rel["version"])] = (pkg["fileName"], hashlib.sha256(data).hexdigest(), len(data), data)
                log("Update %s %s (%s): %s, %d bytes" % (product, rel["version"], rel.get("channel", "stable"),
                                                         pkg["fileName"], len(data)))

    @staticmethod
    def zip_from(folders):
        for folder in folders:
            root = os.path.normpath(os.path.join(DATA, folder))
            if not os.path.isdir(root):
                continue
            files = []
            for dirpath, _, names in os.walk(root):
                for n in names:
                    full = os.path.join(dirpath, n)
                    with open(full, "rb") as f:
                        files.append((os.path.relpath(full, root).replace(os.sep, "/"), f.read()))
            if files:
                return build_zip(files)
        return build_zip([])

    def feeds(self):
        return self.data.get("feeds", [])

    def manifest(self, req, feed):
        product = feed["product"]
        channel = "beta" if (req.query.get("channel") or ["stable"])[0].strip().lower() == "beta" else "stable"
        releases = self.data.get("products", {}).get(product, {}).get("releases", [])
        if channel == "beta" and not any(r.get("channel", "stable") == "beta" for r in releases):
            return error(404, "No beta channel is published for %s." % product)
        allowed = ("stable", "beta") if channel == "beta" else ("stable",)
        candidates = [r for r in releases if r.get("channel", "stable") in allowed]
        if not candidates:
            return js(200, {"productId": product, "channel": channel, "available": False, "version": "",
                            "publishedAt": "", "releaseNotes": []})
        rel = max(candidates, key=lambda r: version_key(r["version"]))
        body = {"productId": product, "channel": channel, "available": True, "version": rel["version"],
                "publishedAt": rel.get("publishedAt", ""), "minimumAppVersion": rel.get("minimumAppVersion", ""),
                "releaseNotes": rel.get("releaseNotes", [])}
        built = self.built.get((product, rel["version"]))
        if built:
            name, sha, size, _ = built
            body.update({"downloadUrl": "https://%s/downloads/%s/%s/%s" % (req.host, product, rel["version"], quote(name)),
                         "fileName": name, "sha256": sha, "size": size})
        return js(200, body)

    def download(self, req, product, version, name):
        built = self.built.get((product, version))
        if not built or built[0] != name:
            return error(404, "Not Found")
        return Response(200, built[3], "application/zip")


# ---------------------------------------------------------------------------- github


class GitHub(object):
    def __init__(self):
        self.data = load("github.json")
        self.assets = {}   # asset id -> (name, bytes)
        self.releases = {}  # repo lower -> list of release dicts (API form)
        self.launchers = {}  # flavor -> launcher .exe bytes (or None when mcs fails)
        next_id = 100000
        for repo, info in self.data.get("repos", {}).items():
            rels = []
            for r in info.get("releases", []):
                next_id += 1
                rel_id = next_id
                assets = []
                for a in r.get("assets", []):
                    files = [(k, self.launcher(v["launcher"]) if isinstance(v, dict) else v.encode("utf-8"))
                             for k, v in a.get("files", {}).items()]
                    if any(data is None for _, data in files):
                        log("WARNING: GitHub %s %s: no launcher built; the asset %s is left out" % (repo, r["tag"], a["name"]))
                        continue
                    next_id += 1
                    data = build_zip(files)
                    self.assets[next_id] = (a["name"], data)
                    assets.append({
                        "url": "https://api.github.com/repos/%s/releases/assets/%d" % (repo, next_id),
                        "id": next_id, "name": a["name"], "label": "", "content_type": "application/zip",
                        "state": "uploaded", "size": len(data), "digest": "sha256:" + hashlib.sha256(data).hexdigest(),
                        "download_count": 0, "created_at": r["published_at"], "updated_at": r["published_at"],
                        "browser_download_url": "https://github.com/%s/releases/download/%s/%s" % (repo, r["tag"], quote(a["name"])),
                    })
                rels.append({
                    "url": "https://api.github.com/repos/%s/releases/%d" % (repo, rel_id),
                    "html_url": "https://github.com/%s/releases/tag/%s" % (repo, r["tag"]),
                    "id": rel_id, "tag_name": r["tag"], "name": r.get("name") or r["tag"],
                    "draft": bool(r.get("draft")), "prerelease": bool(r.get("prerelease")),
                    "created_at": r["published_at"], "published_at": r["published_at"],
                    "body": r.get("body", ""), "assets": assets,
                })
            rels.sort(key=lambda x: x["published_at"], reverse=True)
            self.releases[repo.lower()] = rels
            log("GitHub %s: %d release(s)" % (repo, len(rels)))

    def launcher(self, flavor):
        """The .exe that exe/Launcher.cs compiles to (mcs) for this flavor of the game server stand-in, or None."""
        if flavor in self.launchers:
            return self.launchers[flavor]
        self.launchers[flavor] = None
        mcs = shutil.which("mcs")
        if not mcs:
            log("WARNING: mcs not found; GitHub assets with a launcher are left out")
            return None
        out = os.path.join(STATE, "launcher", flavor)
        os.makedirs(out, exist_ok=True)
        resources = {"flavor": flavor,
                     "gameserver.path": os.path.realpath(os.path.join(HERE, "..", "gameserver", "gameserver.py"))}
        for name, text in resources.items():
            with open(os.path.join(out, name), "w", encoding="utf-8") as f:
                f.write(text + "\n")
        exe = os.path.join(out, "launcher.exe")
        cmd = [mcs, "-nologo", "-out:" + exe] + ["-resource:%s,%s" % (os.path.join(out, n), n) for n in resources]
        result = subprocess.run(cmd + [os.path.join(HERE, "exe", "Launcher.cs")], stdout=subprocess.PIPE, stderr=subprocess.STDOUT)
        if result.returncode != 0:
            log("WARNING: mcs failed: %s" % result.stdout.decode("utf-8", "replace"))
            return None
        with open(exe, "rb") as f:
            self.launchers[flavor] = f.read()
        return self.launchers[flavor]

    def repo(self, owner, name):
        return self.releases.get(("%s/%s" % (owner, name)).lower())

    def latest_of(self, rels):
        for r in rels:
            if not r["draft"] and not r["prerelease"]:
                return r
        return None

    def api_latest(self, req, owner, name):
        rels = self.repo(owner, name)
        r = self.latest_of(rels or [])
        if r is None:
            return js(404, {"message": "Not Found", "documentation_url": "https://docs.github.com/rest/releases/releases#get-the-latest-release",
                            "status": "404"})
        return js(200, r)

    def api_tag(self, req, owner, name, tag):
        for r in self.repo(owner, name) or []:
            if r["tag_name"] == tag:
                return js(200, r)
        return js(404, {"message": "Not Found", "status": "404"})

    def api_list(self, req, owner, name):
        rels = self.repo(owner, name)
        if rels is None:
            return js(404, {"message": "Not Found", "status": "404"})
        return js(200, rels)

    def download(self, req, owner, name, tag, asset):
        rels = self.repo(owner, name) or []
        if tag is None:
            r = self.latest_of(rels)
        else:
            r = next((x for x in rels if x["tag_name"] == tag), None)
        for a in (r or {}).get("assets", []):
            if a["name"] == asset:
                target = "https://%s%s/%d/%s" % (GITHUB_OBJECTS, ASSET_PREFIX, a["id"], quote(a["name"]))
                return Response(302, "", "text/html; charset=utf-8", headers={"Location": target})
        return Response(404, "Not Found", "text/plain; charset=utf-8")

    def object(self, req, aid, asset):
        item = self.assets.get(int(aid))
        if not item or item[0] != asset:
            return Response(404, "Not Found", "text/plain; charset=utf-8")
        return Response(200, item[1], "application/octet-stream",
                        headers={"Content-Disposition": "attachment; filename=%s" % item[0]})


# ---------------------------------------------------------------------------- routing


def static_file(req):
    if req.method not in ("GET", "HEAD"):
        return None
    root = os.path.realpath(os.path.join(FILES, req.host))
    target = os.path.realpath(os.path.join(root, req.path.lstrip("/")))
    if not target.startswith(root + os.sep) or not os.path.isfile(target):
        return None
    with open(target, "rb") as f:
        data = f.read()
    return Response(200, data, mimetypes.guess_type(target)[0] or "application/octet-stream")


class App(object):
    def __init__(self):
        self.cloud = Cloud()
        self.mojang = Mojang()
        self.updates = Updates()
        self.github = GitHub()
        c, m, g = self.cloud, self.mojang, self.github
        dev = r"api/devices/(?P<device>[^/]+)"
        # (hosts, methods, path pattern, handler)
        self.routes = [
            ("*", "GET", r"/__health", h_health),
            ("*", "GET DELETE", r"/__records", h_records),
            ("*", "POST", r"/__control", h_control),
            (CLOUD, "POST", r"/api/account/login/request", c.login_request),
            (CLOUD, "POST", r"/api/account/login/verify", c.login_verify),
            (CLOUD, "POST", r"/api/account/login/reviewer", c.reviewer),
            (CLOUD, "GET", r"/api/account/me", c.me),
            (CLOUD, "POST", r"/api/account/logout", c.logout),
            (CLOUD, "POST", r"/api/licenses/activate", c.license_refused),
            (CLOUD, "POST", r"/api/account/products/activate", c.license_refused),
            (CLOUD, "POST", r"/api/devices/register", c.device_refused),
            (CLOUD, "GET", r"/api/devices", c.device_refused),
            (CLOUD, "DELETE", "/" + dev, c.device_refused),
            (CLOUD, "POST", "/" + dev + r"/proof-key/bind", c.device_refused),
            (CLOUD, "POST", "/" + dev + r"/pairing-codes", c.device_refused),
            (CLOUD, "POST", "/" + dev + r"/servers/sync", c.device_refused),
            (CLOUD, "GET", r"/relay/devices/(?P<device>[^/]+)/connect", c.device_refused),
            (CLOUD, "POST", r"/api/desktop-account-recovery/(?P<device>[^/]+)/email", c.recovery),
            (DISCORD, "POST", r"/api/(?:v\d+/)?webhooks/(?P<wid>\d+)/(?P<token>[A-Za-z0-9._-]+)", h_discord_webhook),
            (MOJANG_META, "GET", r"/mc/game/version_manifest_v2\.json", lambda r: m.manifest(r, True)),
            (MOJANG_META, "GET", r"/mc/game/version_manifest\.json", lambda r: m.manifest(r, False)),
            (MOJANG_META, "GET", r"/v1/packages/(?P<sha1>[0-9a-fA-F]{40})/(?P<vid>[^/]+)\.json", m.package),
            (MOJANG_DATA, "GET", r"/v1/objects/(?P<sha1>[0-9a-fA-F]{40})/server\.jar", m.jar),
            (MOJANG_API, "GET", r"/users/profiles/minecraft/(?P<name>[^/]+)", m.profile),
            (GITHUB_API, "GET", r"/repos/(?P<owner>[^/]+)/(?P<name>[^/]+)/releases/latest", g.api_latest),
            (GITHUB_API, "GET", r"/repos/(?P<owner>[^/]+)/(?P<name>[^/]+)/releases/tags/(?P<tag>[^/]+)", g.api_tag),
            (GITHUB_API, "GET", r"/repos/(?P<owner>[^/]+)/(?P<name>[^/]+)/releases", g.api_list),
            (GITHUB, "GET", r"/(?P<owner>[^/]+)/(?P<name>[^/]+)/releases/download/(?P<tag>[^/]+)/(?P<asset>[^/]+)", g.download),
            (GITHUB, "GET", r"/(?P<owner>[^/]+)/(?P<name>[^/]+)/releases/latest/download/(?P<asset>[^/]+)",
             lambda r, owner, name, asset: g.download(r, owner, name, None, asset)),
            (GITHUB_OBJECTS, "GET", ASSET_PREFIX + r"/(?P<aid>\d+)/(?P<asset>[^/]+)", g.object),
        ]
        for feed in self.updates.feeds():
            self.routes.append((feed["host"], "GET", re.escape(feed["path"]),
                                lambda r, f=feed: self.updates.manifest(r, f)))
            self.routes.append((feed["host"], "GET", r"/downloads/(?P<product>[^/]+)/(?P<version>[^/]+)/(?P<name>[^/]+)",
                                self.updates.download))
        # Added for the per-game tools: Thunderstore, uMod, AlliedModders, Steam Web API (gametools.py).
        self.routes += gametools.GameTools(sys.modules[__name__]).routes()
        # Added for the mod manager: Modrinth and CurseForge catalogues (mods.py).
        self.routes += mods.Mods(sys.modules[__name__]).routes()
        # Added for the server pages: public address, port check, Steam servers at an address (network.py).
        self.routes += network.Network(sys.modules[__name__]).routes()
        self.compiled = [(h if isinstance(h, tuple) else (h,), meth.split(), re.compile("^" + p + "/?$"), fn)
                         for h, meth, p, fn in self.routes]

    @staticmethod
    def hosts():
        names = set([CLOUD, DISCORD, MOJANG_API, GITHUB_API, GITHUB, GITHUB_OBJECTS] + list(MOJANG_META) + list(MOJANG_DATA))
        names.update(gametools.hosts())
        names.update(mods.hosts())
        names.update(network.hosts())
        try:
            names.update(f["host"] for f in load("updates.json").get("feeds", []))
        except (OSError, ValueError):
            pass
        if os.path.isdir(FILES):
            names.update(d for d in os.listdir(FILES) if os.path.isdir(os.path.join(FILES, d)) and "." in d)
        return sorted(names)

    def handle(self, req):
        path_allowed = False
        for hosts, methods, pattern, fn in self.compiled:
            if "*" not in hosts and req.host not in hosts:
                continue
            m = pattern.match(req.path)
            if not m:
                continue
            path_allowed = True
            method = "GET" if req.method == "HEAD" else req.method
            if method not in methods:
                continue
            return fn(req, **dict((k, unquote(v)) for k, v in m.groupdict().items()))
        found = static_file(req)
        if found:
            return found
        if path_allowed:
            return error(405, "Method Not Allowed")
        return error(404, "Not Found")


APP = None


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "ValnoVikWebStub/1.0"

    def read_body(self):
        if (self.headers.get("Transfer-Encoding") or "").lower() == "chunked":
            data = b""
            while True:
                size_line = self.rfile.readline().strip().split(b";")[0]
                size = int(size_line or b"0", 16)
                if size == 0:
                    while self.rfile.readline().strip():
                        pass
                    return data
                data += self.rfile.read(size)
                self.rfile.readline()
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length > 0 else b""

    def dispatch(self):
        host = (self.headers.get("Host") or "").split(":")[0].strip().lower()
        parts = urlsplit(self.path)
        try:
            body = self.read_body()
            req = Request(self.command, host, parts.path, parse_qs(parts.query), self.headers, body)
            resp = APP.handle(req)
        except Exception:
            log("ERROR handling %s %s%s\n%s" % (self.command, host, self.path, traceback.format_exc()))
            resp = error(500, "Internal stand-in error")
        self.send_response(resp.status)
        if resp.content_type and resp.status != 204:
            self.send_header("Content-Type", resp.content_type)
        for k, v in resp.headers.items():
            self.send_header(k, v)
        if resp.status != 204:
            self.send_header("Content-Length", str(len(resp.body)))
        self.end_headers()
        if self.command != "HEAD" and resp.status != 204:
            self.wfile.write(resp.body)

    do_GET = do_POST = do_PUT = do_DELETE = do_PATCH = do_HEAD = dispatch

    def log_message(self, fmt, *args):
        log("%s %s" % ((self.headers.get("Host") if hasattr(self, "headers") and self.headers else "-"), fmt % args))


class Server(ThreadingHTTPServer):
    """The TLS handshake runs in the connection's own thread, so a stalled client blocks no one."""
    daemon_threads = True
    allow_reuse_address = True
    tls = None

    def finish_request(self, request, client_address):
        try:
            request = self.tls.wrap_socket(request, server_side=True)
        except (ssl.SSLError, OSError) as e:
            log("TLS handshake with %s failed: %s" % (client_address[0], e))
            return
        try:
            self.RequestHandlerClass(request, client_address, self)
        finally:
            try:
                request.close()
            except OSError:
                pass

    def handle_error(self, request, client_address):
        exc = sys.exc_info()[1]
        if isinstance(exc, (ssl.SSLError, ConnectionError)):
            log("Connection error from %s: %s" % (client_address[0], exc))
            return
        super().handle_error(request, client_address)


def main():
    if "--hosts" in sys.argv:
        print("\n".join(App.hosts()))
        return
    global APP
    os.makedirs(STATE, exist_ok=True)
    APP = App()
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(os.path.join(STATE, "server.crt"), os.path.join(STATE, "server.key"))
    port = int(os.environ.get("WEBSTUB_PORT") or 443)
    httpd = Server((os.environ.get("WEBSTUB_BIND") or "127.0.0.1", port), Handler)
    httpd.tls = ctx
    log("Serving %d host(s) on https://%s:%d" % (len(App.hosts()), httpd.server_address[0], port))
    try:
        httpd.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
