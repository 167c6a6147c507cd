"""Stand-in for the hosts the per-game tools download from (ValnoVik stubs/web; added for the game
tools, loaded by server.py).  Data: data/gametools.json.

  thunderstore.io        GET api/experimental/package/{ns}/{name}/  the package with its newest
                         version as "latest" (version_number, download_url, dependencies);
                         GET package/download/{ns}/{name}/{version}/  that version's zip (built at
                         start from its files, plus manifest.json).
  umod.org               GET plugins/{Name}.cs  the plugin's source.
  mms.alliedmods.net, sm.alliedmods.net   GET {drop}/{pointer}  the newest build's file name;
                         GET {drop}/{file}  that build's zip.
  api.steampowered.com   POST ISteamRemoteStorage/GetPublishedFileDetails/v1/ (form itemcount,
                         publishedfileids[i]): each item's details with time_updated, result 9 for
                         unknown ids; GET IGameServersService/QueryLoginToken/v1/?key=&login_token=
                         (403 for a key not listed; unknown tokens answer an empty response);
                         POST __workshop {"publishedfileid", "time_updated"} moves an item's
                         update time (tests).
"""

import io
import json
import os
import threading
import zipfile
from urllib.parse import parse_qs

HERE = os.path.dirname(os.path.realpath(__file__))
THUNDERSTORE = "thunderstore.io"
UMOD = "umod.org"
STEAM = "api.steampowered.com"
ZIP_TIME = (2025, 1, 1, 0, 0, 0)


def load():
    with open(os.path.join(HERE, "data", "gametools.json"), "r", encoding="utf-8") as f:
        return json.load(f)


def hosts():
    try:
        return [THUNDERSTORE, UMOD, STEAM] + list(load().get("alliedmods", {}).keys())
    except (OSError, ValueError):
        return [THUNDERSTORE, UMOD, STEAM]


def make_zip(files):
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as z:
        for name in sorted(files):
            info = zipfile.ZipInfo(name, ZIP_TIME)
            info.compress_type = zipfile.ZIP_DEFLATED
            z.writestr(info, files[name])
    return buffer.getvalue()


def version_key(v):
    return [int(p) if p.isdigit() else p for p in v.replace("-", ".").split(".")]


class GameTools(object):
    def __init__(self, web):
        self.web = web
        self.data = load()
        self.lock = threading.Lock()
        self.zips = {}
        for pkg in self.data.get("thunderstore", []):
            for v in pkg["versions"]:
                manifest = {"name": pkg["name"], "version_number": v["version"], "website_url": "",
                            "description": pkg["name"] + " (stand-in)", "dependencies": v.get("dependencies", [])}
                files = dict(v.get("files", {}))
                files["manifest.json"] = json.dumps(manifest, indent=2)
                self.zips[("ts", pkg["namespace"].lower(), pkg["name"].lower(), v["version"])] = make_zip(files)
        for host, entry in self.data.get("alliedmods", {}).items():
            for drop, spec in entry.get("drops", {}).items():
                for build in spec["builds"]:
                    self.zips[("am", host, drop, build["file"])] = make_zip(build["files"])
        self.workshop = dict((w["publishedfileid"], dict(w)) for w in self.data.get("steam", {}).get("workshop", []))

    def routes(self):
        drops = []
        for host, entry in self.data.get("alliedmods", {}).items():
            for drop, spec in entry.get("drops", {}).items():
                drops.append((host, "GET", "/" + drop.replace(".", r"\.") + r"/(?P<file>[^/]+)",
                              lambda r, file, h=host, d=drop, s=spec: self.alliedmods(r, h, d, s, file)))
        return [
            (THUNDERSTORE, "GET", r"/api/experimental/package/(?P<ns>[^/]+)/(?P<name>[^/]+)", self.ts_package),
            (THUNDERSTORE, "GET", r"/package/download/(?P<ns>[^/]+)/(?P<name>[^/]+)/(?P<version>[^/]+)", self.ts_download),
            (UMOD, "GET", r"/plugins/(?P<name>[A-Za-z0-9_]+)\.cs", self.umod),
            (STEAM, "POST", r"/ISteamRemoteStorage/GetPublishedFileDetails/v1", self.published_file_details),
            (STEAM, "GET", r"/IGameServersService/QueryLoginToken/v1", self.query_login_token),
            (STEAM, "POST", r"/__workshop", self.move_workshop_item),
        ] + drops

    def find_package(self, ns, name):
        for pkg in self.data.get("thunderstore", []):
            if pkg["namespace"].lower() == ns.lower() and pkg["name"].lower() == name.lower():
                return pkg
        return None

    def ts_package(self, req, ns, name):
        pkg = self.find_package(ns, name)
        if pkg is None:
            return self.web.error(404, "Not found.")
        versions = sorted(pkg["versions"], key=lambda v: version_key(v["version"]), reverse=True)

        def describe(v):
            return {"namespace": pkg["namespace"], "name": pkg["name"],
                    "full_name": "%s-%s-%s" % (pkg["namespace"], pkg["name"], v["version"]),
                    "version_number": v["version"], "dependencies": v.get("dependencies", []),
                    "download_url": "https://%s/package/download/%s/%s/%s/" % (THUNDERSTORE, pkg["namespace"], pkg["name"], v["version"]),
                    "file_size": len(self.zips[("ts", pkg["namespace"].lower(), pkg["name"].lower(), v["version"])]),
                    "is_active": True}
        return self.web.js(200, {"namespace": pkg["namespace"], "name": pkg["name"],
                                 "full_name": "%s-%s" % (pkg["namespace"], pkg["name"]),
                                 "owner": pkg["namespace"], "package_url": "https://%s/package/%s/%s/" % (THUNDERSTORE, pkg["namespace"], pkg["name"]),
                                 "latest": describe(versions[0])})

    def ts_download(self, req, ns, name, version):
        data = self.zips.get(("ts", ns.lower(), name.lower(), version))
        if data is None:
            return self.web.error(404, "Not found.")
        return self.web.Response(200, data, "application/zip")

    def umod(self, req, name):
        source = self.data.get("umod", {}).get(name)
        if source is None:
            return self.web.error(404, "Plugin not found")
        return self.web.Response(200, source.encode("utf-8"), "text/plain; charset=utf-8")

    def alliedmods(self, req, host, drop, spec, file):
        if file == spec["pointer"]:
            newest = spec["builds"][0]["file"]
            return self.web.Response(200, newest.encode("ascii"), "text/plain")
        data = self.zips.get(("am", host, drop, file))
        if data is None:
            return self.web.error(404, "Not Found")
        return self.web.Response(200, data, "application/zip")

    def published_file_details(self, req):
        form = parse_qs(req.body.decode("utf-8", "replace"))
        try:
            count = int((form.get("itemcount") or ["0"])[0])
        except ValueError:
            count = 0
        if count <= 0:
            return self.web.error(400, "Bad Request")
        details = []
        with self.lock:
            for i in range(count):
                pid = (form.get("publishedfileids[%d]" % i) or [""])[0]
                item = self.workshop.get(pid)
                if item is None:
                    details.append({"publishedfileid": pid, "result": 9})
                else:
                    entry = dict(item)
                    entry["result"] = 1
                    details.append(entry)
        return self.web.js(200, {"response": {"result": 1, "resultcount": len(details), "publishedfiledetails": details}})

    def query_login_token(self, req):
        steam = self.data.get("steam", {})
        key = (req.query.get("key") or [""])[0]
        token = (req.query.get("login_token") or [""])[0]
        if key.upper() not in [k.upper() for k in steam.get("webApiKeys", [])]:
            return self.web.Response(403, b"<html><body>Forbidden: Access is denied. Verify your key= parameter.</body></html>", "text/html")
        for t in steam.get("loginTokens", []):
            if t["token"].upper() == token.upper():
                return self.web.js(200, {"response": {"is_banned": t["is_banned"], "expires": t["expires"],
                                                      "steamid": t["steamid"], "appid": t["appid"]}})
        return self.web.js(200, {"response": {}})

    def move_workshop_item(self, req):
        body = req.json() or {}
        pid = str(body.get("publishedfileid", ""))
        with self.lock:
            if pid not in self.workshop:
                return self.web.error(404, "Not found")
            self.workshop[pid]["time_updated"] = int(body.get("time_updated", 0))
            return self.web.js(200, self.workshop[pid])
