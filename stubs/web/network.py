"""Stand-in for the hosts of the port-forwarding reachability check (ValnoVik stubs/web; added for
the server pages, loaded by server.py).  Data: data/network.json.

  api.ipify.org          GET /  the public address of the stand-in home network (text; JSON
                         with ?format=json).
  portchecker.io         POST api/v1/query {"ip", "ports": [...]}: each TCP port is open when the
                         NAT-PMP router stand-in (stubs/natpmp) forwards it and a connection to the
                         forwarded address succeeds; any other address is not reachable from here.
  api.steampowered.com   GET ISteamApps/GetServersAtAddress/v1/?addr=IP  the servers at that
                         address that Steam's master server would list: the router's forwarded UDP
                         ports whose server answers A2S_INFO.
The router's table is read from $NATPMP_STATE/mappings.json (default /run/valnovik-natpmp).
"""

import json
import os
import socket
import time

HERE = os.path.dirname(os.path.realpath(__file__))
IPIFY = "api.ipify.org"
PORTCHECKER = "portchecker.io"
STEAM = "api.steampowered.com"
A2S_INFO = b"\xff\xff\xff\xffTSource Engine Query\x00"


def load():
    with open(os.path.join(HERE, "data", "network.json"), "r", encoding="utf-8") as f:
        return json.load(f)


def hosts():
    return [IPIFY, PORTCHECKER, STEAM]


class Network(object):
    def __init__(self, web):
        self.web = web
        self.public_ip = load()["publicIp"]
        self.table = os.path.join(os.environ.get("NATPMP_STATE") or "/run/valnovik-natpmp", "mappings.json")

    def routes(self):
        return [
            (IPIFY, "GET", r"/", self.ipify),
            (PORTCHECKER, "POST", r"/api/v1/query", self.port_check),
            (STEAM, "GET", r"/ISteamApps/GetServersAtAddress/v1", self.servers_at_address),
        ]

    def forwarded(self, protocol, port):
        """The router's live mapping of an external port, as (internal ip, internal port)."""
        try:
            with open(self.table, "r", encoding="utf-8") as f:
                doc = json.load(f)
        except (OSError, ValueError):
            return None
        for m in doc.get("mappings", []):
            if m["protocol"] == protocol and m["external"] == port and m["expiresUtc"] > time.time():
                return m["internalIp"], m["internalPort"]
        return None

    def ipify(self, req):
        if (req.query.get("format") or [""])[0] == "json":
            return self.web.js(200, {"ip": self.public_ip})
        return self.web.Response(200, self.public_ip.encode("ascii"), "text/plain")

    def port_check(self, req):
        body = req.json() or {}
        ip = str(body.get("ip", ""))
        ports = body.get("ports")
        if not ip or not isinstance(ports, list) or not all(isinstance(p, int) and 0 < p < 65536 for p in ports):
            return self.web.js(400, {"error": True, "message": "ip and ports (1-65535) are required"})
        check = []
        for port in ports:
            target = self.forwarded("TCP", port) if ip == self.public_ip else None
            is_open = False
            if target:
                try:
                    socket.create_connection(target, timeout=2).close()
                    is_open = True
                except OSError:
                    pass
            check.append({"port": port, "status": is_open})
        self.web.log("port check %s %s -> %s" % (ip, ports, [c["status"] for c in check]))
        return self.web.js(200, {"error": False, "host": ip, "check": check})

    def servers_at_address(self, req):
        addr = (req.query.get("addr") or [""])[0].split(":")[0]
        servers = []
        if addr == self.public_ip:
            try:
                with open(self.table, "r", encoding="utf-8") as f:
                    mappings = json.load(f).get("mappings", [])
            except (OSError, ValueError):
                mappings = []
            for m in mappings:
                if m["protocol"] == "UDP" and m["expiresUtc"] > time.time() and self.answers_a2s(m["internalIp"], m["internalPort"]):
                    servers.append({"addr": "%s:%d" % (addr, m["external"]), "gmsindex": -1, "appid": 0,
                                    "gamedir": "", "region": -1, "secure": True, "lan": False,
                                    "gameport": m["external"], "specport": 0})
        return self.web.js(200, {"response": {"success": True, "servers": servers}})

    @staticmethod
    def answers_a2s(host, port):
        sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        sock.settimeout(1)
        try:
            sock.sendto(A2S_INFO, (host, port))
            data = sock.recv(1400)
            if data[4:5] == b"A":
                sock.sendto(A2S_INFO + data[5:9], (host, port))
                data = sock.recv(1400)
            return data[4:5] == b"I"
        except OSError:
            return False
        finally:
            sock.close()
