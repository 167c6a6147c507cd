#!/usr/bin/env python3
"""Stand-in for a home router's NAT-PMP service (ValnoVik stubs/natpmp, RFC 6886).

Listens on UDP 5351 at the gateway address of the stand-in LAN (netns.sh starts it on the
root side of the veth pair) and keeps a port-mapping table:
  opcode 0        external address request: answers the router's public address
  opcode 1 / 2    map UDP / TCP: internal port, suggested external port, lifetime.
                  A new mapping gets the suggested port when no other client holds it, else the
                  next free port (the client is told which); the same client asking again renews
                  its mapping.  Lifetime 0 deletes the client's mapping of that internal port
                  (internal port 0 too: all of the client's mappings of that protocol).
  anything else   result 5 (unsupported opcode); a version other than 0: result 1.
Mappings expire after their lifetime.  The table is written as JSON to the state file on every
change, so the web stand-in's port checker (stubs/web/network.py) can tell what is forwarded.

    python3 natpmp.py --listen 10.77.0.1 [--public-ip 203.0.113.7] [--state FILE]
Environment: NATPMP_STATE (folder of the state file, default /run/valnovik-natpmp).
"""

import argparse
import ipaddress
import json
import os
import socket
import struct
import sys
import threading
import time

START = time.time()


class Router(object):
    def __init__(self, public_ip, state_file):
        self.public_ip = public_ip
        self.state_file = state_file
        self.lock = threading.Lock()
        # (protocol, external port) -> {"client", "internal", "expires"}
        self.mappings = {}

    def epoch(self):
        return int(time.time() - START) & 0xFFFFFFFF

    def expire(self):
        now = time.time()
        gone = [k for k, m in self.mappings.items() if m["expires"] <= now]
        for k in gone:
            del self.mappings[k]
        return bool(gone)

    def save(self):
        rows = [{"protocol": p, "external": e, "internalIp": m["client"], "internalPort": m["internal"],
                 "expiresUtc": int(m["expires"])} for (p, e), m in sorted(self.mappings.items())]
        doc = {"publicIp": self.public_ip, "mappings": rows}
        tmp = self.state_file + ".tmp"
        with open(tmp, "w", encoding="utf-8") as f:
            json.dump(doc, f, indent=2)
        os.replace(tmp, self.state_file)

    def handle(self, data, client):
        if len(data) < 2:
            return None
        version, op = data[0], data[1]
        if version != 0:
            return struct.pack("!BBHI", 0, (op | 0x80) & 0xFF, 1, self.epoch())
        if op == 0 and len(data) == 2:
            return struct.pack("!BBHI4s", 0, 128, 0, self.epoch(), socket.inet_aton(self.public_ip))
        if op not in (1, 2):
            return struct.pack("!BBHI", 0, (op | 0x80) & 0xFF, 5, self.epoch())
        if len(data) != 12:
            return None
        internal, suggested, lifetime = struct.unpack("!HHI", data[4:12])
        protocol = "UDP" if op == 1 else "TCP"
        with self.lock:
            self.expire()
            mine = [(k, m) for k, m in self.mappings.items()
                    if k[0] == protocol and m["client"] == client and (internal == 0 or m["internal"] == internal)]
            if lifetime == 0:
                for k, _ in mine:
                    del self.mappings[k]
                self.save()
                log("%s deleted %s internal port %d (%d mapping(s))" % (client, protocol, internal, len(mine)))
                return struct.pack("!BBHIHHI", 0, op + 128, 0, self.epoch(), internal, 0, 0)
            if internal == 0:
                return struct.pack("!BBHIHHI", 0, op + 128, 2, self.epoch(), internal, 0, 0)
            if mine:
                key, mapping = mine[0]
                external = key[1]
            else:
                external = suggested or internal
                while (protocol, external) in self.mappings:
                    external = external + 1 if external < 65535 else 1024
                key, mapping = (protocol, external), {"client": client, "internal": internal}
            mapping["expires"] = time.time() + lifetime
            self.mappings[key] = mapping
            self.save()
        log("%s mapped %s %d -> %s:%d for %ds" % (client, protocol, external, client, internal, lifetime))
        return struct.pack("!BBHIHHI", 0, op + 128, 0, self.epoch(), internal, external, lifetime)


def log(message):
    sys.stdout.write("[natpmp] %s\n" % message)
    sys.stdout.flush()


def main():
    parser = argparse.ArgumentParser(description="NAT-PMP router stand-in")
    parser.add_argument("--listen", required=True, help="gateway address to listen on")
    parser.add_argument("--public-ip", default="203.0.113.7", help="the router's public address")
    parser.add_argument("--state", default=os.path.join(os.environ.get("NATPMP_STATE") or "/run/valnovik-natpmp", "mappings.json"))
    args = parser.parse_args()
    ipaddress.IPv4Address(args.public_ip)
    os.makedirs(os.path.dirname(args.state), exist_ok=True)
    router = Router(args.public_ip, args.state)
    router.save()
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind((args.listen, 5351))
    log("listening on %s:5351, public address %s, table %s" % (args.listen, args.public_ip, args.state))
    while True:
        data, (host, port) = sock.recvfrom(1024)
        try:
            reply = router.handle(data, host)
        except Exception as error:  # keep serving
            log("bad request from %s: %s" % (host, error))
            continue
        if reply:
            sock.sendto(reply, (host, port))
        with router.lock:
            if router.expire():
                router.save()


if __name__ == "__main__":
    main()
