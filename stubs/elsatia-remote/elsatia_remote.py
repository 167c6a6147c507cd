#!/usr/bin/env python3
"""Stand-in for the Elsatia Remote desktop app's integration channel (ValnoVik stubs/elsatia-remote).

ValnoVik's ElsatiaRemoteIntegrationService opens the named pipe
"Ixtalio.ElsatiaRemote.StorePreview.Integration.v1", writes one JSON command line and reads one
JSON reply line.  Under Mono (and .NET on Unix) a named pipe is the Unix domain socket
<temp folder>/CoreFxPipe_<name>, so this stand-in listens there.  It keeps the app's state
(running, sharing, one viewer session, pending one-click approvals) and acts on the commands the
program sends: status, activate, share, connect, create_connection_ticket, disconnect.  It talks to
no other computer: "connect" records the session it was asked to open.  Python 3 standard library.

Usage: elsatia_remote.py [--version 1.8.4] [--pipe NAME] [--temp DIR]
The temp folder defaults to $TMPDIR or /tmp, the same folder Mono's Path.GetTempPath() uses.
Stops on SIGTERM/SIGINT and removes its socket.
"""
import argparse
import datetime
import json
import os
import re
import secrets
import signal
import socket
import sys
import threading
import uuid

PIPE_NAME = "Ixtalio.ElsatiaRemote.StorePreview.Integration.v1"
MAX_BYTES = 131072
TICKET_LIFETIME = datetime.timedelta(minutes=2)


def now():
    return datetime.datetime.now(datetime.timezone.utc)


def iso(value):
    return value.isoformat().replace("+00:00", "Z") if value else None


def parse_time(text):
    if not text:
        return None
    try:
        return datetime.datetime.fromisoformat(re.sub(r"Z$", "+00:00", re.sub(r"(\.\d{6})\d+", r"\1", text)))
    except ValueError:
        return None


def log(message):
    sys.stdout.write("[elsatia-remote] %s\n" % message)
    sys.stdout.flush()


class RemoteApp(object):
    def __init__(self, version):
        self.lock = threading.Lock()
        self.version = version
        self.window_visible = False
        self.sharing = False
        self.access_code = ""
        self.viewer_connected = False
        self.target = {}
        self.tickets = {}   # request id -> (ticket, expires)

    def status(self):
        pending = [exp for (_, exp) in self.tickets.values() if exp > now()]
        if self.viewer_connected:
            state = "Connected"
        elif self.sharing:
            state = "Sharing"
        else:
            state = "Running"
        return {
            "Product": "Elsatia Remote",
            "Version": self.version,
            "ProcessId": os.getpid(),
            "State": state,
            "WindowVisible": self.window_visible,
            "Sharing": self.sharing,
            "ViewerConnected": self.viewer_connected,
            "TargetName": self.target.get("TargetName", ""),
            "TargetDeviceId": self.target.get("TargetDeviceId", ""),
            "FleetNodeId": self.target.get("FleetNodeId", ""),
            "ServerId": self.target.get("ServerId", ""),
            "ServerName": self.target.get("ServerName", ""),
            "OneClickApprovalPending": bool(pending),
            "OneClickApprovalExpiresUtc": iso(max(pending)) if pending else None,
            "UpdatedUtc": iso(now()),
        }

    def handle(self, command):
        kind = str(command.get("Type") or "")
        with self.lock:
            for rid in [r for r, (_, exp) in self.tickets.items() if exp <= now()]:
                del self.tickets[rid]
            handler = getattr(self, "do_" + kind, None) if re.match(r"^[a-z_]+$", kind) else None
            if handler is None:
                reply = {"Success": False, "Message": "Unknown command '%s'." % kind}
            else:
                reply = handler(command)
            reply.setdefault("ConnectionTicket", "")
            reply.setdefault("ConnectionRequestId", "")
            reply["Status"] = self.status()
            return reply

    def do_status(self, command):
        return {"Success": True, "Message": "Elsatia Remote %s is running." % self.version}

    def do_activate(self, command):
        self.window_visible = True
        return {"Success": True, "Message": "Elsatia Remote is open."}

    def do_share(self, command):
        self.window_visible = True
        if not self.sharing:
            self.sharing = True
            self.access_code = "%06d" % secrets.randbelow(1000000)
        return {"Success": True,
                "Message": "Sharing this computer. Access code: %s %s" % (self.access_code[:3], self.access_code[3:])}

    def do_connect(self, command):
        code = re.sub(r"\D", "", str(command.get("AccessCode") or ""))
        self.window_visible = True
        self.target = {k: str(command.get(k) or "") for k in ("TargetName", "TargetDeviceId", "FleetNodeId", "ServerId", "ServerName")}
        if not code:
            return {"Success": True, "Message": "Ready to connect to %s; enter its access code." % (self.target["TargetName"] or "the other computer")}
        if len(code) != 6:
            return {"Success": False, "Message": "The access code must have six digits."}
        self.viewer_connected = True
        return {"Success": True, "Message": "Connecting to %s with code %s %s." % (self.target["TargetName"] or "the other computer", code[:3], code[3:])}

    def do_disconnect(self, command):
        was = self.viewer_connected or self.sharing
        self.viewer_connected = False
        self.sharing = False
        self.access_code = ""
        self.target = {}
        return {"Success": True, "Message": "Disconnected." if was else "No session was open."}

    def do_create_connection_ticket(self, command):
        raw_id = str(command.get("ConnectionRequestId") or "")
        try:
            request_id = uuid.UUID(raw_id).hex
        except ValueError:
            return {"Success": False, "Message": "The connection request ID is not valid."}
        device = str(command.get("TargetDeviceId") or "").strip()
        if len(device) < 8:
            return {"Success": False, "Message": "The requesting device is not identified."}
        requested = parse_time(command.get("RequestedUtc"))
        if requested is None or requested.tzinfo is None:
            return {"Success": False, "Message": "The request carries no time."}
        age = now() - requested
        if age < datetime.timedelta(minutes=-1) or age > datetime.timedelta(minutes=2):
            return {"Success": False, "Message": "The request is not fresh."}
        if request_id in self.tickets:
            return {"Success": False, "Message": "A ticket was already issued for this request."}
        ticket = "%06d" % secrets.randbelow(1000000)
        expires = now() + TICKET_LIFETIME
        self.tickets[request_id] = (ticket, expires)
        self.sharing = True
        self.target = {k: str(command.get(k) or "") for k in ("TargetName", "TargetDeviceId", "FleetNodeId", "ServerId", "ServerName")}
        log("one-click ticket for %s (%s), request %s" % (self.target["TargetName"], device, request_id))
        return {"Success": True, "Message": "One-click connection ticket issued to %s." % (self.target["TargetName"] or device),
                "ConnectionTicket": ticket, "ConnectionTicketExpiresUtc": iso(expires), "ConnectionRequestId": request_id}


def serve_client(app, conn):
    with conn:
        conn.settimeout(10)
        data = b""
        try:
            while b"\n" not in data and len(data) <= MAX_BYTES:
                chunk = conn.recv(4096)
                if not chunk:
                    break
                data += chunk
        except socket.timeout:
            return
        line = data.split(b"\n", 1)[0].lstrip(b"\xef\xbb\xbf")
        try:
            command = json.loads(line.decode("utf-8"))
            if not isinstance(command, dict):
                raise ValueError("not an object")
        except ValueError:
            return
        reply = app.handle(command)
        log("%s -> %s" % (command.get("Type"), reply.get("Message")))
        try:
            conn.sendall(json.dumps(reply).encode("utf-8") + b"\n")
        except OSError:
            pass


def main():
    parser = argparse.ArgumentParser(description="Elsatia Remote integration pipe stand-in")
    parser.add_argument("--version", default="1.8.4")
    parser.add_argument("--pipe", default=PIPE_NAME)
    parser.add_argument("--temp", default=os.environ.get("TMPDIR") or "/tmp")
    args = parser.parse_args()

    path = os.path.join(args.temp, "CoreFxPipe_" + args.pipe)
    if os.path.exists(path):
        os.unlink(path)
    server = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    server.bind(path)
    os.chmod(path, 0o600)
    server.listen(8)
    app = RemoteApp(args.version)

    def stop(*_):
        try:
            os.unlink(path)
        except OSError:
            pass
        os._exit(0)

    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    log("listening on %s (version %s)" % (path, args.version))
    while True:
        conn, _ = server.accept()
        threading.Thread(target=serve_client, args=(app, conn), daemon=True).start()


if __name__ == "__main__":
    main()
