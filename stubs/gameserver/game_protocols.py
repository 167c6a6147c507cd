"""Stand-ins for the game protocols other than Source RCON (ValnoVik stubs/gameserver).

Imported by gameserver.py, which calls install(Server).  Each protocol acts on the same player
list and commands as the console and Source RCON:

  srcds server.cfg   source flavor without an RCON password set: rcon_password is read from
                     <game>/cfg/server.cfg (the folder given by -game), as srcds does, or with no
                     -game from game/csgo/cfg/server.cfg, as Counter-Strike 2 does.
  Rust WebRCON       rust flavor: the RCON port (+rcon.port, +rcon.password) takes a WebSocket at
                     ws://host:port/<password>.  A wrong password is refused in the handshake (401).
                     Each text message {"Identifier", "Message", "Name"} is run as a command and
                     answered {"Identifier", "Message", "Type", "Stacktrace"}, after a console echo
                     frame with Identifier -1, as the real server broadcasts its log.  serverinfo
                     (on every channel) answers the server's state as JSON.
  7 Days to Die      sevendays flavor: telnet on TelnetPort when serverconfig.xml (working
  telnet             directory) says TelnetEnabled=true, password TelnetPassword.  Password
                     prompt, "Logon successful.", then one command per line; "exit" ends.
                     Adds gettime ("Day D, HH:MM", a game clock starting at GAMESERVER_GAMETIME or
                     stub-server.json "gameTime", default "Day 1, 08:00", one game minute per
                     real second) and version; "stub-settime Day 7, 22:00" sets the clock.
  Palworld REST      palworld flavor: HTTP on RESTAPIPort when Pal/Saved/Config/WindowsServer (or
                     LinuxServer)/PalWorldSettings.ini has RESTAPIEnabled=True; Basic auth
                     admin:AdminPassword.  /v1/api/info, players, settings, metrics (GET);
                     announce, kick, ban, unban, save, shutdown, stop (POST).
  Satisfactory API   satisfactory flavor: HTTPS POST /api/v1 on the game port (TCP), with a
                     self-signed certificate for localhost and 127.0.0.1 made by openssl in
                     FactoryGame/Certificates/cert_chain.pem (its SHA-256 is printed at start).
                     HealthCheck, PasswordlessLogin (InitialAdmin while unclaimed), ClaimServer,
                     PasswordLogin, QueryServerState, GetServerOptions, GetAdvancedGameSettings,
                     EnumerateSessions, SaveGame, LoadGame, DownloadSaveGame, RunCommand,
                     RenameServer, Shutdown.  Claim state is kept in FactoryGame/Saved/api-state.json.
Python 3 standard library (and the openssl tool for the Satisfactory certificate).
"""

import base64
import datetime
import hashlib
import json
import os
import re
import secrets
import socket
import ssl
import struct
import subprocess
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote

WS_GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"


def install(server_class):
    """Wraps Server.run (extra listeners), Server.execute (7DTD clock, Rust serverinfo) and Server.rcon_client (WebRCON)."""
    run, execute, rcon_client = server_class.run, server_class.execute, server_class.rcon_client

    def run_with_protocols(self):
        if self.cfg["flavor"] == "source" and not self.cfg["rcon_password"]:
            self.cfg["rcon_password"] = source_cfg_password()
        extra = start_listeners(self)
        try:
            return run(self)
        finally:
            for close in extra:
                try:
                    close()
                except OSError:
                    pass

    def execute_with_clock(self, line, source="console"):
        word = line.strip().lstrip("/").split(" ", 1)[0].lower()
        if self.cfg["flavor"] == "sevendays":
            clock = game_clock(self)
            if word == "gettime":
                return clock.text()
            if word == "stub-settime":
                clock.set(line.strip().split(" ", 1)[1] if " " in line.strip() else "")
                return clock.text()
            if word == "version":
                return "Game version: V 1.0 (b333) Compatibility Version: V 1.0"
        if self.cfg["flavor"] == "rust" and word == "serverinfo":
            with self.lock:
                players = len(self.players)
            return json.dumps({"Hostname": self.cfg["name"], "MaxPlayers": self.cfg["max_players"], "Players": players,
                               "Queued": 0, "Joining": 0, "Map": self.cfg["map"],
                               "Uptime": int(time.time() - self.started), "Restarting": False}, indent=2)
        return execute(self, line, source)

    def rcon_with_websocket(self, conn):
        if self.cfg["flavor"] == "rust":
            first = b""
            try:
                conn.settimeout(5)
                while len(first) < 3:
                    peeked = conn.recv(3, socket.MSG_PEEK)
                    if not peeked or peeked == first:
                        time.sleep(0.01)
                    if not peeked:
                        break
                    first = peeked
                conn.settimeout(None)
            except OSError:
                pass
            if first == b"GET":
                return websocket_client(self, conn)
        return rcon_client(self, conn)

    server_class.run = run_with_protocols
    server_class.execute = execute_with_clock
    server_class.rcon_client = rcon_with_websocket


def source_cfg_password():
    """srcds reads rcon_password from <game>/cfg/server.cfg (the folder given by -game); Counter-Strike 2,
    started with no -game, from game/csgo/cfg/server.cfg."""
    args = sys.argv[1:]
    game = args[args.index("-game") + 1] if "-game" in args and args.index("-game") + 1 < len(args) else ""
    try:
        with open(os.path.join(game or os.path.join("game", "csgo"), "cfg", "server.cfg"), "r", encoding="utf-8") as f:
            for line in f:
                m = re.match(r'\s*rcon_password\s+"?([^"\r\n]*)"?', line)
                if m:
                    return m.group(1)
    except OSError:
        pass
    return ""


def start_listeners(server):
    flavor = server.cfg["flavor"]
    if flavor == "sevendays":
        return start_telnet(server)
    if flavor == "palworld":
        return start_palworld(server)
    if flavor == "satisfactory":
        return start_satisfactory(server)
    return []


# ---------------------------------------------------------------------------- Rust WebRCON

def websocket_client(server, conn):
    try:
        request = b""
        while b"\r\n\r\n" not in request:
            chunk = conn.recv(4096)
            if not chunk:
                return
            request += chunk
            if len(request) > 65536:
                return
        head = request.split(b"\r\n\r\n", 1)[0].decode("latin-1").split("\r\n")
        path = head[0].split(" ")[1] if len(head[0].split(" ")) > 1 else "/"
        headers = dict((k.strip().lower(), v.strip()) for k, _, v in (h.partition(":") for h in head[1:]))
        key = headers.get("sec-websocket-key", "")
        if unquote(path.lstrip("/")) != server.cfg["rcon_password"] or not key:
            server.emit("RCON: bad password from a WebRCON client")
            conn.sendall(b"HTTP/1.1 401 Unauthorized\r\nContent-Length: 0\r\nConnection: close\r\n\r\n")
            return
        accept = base64.b64encode(hashlib.sha1((key + WS_GUID).encode("ascii")).digest()).decode("ascii")
        conn.sendall(("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                      "Sec-WebSocket-Accept: %s\r\n\r\n" % accept).encode("ascii"))
        while True:
            frame = ws_read(conn)
            if frame is None:
                return
            opcode, payload = frame
            if opcode == 8:
                ws_send(conn, 8, payload[:2])
                return
            if opcode == 9:
                ws_send(conn, 10, payload)
                continue
            if opcode != 1:
                continue
            try:
                message = json.loads(payload.decode("utf-8"))
                identifier = int(message.get("Identifier", 0))
                command = str(message.get("Message", ""))
            except (ValueError, AttributeError):
                continue
            ws_send(conn, 1, json.dumps({"Message": "[rcon] " + command, "Identifier": -1, "Type": "Generic",
                                         "Stacktrace": ""}).encode("utf-8"))
            reply = server.execute(command, source="rcon")
            ws_send(conn, 1, json.dumps({"Message": reply or "", "Identifier": identifier, "Type": "Generic",
                                         "Stacktrace": ""}).encode("utf-8"))
    except OSError:
        return
    finally:
        try:
            conn.close()
        except OSError:
            pass


def recv_exact(conn, n):
    data = b""
    while len(data) < n:
        chunk = conn.recv(n - len(data))
        if not chunk:
            return None
        data += chunk
    return data


def ws_read(conn):
    """One whole message (continuation frames joined): (opcode, payload), or None at the end."""
    opcode, payload = None, b""
    while True:
        head = recv_exact(conn, 2)
        if head is None:
            return None
        fin, op, masked, length = head[0] & 0x80, head[0] & 0x0F, head[1] & 0x80, head[1] & 0x7F
        if length == 126:
            length = struct.unpack(">H", recv_exact(conn, 2) or b"\0\0")[0]
        elif length == 127:
            length = struct.unpack(">Q", recv_exact(conn, 8) or b"\0" * 8)[0]
        mask = recv_exact(conn, 4) if masked else b"\0\0\0\0"
        data = recv_exact(conn, length) if length else b""
        if mask is None or data is None:
            return None
        data = bytes(b ^ mask[i % 4] for i, b in enumerate(data))
        if op >= 8:
            return op, data
        if op != 0:
            opcode = op
        payload += data
        if fin:
            return opcode, payload


def ws_send(conn, opcode, payload):
    n = len(payload)
    if n < 126:
        head = struct.pack(">BB", 0x80 | opcode, n)
    elif n < 65536:
        head = struct.pack(">BBH", 0x80 | opcode, 126, n)
    else:
        head = struct.pack(">BBQ", 0x80 | opcode, 127, n)
    conn.sendall(head + payload)


# ---------------------------------------------------------------------------- 7 Days to Die

class GameClock(object):
    def __init__(self, text):
        self.lock = threading.Lock()
        self.set(text)

    def set(self, text):
        m = re.search(r"Day\s+(\d+),\s*(\d{1,2}):(\d{2})", text or "")
        day, hour, minute = (int(m.group(1)), int(m.group(2)), int(m.group(3))) if m else (1, 8, 0)
        with self.lock:
            self.base = (day - 1) * 1440 + hour * 60 + minute
            self.since = time.time()

    def text(self):
        with self.lock:
            total = self.base + int(time.time() - self.since)
        return "Day %d, %02d:%02d" % (total // 1440 + 1, total // 60 % 24, total % 60)


def game_clock(server):
    clock = getattr(server, "game_clock", None)
    if clock is None:
        start = os.environ.get("GAMESERVER_GAMETIME") or stub_setting("gameTime") or "Day 1, 08:00"
        clock = server.game_clock = GameClock(start)
    return clock


def stub_setting(key):
    try:
        with open("stub-server.json", "r", encoding="utf-8") as f:
            return (json.load(f) or {}).get(key)
    except (OSError, ValueError):
        return None


def serverconfig():
    values = {}
    try:
        with open("serverconfig.xml", "r", encoding="utf-8-sig") as f:
            text = f.read()
    except OSError:
        return values
    for m in re.finditer(r'<property\s+name="([^"]+)"\s+value="([^"]*)"', text):
        values[m.group(1)] = m.group(2)
    return values


def start_telnet(server):
    cfg = serverconfig()
    if cfg.get("TelnetEnabled", "").lower() != "true":
        return []
    port = int(cfg.get("TelnetPort") or 8081)
    password = cfg.get("TelnetPassword", "")
    sock = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    sock.bind((server.cfg["bind"], port))
    sock.listen(8)
    game_clock(server)

    def accept_loop():
        while not server.stopping.is_set():
            try:
                conn, addr = sock.accept()
            except OSError:
                return
            threading.Thread(target=telnet_client, args=(server, conn, addr, password), daemon=True).start()

    threading.Thread(target=accept_loop, daemon=True).start()
    server.held.add(("tcp", port))
    server.emit("INF Started Telnet on %d" % port)
    return [sock.close]


def telnet_client(server, conn, addr, password):
    buffer = b""

    def read_line():
        nonlocal buffer
        while b"\n" not in buffer:
            chunk = conn.recv(4096)
            if not chunk:
                return None
            buffer += chunk
        line, buffer = buffer.split(b"\n", 1)
        return line.decode("utf-8", "replace").strip("\r\x00 ")

    def send(text):
        conn.sendall(text.replace("\n", "\r\n").encode("utf-8"))

    try:
        if password:
            send("Please enter password:\n")
            while True:
                given = read_line()
                if given is None:
                    return
                if given == password:
                    break
                server.emit("INF Telnet connection from %s:%d: wrong password" % addr)
                send("Password incorrect, please enter password:\n")
        send("Logon successful.\n\n*** Connected with 7DTD server.\n*** Server version: V 1.0 (b333)\n\n"
             "Press 'help' to get a list of all commands. Press 'exit' to end session.\n\n")
        while not server.stopping.is_set():
            line = read_line()
            if line is None or line.lower() == "exit":
                return
            if not line:
                continue
            stamp = datetime.datetime.now().strftime("%Y-%m-%dT%H:%M:%S")
            send("%s %.3f INF Executing command '%s' by Telnet from %s:%d\n" % (stamp, time.time() - server.started, line, addr[0], addr[1]))
            reply = server.execute(line, source="rcon")
            if reply:
                send(reply.rstrip("\n") + "\n")
    except OSError:
        return
    finally:
        try:
            conn.close()
        except OSError:
            pass


# ---------------------------------------------------------------------------- Palworld REST

def palworld_settings():
    for folder in ("WindowsServer", "LinuxServer"):
        path = os.path.join("Pal", "Saved", "Config", folder, "PalWorldSettings.ini")
        try:
            with open(path, "r", encoding="utf-8-sig") as f:
                text = f.read()
        except OSError:
            continue
        m = re.search(r"OptionSettings=\((.*)\)", text)
        options = {}
        if m:
            for key, value in re.findall(r'(\w+)=("[^"]*"|[^,]*)', m.group(1)):
                options[key] = value.strip('"')
        return options
    return {}


def start_palworld(server):
    options = palworld_settings()
    if options.get("RESTAPIEnabled", "").lower() != "true":
        return []
    port = int(options.get("RESTAPIPort") or 8212)
    password = options.get("AdminPassword", "")

    class Rest(BaseHTTPRequestHandler):
        protocol_version = "HTTP/1.1"

        def log_message(self, fmt, *args):
            pass

        def answer(self, status, obj=None):
            body = b"" if obj is None else (obj if isinstance(obj, bytes) else json.dumps(obj).encode("utf-8"))
            self.send_response(status)
            self.send_header("Content-Type", "application/json" if obj is not None and not isinstance(obj, bytes) else "text/plain")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def authorized(self):
            expected = "Basic " + base64.b64encode(("admin:" + password).encode("utf-8")).decode("ascii")
            if password and self.headers.get("Authorization") == expected:
                return True
            self.answer(401, b"Unauthorized")
            return False

        def body(self):
            length = int(self.headers.get("Content-Length") or 0)
            try:
                return json.loads(self.rfile.read(length).decode("utf-8")) if length else {}
            except ValueError:
                return {}

        def do_GET(self):
            if not self.authorized():
                return
            path = self.path.rstrip("/")
            with server.lock:
                players = list(server.players)
            if path == "/v1/api/info":
                return self.answer(200, {"version": "v0.3.11.0", "servername": server.cfg["name"],
                                         "description": "", "worldguid": "0" * 32})
            if path == "/v1/api/players":
                return self.answer(200, {"players": [
                    {"name": p.name, "accountName": p.name, "playerId": "%08X" % (100000000 + p.userid),
                     "userId": "steam_%s" % p.id, "ip": p.ip, "ping": 45.0, "location_x": 0.0, "location_y": 0.0,
                     "level": 1, "building_count": 0} for p in players]})
            if path == "/v1/api/settings":
                return self.answer(200, dict((k, v) for k, v in options.items() if "Password" not in k))
            if path == "/v1/api/metrics":
                return self.answer(200, {"serverfps": 60, "currentplayernum": len(players), "serverframetime": 16.6,
                                         "maxplayernum": server.cfg["max_players"],
                                         "uptime": int(time.time() - server.started), "days": 1})
            return self.answer(404, b"Not Found")

        def do_POST(self):
            if not self.authorized():
                return
            path, data = self.path.rstrip("/"), self.body()
            target = str(data.get("userid") or "")
            message = str(data.get("message") or "")
            if path == "/v1/api/announce":
                if not message:
                    return self.answer(400, b"message is required")
                server.emit("[Server] %s" % message)
                return self.answer(200)
            if path in ("/v1/api/kick", "/v1/api/ban", "/v1/api/unban"):
                if not target:
                    return self.answer(400, b"userid is required")
                word = path.rsplit("/", 1)[1]
                reply = server.execute("%s %s %s" % (word, quote_arg(target), quote_arg(message) if message else ""), source="rcon")
                if reply.startswith(("Player not found", "Nothing changed")):
                    return self.answer(400, reply.encode("utf-8"))
                return self.answer(200)
            if path == "/v1/api/save":
                server.execute("save", source="rcon")
                return self.answer(200)
            if path in ("/v1/api/shutdown", "/v1/api/stop"):
                if message:
                    server.emit("[Server] %s" % message)
                self.answer(200)
                threading.Timer(0.2, lambda: server.shutdown(0)).start()
                return
            return self.answer(404, b"Not Found")

    httpd = ThreadingHTTPServer((server.cfg["bind"], port), Rest)
    httpd.daemon_threads = True
    threading.Thread(target=httpd.serve_forever, daemon=True).start()
    server.emit("REST API is running on %d" % port)
    return [httpd.shutdown, httpd.server_close]


def quote_arg(value):
    return '"%s"' % str(value).replace('"', "'")


# ---------------------------------------------------------------------------- Satisfactory API

def satisfactory_certificate():
    folder = os.path.join("FactoryGame", "Certificates")
    cert, key = os.path.join(folder, "cert_chain.pem"), os.path.join(folder, "private_key.pem")
    if not (os.path.isfile(cert) and os.path.isfile(key)):
        os.makedirs(folder, exist_ok=True)
        subprocess.run(["openssl", "req", "-x509", "-nodes", "-newkey", "rsa:2048", "-sha256", "-days", "365",
                        "-keyout", key, "-out", cert, "-subj", "/CN=localhost",
                        "-addext", "subjectAltName=DNS:localhost,IP:127.0.0.1"],
                       check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    with open(cert, "r", encoding="ascii") as f:
        der = ssl.PEM_cert_to_DER_cert(f.read())
    return cert, key, hashlib.sha256(der).hexdigest().upper()


class SatisfactoryState(object):
    FILE = os.path.join("FactoryGame", "Saved", "api-state.json")
    SAVES = os.path.join("FactoryGame", "Saved", "SaveGames", "server")

    def __init__(self, server):
        self.server = server
        self.lock = threading.Lock()
        self.tokens = {}
        self.state = {"adminPasswordHash": "", "serverName": server.cfg["name"], "session": "Stub Session"}
        try:
            with open(self.FILE, "r", encoding="utf-8") as f:
                self.state.update(json.load(f))
        except (OSError, ValueError):
            pass

    def save_state(self):
        os.makedirs(os.path.dirname(self.FILE), exist_ok=True)
        with open(self.FILE, "w", encoding="utf-8") as f:
            json.dump(self.state, f, indent=2)

    @staticmethod
    def digest(password):
        return hashlib.sha256(password.encode("utf-8")).hexdigest()

    def issue(self, level):
        token = secrets.token_urlsafe(24)
        self.tokens[token] = level
        return token

    def saves(self):
        result = []
        if os.path.isdir(self.SAVES):
            for name in sorted(os.listdir(self.SAVES)):
                if name.endswith(".sav"):
                    path = os.path.join(self.SAVES, name)
                    stamp = datetime.datetime.utcfromtimestamp(os.path.getmtime(path)).strftime("%Y.%m.%d-%H.%M.%S")
                    result.append({"saveName": name[:-4], "saveDateTime": stamp, "playDurationSeconds": 3600,
                                   "sessionName": self.state["session"], "saveVersion": 46, "buildVersion": 365306})
        return result

    def call(self, function, data, level):
        """(status, body): body a dict (JSON), bytes (a file) or None (204)."""
        claimed = bool(self.state["adminPasswordHash"])
        with self.server.lock:
            players = len(self.server.players)
        if function == "HealthCheck":
            return 200, {"data": {"health": "healthy", "serverCustomData": ""}}
        if function == "PasswordlessLogin":
            if data.get("MinimumPrivilegeLevel") == "InitialAdmin" and not claimed:
                return 200, {"data": {"authenticationToken": self.issue("InitialAdmin")}}
            return 403, {"errorCode": "passwordless_login_not_possible", "errorMessage": "Passwordless login is not possible"}
        if function == "PasswordLogin":
            if claimed and self.digest(str(data.get("Password", ""))) == self.state["adminPasswordHash"]:
                return 200, {"data": {"authenticationToken": self.issue("Administrator")}}
            return 401, {"errorCode": "wrong_password", "errorMessage": "Wrong password"}
        if function == "ClaimServer":
            if level != "InitialAdmin" or claimed:
                return 401, {"errorCode": "server_claimed", "errorMessage": "The server is already claimed"}
            self.state["adminPasswordHash"] = self.digest(str(data.get("AdminPassword", "")))
            self.state["serverName"] = str(data.get("ServerName") or self.state["serverName"])
            self.save_state()
            return 200, {"data": {"authenticationToken": self.issue("Administrator")}}
        if level not in ("Administrator", "InitialAdmin"):
            return 401, {"errorCode": "insufficient_scope", "errorMessage": "Needs Administrator privileges"}
        if function == "QueryServerState":
            return 200, {"data": {"serverGameState": {
                "activeSessionName": self.state["session"], "numConnectedPlayers": players,
                "playerLimit": self.server.cfg["max_players"], "techTier": 2, "activeSchematic": "None",
                "gamePhase": "/Script/FactoryGame.FGGamePhase'GP_Project_Assembly_Phase_1'", "isGameRunning": True,
                "totalGameDuration": int(time.time() - self.server.started), "isGamePaused": players == 0,
                "averageTickRate": 30.0, "autoLoadSessionName": self.state["session"]}}}
        if function == "GetServerOptions":
            return 200, {"data": {"serverOptions": {"FG.DSAutoPause": "True", "FG.DSAutoSaveOnDisconnect": "True",
                                                    "FG.AutosaveInterval": "300.0", "FG.NetworkQuality": "3"},
                                  "pendingServerOptions": {}}}
        if function == "GetAdvancedGameSettings":
            return 200, {"data": {"creativeModeEnabled": False, "advancedGameSettings": {
                "FG.GameRules.NoPower": "False", "FG.GameRules.NoBuildCost": "False"}}}
        if function == "EnumerateSessions":
            return 200, {"data": {"sessions": [{"sessionName": self.state["session"], "saveHeaders": self.saves()}],
                                  "currentSessionIndex": 0}}
        if function == "SaveGame":
            name = str(data.get("SaveName") or data.get("SessionName") or "")
            if not re.match(r"^[\w.\- ]{1,64}$", name):
                return 400, {"errorCode": "invalid_save_name", "errorMessage": "Invalid save name"}
            os.makedirs(self.SAVES, exist_ok=True)
            with open(os.path.join(self.SAVES, name + ".sav"), "wb") as f:
                f.write(b"SATISFACTORY-STUB-SAVE\n" + json.dumps({"session": self.state["session"],
                                                                   "players": players}).encode("utf-8"))
            self.server.emit("LogGame: Saved game '%s'" % name)
            return 204, None
        if function in ("LoadGame", "DownloadSaveGame"):
            name = str(data.get("SaveName") or "")
            path = os.path.join(self.SAVES, name + ".sav")
            if not re.match(r"^[\w.\- ]{1,64}$", name) or not os.path.isfile(path):
                return 404, {"errorCode": "save_game_not_found", "errorMessage": "Save game not found"}
            if function == "LoadGame":
                self.server.emit("LogGame: Loading save '%s'" % name)
                return 204, None
            with open(path, "rb") as f:
                return 200, f.read()
        if function == "RunCommand":
            return 200, {"data": {"commandResult": self.server.execute(str(data.get("Command", "")), source="rcon"),
                                  "returnValue": True}}
        if function == "RenameServer":
            self.state["serverName"] = str(data.get("ServerName") or self.state["serverName"])
            self.save_state()
            return 204, None
        if function == "Shutdown":
            threading.Timer(0.2, lambda: self.server.shutdown(0)).start()
            return 204, None
        return 400, {"errorCode": "unknown_function", "errorMessage": "Unknown function %s" % function}


def start_satisfactory(server):
    cert, key, fingerprint = satisfactory_certificate()
    state = SatisfactoryState(server)

    class Api(BaseHTTPRequestHandler):
        protocol_version = "HTTP/1.1"

        def log_message(self, fmt, *args):
            pass

        def do_POST(self):
            if self.path.rstrip("/") != "/api/v1":
                return self.reply(404, {"errorCode": "not_found", "errorMessage": "Not found"})
            length = int(self.headers.get("Content-Length") or 0)
            try:
                envelope = json.loads(self.rfile.read(length).decode("utf-8")) if length else {}
            except ValueError:
                return self.reply(400, {"errorCode": "json_parse_error", "errorMessage": "Invalid JSON"})
            auth = self.headers.get("Authorization") or ""
            level = state.tokens.get(auth[7:]) if auth.startswith("Bearer ") else None
            with state.lock:
                status, body = state.call(str(envelope.get("function", "")), envelope.get("data") or {}, level)
            self.reply(status, body)

        def reply(self, status, body):
            if isinstance(body, bytes):
                data, kind = body, "application/octet-stream"
            else:
                data, kind = (b"" if body is None else json.dumps(body).encode("utf-8")), "application/json;charset=utf-8"
            self.send_response(status)
            if data:
                self.send_header("Content-Type", kind)
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

    httpd = ThreadingHTTPServer((server.cfg["bind"], server.cfg["port"]), Api)
    httpd.daemon_threads = True
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    httpd.socket = context.wrap_socket(httpd.socket, server_side=True)
    threading.Thread(target=httpd.serve_forever, daemon=True).start()
    server.held.add(("tcp", server.cfg["port"]))
    server.emit("LogHttpServer: HTTPS API listening on %d (certificate SHA-256 %s)" % (server.cfg["port"], fingerprint))
    return [httpd.shutdown, httpd.server_close]
