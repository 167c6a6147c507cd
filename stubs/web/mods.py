"""Stand-in for the mod catalogues (ValnoVik stubs/web; added for the mod manager, loaded by
server.py).  Data: data/mods.json, a small catalogue of made-up mods whose files are real jars
built at start, so sizes and hashes are true.

  api.modrinth.com       v2/search (query, facets, index, offset, limit), v2/project/{id|slug},
                         v2/projects?ids=[...], v2/project/{id|slug}/version (loaders,
                         game_versions filters), v2/version/{id}, POST v2/version_files
                         {hashes, algorithm} and POST v2/version_files/update {hashes, algorithm,
                         loaders, game_versions}: the version of each known hash, or the newest
                         version of its project that fits the filters.
  cdn.modrinth.com       data/{project}/versions/{version}/{file}: the version's jar.
  api.curseforge.com     v1/mods/search (gameId, classId, searchFilter, modLoaderType,
                         gameVersion, sortField, index, pageSize), v1/mods/{id},
                         v1/mods/{id}/description, v1/mods/{id}/files (modLoaderType,
                         gameVersion), v1/mods/{id}/files/{fileId}.  Every call needs an x-api-key
                         listed in the data (403 otherwise).  A file marked noThirdPartyDownload
                         has downloadUrl null, as CurseForge answers for such mods.
  edge.forgecdn.net      files/{a}/{b}/{fileName}: the file's jar.
"""

import hashlib
import io
import json
import os
import zipfile

HERE = os.path.dirname(os.path.realpath(__file__))
MODRINTH_API = "api.modrinth.com"
MODRINTH_CDN = "cdn.modrinth.com"
CURSEFORGE_API = "api.curseforge.com"
FORGE_CDN = "edge.forgecdn.net"
ZIP_TIME = (2025, 1, 1, 0, 0, 0)
CF_LOADERS = {1: "forge", 4: "fabric", 5: "quilt", 6: "neoforge"}


def load():
    with open(os.path.join(HERE, "data", "mods.json"), "r", encoding="utf-8") as f:
        return json.load(f)


def hosts():
    return [MODRINTH_API, MODRINTH_CDN, CURSEFORGE_API, FORGE_CDN]


def build_jar(slug, version, loaders):
    """A jar whose metadata names the mod and version, so every version hashes differently."""
    files = {"%s/Marker.txt" % slug.replace("-", "_"): "%s %s\n" % (slug, version)}
    if any(l in ("paper", "spigot", "bukkit", "purpur") for l in loaders):
        files["plugin.yml"] = "name: %s\nversion: %s\nmain: %s.Main\n" % (slug, version, slug.replace("-", "_"))
    elif any(l in ("forge", "neoforge") for l in loaders):
        files["META-INF/mods.toml"] = 'modLoader="javafml"\n[[mods]]\nmodId="%s"\nversion="%s"\n' % (slug.replace("-", "_"), version)
    else:
        files["fabric.mod.json"] = json.dumps({"schemaVersion": 1, "id": slug.replace("-", "_"), "version": version})
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as z:
        for name in sorted(files):
            info = zipfile.ZipInfo(name, ZIP_TIME)
            info.compress_type = zipfile.ZIP_DEFLATED
            z.writestr(info, files[name])
    return buffer.getvalue()


def json_list(req, name):
    raw = (req.query.get(name) or [""])[0]
    try:
        value = json.loads(raw) if raw else []
    except ValueError:
        return None
    return value if isinstance(value, list) else None


def arg(req, name, default=""):
    return (req.query.get(name) or [default])[0]


def integer(req, name, default):
    try:
        return int(arg(req, name, str(default)))
    except ValueError:
        return default


class Mods(object):
    def __init__(self, web):
        self.web = web
        data = load()
        self.projects = data.get("modrinth", [])
        self.cf = data.get("curseforge", {})
        self.blobs = {}
        self.by_hash = {}
        for p in self.projects:
            for v in p["versions"]:
                name = "%s-%s.jar" % (p["slug"], v["version_number"])
                blob = build_jar(p["slug"], v["version_number"], v["loaders"])
                self.blobs[(MODRINTH_CDN, p["id"], v["id"], name)] = blob
                v["_file"] = {"hashes": {"sha1": hashlib.sha1(blob).hexdigest(), "sha512": hashlib.sha512(blob).hexdigest()},
                              "url": "https://%s/data/%s/versions/%s/%s" % (MODRINTH_CDN, p["id"], v["id"], name),
                              "filename": name, "primary": True, "size": len(blob), "file_type": None}
                self.by_hash[v["_file"]["hashes"]["sha1"]] = (p, v)
                self.by_hash[v["_file"]["hashes"]["sha512"]] = (p, v)
        for m in self.cf.get("mods", []):
            for f in m["files"]:
                loaders = [g.lower() for g in f["gameVersions"] if not g[:1].isdigit()]
                blob = build_jar(m["slug"], f["displayName"].split()[-1], loaders)
                self.blobs[(FORGE_CDN, f["id"])] = blob
                f["_blob"] = blob

    def routes(self):
        return [
            (MODRINTH_API, "GET", r"/v2/search", self.search),
            (MODRINTH_API, "GET", r"/v2/projects", self.projects_by_ids),
            (MODRINTH_API, "GET", r"/v2/project/(?P<pid>[^/]+)/version", self.project_versions),
            (MODRINTH_API, "GET", r"/v2/project/(?P<pid>[^/]+)", self.project),
            (MODRINTH_API, "GET", r"/v2/version/(?P<vid>[^/]+)", self.version),
            (MODRINTH_API, "POST", r"/v2/version_files", self.version_files),
            (MODRINTH_API, "POST", r"/v2/version_files/update", self.version_files_update),
            (MODRINTH_CDN, "GET", r"/data/(?P<pid>[^/]+)/versions/(?P<vid>[^/]+)/(?P<name>[^/]+)", self.cdn),
            (CURSEFORGE_API, "GET", r"/v1/mods/search", self.cf_search),
            (CURSEFORGE_API, "GET", r"/v1/mods/(?P<mid>\d+)", self.cf_mod),
            (CURSEFORGE_API, "GET", r"/v1/mods/(?P<mid>\d+)/description", self.cf_description),
            (CURSEFORGE_API, "GET", r"/v1/mods/(?P<mid>\d+)/files", self.cf_files),
            (CURSEFORGE_API, "GET", r"/v1/mods/(?P<mid>\d+)/files/(?P<fid>\d+)", self.cf_file),
            (FORGE_CDN, "GET", r"/files/(?P<a>\d+)/(?P<b>\d+)/(?P<name>[^/]+)", self.forge_cdn),
        ]

    # ------------------------------------------------------------------ Modrinth

    def find_project(self, key):
        for p in self.projects:
            if p["id"] == key or p["slug"].lower() == key.lower():
                return p
        return None

    @staticmethod
    def newest_first(versions):
        return sorted(versions, key=lambda v: v["date_published"], reverse=True)

    def version_json(self, p, v):
        return {"id": v["id"], "project_id": p["id"], "name": "%s %s" % (p["title"], v["version_number"]),
                "version_number": v["version_number"], "version_type": v["version_type"], "loaders": v["loaders"],
                "game_versions": v["game_versions"], "date_published": v["date_published"], "status": "listed",
                "featured": False, "downloads": 0, "changelog": "",
                "dependencies": [{"project_id": d.get("project_id"), "version_id": d.get("version_id"), "file_name": None,
                                  "dependency_type": d["dependency_type"]} for d in v.get("dependencies", [])],
                "files": [v["_file"]]}

    def project_json(self, p):
        loaders = sorted(set(l for v in p["versions"] for l in v["loaders"]))
        games = sorted(set(g for v in p["versions"] for g in v["game_versions"]))
        return {"id": p["id"], "slug": p["slug"], "title": p["title"], "description": p["description"], "body": p.get("body", ""),
                "project_type": p["project_type"], "downloads": p["downloads"], "categories": p.get("categories", []),
                "loaders": loaders, "game_versions": games, "versions": [v["id"] for v in p["versions"]],
                "server_side": "required", "client_side": "optional", "team": p["author"]}

    def search(self, req):
        facets = json_list(req, "facets")
        if facets is None:
            return self.web.js(400, {"error": "invalid_input", "description": "facets must be a JSON array of arrays"})
        query = arg(req, "query").strip().lower()
        hits = []
        for p in self.projects:
            values = {"project_type": {p["project_type"]},
                      "categories": set(p.get("categories", [])) | set(l for v in p["versions"] for l in v["loaders"]),
                      "versions": set(g for v in p["versions"] for g in v["game_versions"])}
            # Facets: an AND of OR-groups, each "name:value".
            if not all(any(f.partition(":")[2] in values.get(f.partition(":")[0], set()) for f in group) for group in facets):
                continue
            text = " ".join([p["title"], p["slug"], p["description"]]).lower()
            if query and not all(word in text for word in query.split()):
                continue
            hits.append(p)
        if arg(req, "index", "relevance") == "relevance" and query:
            hits.sort(key=lambda p: (query not in p["title"].lower(), -p["downloads"]))
        else:
            hits.sort(key=lambda p: -p["downloads"])
        offset, limit = max(0, integer(req, "offset", 0)), min(100, max(0, integer(req, "limit", 10)))
        page = hits[offset:offset + limit]
        return self.web.js(200, {"hits": [{"project_id": p["id"], "slug": p["slug"], "title": p["title"], "description": p["description"],
                                           "author": p["author"], "downloads": p["downloads"], "project_type": p["project_type"],
                                           "categories": sorted(self.project_json(p)["loaders"] + p.get("categories", [])),
                                           "versions": self.project_json(p)["game_versions"],
                                           "latest_version": self.newest_first(p["versions"])[0]["id"]} for p in page],
                                 "offset": offset, "limit": limit, "total_hits": len(hits)})

    def projects_by_ids(self, req):
        ids = json_list(req, "ids")
        if ids is None:
            return self.web.js(400, {"error": "invalid_input", "description": "ids must be a JSON array"})
        return self.web.js(200, [self.project_json(p) for p in (self.find_project(str(i)) for i in ids) if p is not None])

    def project(self, req, pid):
        p = self.find_project(pid)
        return self.web.js(200, self.project_json(p)) if p else self.web.js(404, {"error": "not_found", "description": "the requested route does not exist"})

    @staticmethod
    def fits(v, loaders, games):
        return (not loaders or set(loaders) & set(v["loaders"])) and (not games or set(games) & set(v["game_versions"]))

    def project_versions(self, req, pid):
        p = self.find_project(pid)
        loaders, games = json_list(req, "loaders"), json_list(req, "game_versions")
        if p is None:
            return self.web.js(404, {"error": "not_found", "description": "the requested route does not exist"})
        if loaders is None or games is None:
            return self.web.js(400, {"error": "invalid_input", "description": "filters must be JSON arrays"})
        return self.web.js(200, [self.version_json(p, v) for v in self.newest_first(p["versions"]) if self.fits(v, loaders, games)])

    def version(self, req, vid):
        for p in self.projects:
            for v in p["versions"]:
                if v["id"] == vid:
                    return self.web.js(200, self.version_json(p, v))
        return self.web.js(404, {"error": "not_found", "description": "the requested route does not exist"})

    def hashes_of(self, req):
        body = req.json()
        if not isinstance(body, dict) or not isinstance(body.get("hashes"), list) or body.get("algorithm") not in ("sha1", "sha512"):
            return None, None
        return body, [str(h).lower() for h in body["hashes"]]

    def version_files(self, req):
        body, hashes = self.hashes_of(req)
        if body is None:
            return self.web.js(400, {"error": "invalid_input", "description": "hashes and algorithm are required"})
        return self.web.js(200, dict((h, self.version_json(*self.by_hash[h])) for h in hashes if h in self.by_hash))

    def version_files_update(self, req):
        body, hashes = self.hashes_of(req)
        if body is None:
            return self.web.js(400, {"error": "invalid_input", "description": "hashes and algorithm are required"})
        loaders, games = body.get("loaders") or [], body.get("game_versions") or []
        result = {}
        for h in hashes:
            if h not in self.by_hash:
                continue
            p = self.by_hash[h][0]
            newest = [v for v in self.newest_first(p["versions"]) if self.fits(v, loaders, games)]
            if newest:
                result[h] = self.version_json(p, newest[0])
        return self.web.js(200, result)

    def cdn(self, req, pid, vid, name):
        blob = self.blobs.get((MODRINTH_CDN, pid, vid, name))
        return self.web.Response(200, blob, "application/java-archive") if blob else self.web.error(404, "Not Found")

    # ------------------------------------------------------------------ CurseForge

    def cf_refused(self, req):
        key = req.headers.get("x-api-key") or ""
        return None if key in self.cf.get("apiKeys", []) else self.web.Response(403, b"", "text/plain")

    def cf_find(self, mid):
        return next((m for m in self.cf.get("mods", []) if m["id"] == int(mid)), None)

    def cf_file_json(self, m, f):
        blob = f["_blob"]
        url = None if f.get("noThirdPartyDownload") else "https://%s/files/%d/%d/%s" % (FORGE_CDN, f["id"] // 1000, f["id"] % 1000, f["fileName"])
        return {"id": f["id"], "gameId": m["gameId"], "modId": m["id"], "isAvailable": True, "displayName": f["displayName"],
                "fileName": f["fileName"], "releaseType": f["releaseType"], "fileStatus": 4,
                "hashes": [{"value": hashlib.sha1(blob).hexdigest(), "algo": 1}, {"value": hashlib.md5(blob).hexdigest(), "algo": 2}],
                "fileDate": f["fileDate"], "fileLength": len(blob), "downloadCount": 0, "downloadUrl": url,
                "gameVersions": f["gameVersions"],
                "dependencies": [{"modId": d["modId"], "relationType": d["relationType"]} for d in f.get("dependencies", [])]}

    def cf_mod_json(self, m):
        return {"id": m["id"], "gameId": m["gameId"], "name": m["name"], "slug": m["slug"], "summary": m["summary"],
                "links": {"websiteUrl": "https://www.curseforge.com/minecraft/mc-mods/" + m["slug"]},
                "downloadCount": m["downloadCount"], "classId": m["classId"], "authors": m["authors"],
                "latestFiles": [self.cf_file_json(m, f) for f in m["files"]]}

    @staticmethod
    def cf_fits(f, loader_type, game_version):
        versions = [g.lower() for g in f["gameVersions"]]
        return (not loader_type or CF_LOADERS.get(loader_type, "?") in versions) and (not game_version or game_version.lower() in versions)

    def cf_search(self, req):
        refused = self.cf_refused(req)
        if refused:
            return refused
        game, cls = integer(req, "gameId", 0), integer(req, "classId", 0)
        text = arg(req, "searchFilter").strip().lower()
        loader_type, game_version = integer(req, "modLoaderType", 0), arg(req, "gameVersion").strip()
        found = [m for m in self.cf.get("mods", [])
                 if m["gameId"] == game and (not cls or m["classId"] == cls)
                 and (not text or text in (m["name"] + " " + m["summary"]).lower())
                 and any(self.cf_fits(f, loader_type, game_version) for f in m["files"])]
        if integer(req, "sortField", 1) == 4:
            found.sort(key=lambda m: m["name"].lower(), reverse=arg(req, "sortOrder") == "desc")
        else:
            found.sort(key=lambda m: m["downloadCount"], reverse=arg(req, "sortOrder", "desc") == "desc")
        index, size = max(0, integer(req, "index", 0)), min(50, max(1, integer(req, "pageSize", 50)))
        page = found[index:index + size]
        return self.web.js(200, {"data": [self.cf_mod_json(m) for m in page],
                                 "pagination": {"index": index, "pageSize": size, "resultCount": len(page), "totalCount": len(found)}})

    def cf_mod(self, req, mid):
        refused = self.cf_refused(req)
        m = None if refused else self.cf_find(mid)
        return refused or (self.web.js(200, {"data": self.cf_mod_json(m)}) if m else self.web.Response(404, b"", "text/plain"))

    def cf_description(self, req, mid):
        refused = self.cf_refused(req)
        m = None if refused else self.cf_find(mid)
        return refused or (self.web.js(200, {"data": m["description"]}) if m else self.web.Response(404, b"", "text/plain"))

    def cf_files(self, req, mid):
        refused = self.cf_refused(req)
        m = None if refused else self.cf_find(mid)
        if refused or m is None:
            return refused or self.web.Response(404, b"", "text/plain")
        loader_type, game_version = integer(req, "modLoaderType", 0), arg(req, "gameVersion").strip()
        files = sorted((f for f in m["files"] if self.cf_fits(f, loader_type, game_version)), key=lambda f: f["fileDate"], reverse=True)
        index, size = max(0, integer(req, "index", 0)), min(50, max(1, integer(req, "pageSize", 50)))
        page = files[index:index + size]
        return self.web.js(200, {"data": [self.cf_file_json(m, f) for f in page],
                                 "pagination": {"index": index, "pageSize": size, "resultCount": len(page), "totalCount": len(files)}})

    def cf_file(self, req, mid, fid):
        refused = self.cf_refused(req)
        m = None if refused else self.cf_find(mid)
        f = next((f for f in m["files"] if f["id"] == int(fid)), None) if m else None
        return refused or (self.web.js(200, {"data": self.cf_file_json(m, f)}) if f else self.web.Response(404, b"", "text/plain"))

    def forge_cdn(self, req, a, b, name):
        for m in self.cf.get("mods", []):
            for f in m["files"]:
                if f["id"] == int(a) * 1000 + int(b) and f["fileName"] == name and not f.get("noThirdPartyDownload"):
                    return self.web.Response(200, f["_blob"], "application/java-archive")
        return self.web.Response(404, b"", "text/plain")
