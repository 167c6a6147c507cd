#!/usr/bin/env python3
"""Stand-in for a dedicated game server (ValnoVik stubs/gameserver).

Run as a server's executable: the program starts it with the profile's launch
arguments, stdin/stdout piped, working directory = the install folder.  It prints
start-up lines, player join/leave lines, reads console commands on stdin, answers
Source RCON (Valve framing, also used by Minecraft) on the RCON port and A2S_INFO
(with the S2C_CHALLENGE handshake) on the query port, holds the game port with the
protocols that the real server uses on it (and srcds' client port, Project Zomboid's
direct port and Satisfactory's reliable port), keeps a player list that the
commands act on, and exits on stop.  Python 3 standard library only.

Settings (later sources win):
  1. defaults of the flavor
  2. server.properties in the working directory (minecraft flavor only:
     server-port, query.port, enable-rcon, rcon.port, rcon.password, max-players, motd);
     serverconfig.xml's ServerPort (sevendays flavor only)
  3. command-line arguments, read loosely; unknown ones are ignored.  Prefixes -, --, +
     and forms "-port 27015", "-port=27015", "+rcon_password x", "-Port=7777" and ARK
     style "TheIsland?Port=7777?QueryPort=27015?RCONPort=27020?ServerAdminPassword=x"
     are understood.  Keys (case-insensitive): port, server-port, server.port, game_port,
     hostport; queryport, query_port, query.port, server.queryport, sv_queryport;
     rconport, rcon_port, rcon.port, rcon-port; rcon_password, rconpassword, rcon.password,
     rcon-password, serveradminpassword, adminpassword; clientport; reliableport;
     maxplayers, max-players, sv_maxplayers, server.maxplayers, players; hostname, servername, server.hostname, name,
     sessionname, motd; map, server.level; flavor.
  4. stub-server.json in the working directory, keys: flavor, port, queryPort, rconPort,
     rconPassword, maxPlayers, players, serverName, map, exitCode, crashAfter,
     joinFormat, leaveFormat, challenge
  5. environment variables:
     GAMESERVER_FLAVOR        source (default), minecraft, bedrock, rust, ark, ark_ascended,
                              palworld, sevendays, zomboid, valheim, factorio, terraria,
                              satisfactory, conan
     GAMESERVER_PORT          game port (default by flavor, e.g. 27015 / 25565)
     GAMESERVER_QUERY_PORT    UDP port answering A2S_INFO (default: the flavor's rule; ark_ascended,
                              palworld, factorio, terraria and satisfactory have none)
     GAMESERVER_RCON_PORT     TCP RCON port (default by flavor; rust, sevendays, valheim,
                              bedrock, terraria and satisfactory have none, their tools speak
                              other protocols)
     GAMESERVER_RCON_PASSWORD RCON password; empty = no RCON listener
     GAMESERVER_MAX_PLAYERS   max players (default 16)
     GAMESERVER_PLAYERS       initial players, "Name[:id][,Name2[:id2]...]", joined after start
     GAMESERVER_NAME          server name;  GAMESERVER_MAP  map name
     GAMESERVER_EXIT_CODE     exit code of a crash (default 1); set alone, crash at once
     GAMESERVER_CRASH_AFTER   seconds after start-up at which to crash with that code
     GAMESERVER_JOIN_FORMAT / GAMESERVER_LEAVE_FORMAT  override the join/leave line,
                              placeholders {name} {id} {ip} {userid} {steam2}
                              {reason} {clock}
     GAMESERVER_CHALLENGE     0 = answer A2S_INFO without the challenge step (default 1)
     GAMESERVER_BIND          address to listen on (default 127.0.0.1)
     GAMESERVER_STARTUP_DELAY seconds before the ready line (default 0.3)
     GAMESERVER_MC_VERSION, GAMESERVER_EXIT_WITH_PARENT   set by the Minecraft jar stand-in
                              (version shown; exit when the jar's process goes away); the
                              second also by the .exe launcher of stubs/web/exe

Console / RCON commands (case-insensitive, a leading "/" is dropped):
  list, players, status, ListPlayers, ShowPlayers, listplayers, lp, playing
  kick, kickid, KickPlayer, kickuser;  ban, banid, BanPlayer, banuser, "ban add";
  unban, pardon, removeid, UnBanPlayer, unbanuser, "ban remove";
  whitelist add|remove|list, allowlist add|remove|list, AllowPlayerToJoinNoCheck,
  DisallowPlayerToJoinNoCheck, addusertowhitelist, removeuserfromwhitelist;
  say, broadcast, ServerChat, servermsg;  save, save-all, saveworld, writeid,
  server.writecfg;  stop, quit, exit, DoExit, shutdown;  help.
  Test hooks: "stub-join NAME [ID] [IP]", "stub-leave NAME", "stub-crash [CODE]".
The minecraft flavor keeps banned-players.json and whitelist.json in the working
directory as the real server does, and refuses to start until eula.txt says eula=true.
"""

import datetime
import hashlib
import json
import os
import random
import shlex
import signal
import socket
import struct
import sys
import threading
import time
import uuid

STEAM_BASE = 76561197960265728

# Per-flavor behaviour: default ports (and the protocols that the real server listens with on its
# game port), log prefix, start-up lines, join/leave lines, the player-list format and the A2S identity.
FLAVORS = {
    "source": {
        "port": 27015, "listen": "udp", "query": "port", "rcon": "port",
        "prefix": "",
        "event_prefix": "L {date} - {clock}: ",
        "startup": ["Console initialized.", "Network: IP 127.0.0.1, mode MP, dedicated Yes, ports {port} SV / {client} CL",
                    "Initializing Steam libraries for secure Internet server", "Connection to Steam servers successful.",
                    "VAC secure mode is activated."],
        "ready": "Server is hibernating",
        "join": '"{name}<{userid}><{steam2}><>" entered the game',
        "leave": '"{name}<{userid}><{steam2}><>" disconnected (reason "{reason}")',
        "list": "source", "folder": "cstrike", "game": "Counter-Strike: Source", "appid": 240,
    },
    "minecraft": {
        "port": 25565, "listen": "tcp", "query": "port", "rcon": 25575,
        "prefix": "[{clock}] [Server thread/INFO]: ",
        "startup": ["Starting minecraft server version {mcversion}", "Loading properties", "Default game type: SURVIVAL",
                    "Starting Minecraft server on *:{port}", 'Preparing level "world"'],
        "ready": 'Done ({elapsed}s)! For help, type "help"',
        "join": "{name} joined the game",
        "leave": "{name} left the game",
        "list": "minecraft", "folder": "minecraft", "game": "Minecraft", "appid": 0,
    },
    "bedrock": {
        "port": 19132, "listen": "udp", "query": "port", "rcon": None,
        "prefix": "[{date2} {clock}:000 INFO] ",
        "startup": ["Starting Server", "Version: 1.21.2.02", "Level Name: Bedrock level", "IPv4 supported, port: {port}"],
        "ready": "Server started.",
        "join": "Player connected: {name}, xuid: {id}",
        "leave": "Player disconnected: {name}, xuid: {id}",
        "list": "bedrock", "folder": "bedrock", "game": "Minecraft Bedrock", "appid": 0,
    },
    "rust": {
        "port": 28015, "listen": "udp", "query": 28017, "rcon": None,
        "prefix": "",
        "startup": ["Loading Prefab Bundle ", "Initializing 1 entity types", "Server startup complete"],
        "ready": "SteamServer Connected",
        "join": "{ip}:5678/{id}/{name} joined [windows/{id}]",
        "leave": "{ip}:5678/{id}/{name} disconnecting: {reason}",
        "list": "rust", "folder": "rust", "game": "Rust", "appid": 252490,
    },
    "ark": {
        "port": 7777, "listen": "udp", "query": 27015, "rcon": 27020,
        "prefix": "[{ue}][  0]",
        "event_prefix": "[{ue}][  0]{uegame}: ",
        "startup": ["Commandline: TheIsland?listen", "Primal Game Data Took 1.2 seconds"],
        "ready": "Full Startup: 12.3 seconds (BP compile: 0.0 seconds)",
        "join": "{name} [UniqueNetId:{id} Platform:None] joined this ARK!",
        "leave": "{name} [UniqueNetId:{id} Platform:None] left this ARK!",
        "list": "ark", "folder": "ark_survival_evolved", "game": "ARK: Survival Evolved", "appid": 346110,
    },
    "palworld": {
        "port": 8211, "listen": "udp", "query": None, "rcon": 25575,
        "prefix": "[{date2} {clock}] [LOG] ",
        "startup": ["Running Palworld dedicated server on :{port}"],
        "ready": "Game version is v0.3.11.0",
        "join": "{name} joined the server. (User id: steam_{id})",
        "leave": "{name} left the server. (User id: steam_{id})",
        "list": "palworld", "folder": "Pal", "game": "Palworld", "appid": 1623730,
    },
    "sevendays": {
        "port": 26900, "listen": "udp+tcp", "query": "port", "rcon": None,
        "prefix": "{iso} {uptime} ",
        "startup": ["INF Starting server", "INF Loading world", "INF [Steamworks.NET] GameServer.Init successful"],
        "ready": "INF GameServer.LogOn successful",
        "join": "INF PlayerSpawnedInWorld (reason: JoinMultiplayer, position: 0, 60, 0): EntityID={userid}, "
                "PltfmId='Steam_{id}', CrossId='EOS_{userid}', OwnerID='Steam_{id}', PlayerName='{name}', ClientNumber='{userid}'",
        "leave": "INF Player disconnected: EntityID={userid}, PltfmId='Steam_{id}', CrossId='EOS_{userid}', "
                 "OwnerID='Steam_{id}', PlayerName='{name}', ClientNumber='{userid}'",
        "list": "sevendays", "folder": "7DTD", "game": "7 Days To Die", "appid": 251570,
    },
    "zomboid": {
        "port": 16261, "listen": "udp", "query": "port", "rcon": 27015,
        "prefix": "LOG  : General     , {epoch}> ",
        "startup": ["server is listening on port {port}"],
        "ready": "*** SERVER STARTED ***",
        "join": 'ConnectionManager: [fully-connected] "" connection: guid={userid} ip={ip} steam-id={id} '
                'access= username="{name}" connection-type="UDPRakNet"',
        "leave": 'ConnectionManager: [disconnect] "receive-disconnect" connection: guid={userid} ip={ip} '
                 'steam-id={id} access= username="{name}" connection-type="Disconnected"\n'
                 'Disconnected player "{name}" {id}',
        "list": "zomboid", "folder": "zomboid", "game": "Project Zomboid", "appid": 108600,
    },
    "valheim": {
        "port": 2456, "listen": "udp", "query": "port+1", "rcon": None,
        "prefix": "{date3} {clock}: ",
        "startup": ["Valheim version: l-0.218.21", "Starting to load scene:start"],
        "ready": "Game server connected",
        "join": "Got character ZDOID from {name} : {userid}:1",
        "leave": "Destroying abandoned non persistent zdo {userid}:1 owner {userid}",
        "list": "source", "folder": "valheim", "game": "Valheim", "appid": 892970,
    },
    "factorio": {
        "port": 34197, "listen": "udp", "query": None, "rcon": 27015,
        "prefix": "{date} {clock} ",
        "startup": ["Info ServerMultiplayerManager.cpp: Matching server connection resumed"],
        "ready": "Info ServerMultiplayerManager.cpp: changing state from(CreatingGame) to(InGame)",
        "join": "[JOIN] {name} joined the game",
        "leave": "[LEAVE] {name} left the game",
        "list": "factorio", "folder": "factorio", "game": "Factorio", "appid": 427520,
    },
    "terraria": {
        "port": 7777, "listen": "tcp", "query": None, "rcon": None,
        "prefix": "",
        "startup": ["Terraria Server v1.4.4.9", "Resetting game objects 100%", "Listening on port {port}"],
        "ready": "Type 'help' for a list of commands.",
        "join": "{name} has joined.",
        "leave": "{name} has left.",
        "list": "terraria", "folder": "terraria", "game": "Terraria", "appid": 105600,
    },
    "satisfactory": {
        "port": 7777, "listen": "udp+tcp", "query": None, "rcon": None,
        "prefix": "[{date2}-{clock}:000][  0]",
        "startup": ["LogInit: Build: ++FactoryGame+rel-main-1.0.0-CL-365306"],
        "ready": "LogNet: Server is listening on port {port}",
        "join": "LogNet: Join succeeded: {name}",
        "leave": "LogNet: UNetConnection::Close: [UNetConnection] RemoteAddr: {ip}:7777, Name: IpConnection_{userid}, "
                 "Driver: GameNetDriver IpNetDriver_0, IsServer: YES, PC: BP_PlayerController_C_{userid}, UniqueId: {id}",
        "list": "source", "folder": "FactoryGame", "game": "Satisfactory", "appid": 526870,
    },
    "conan": {
        "port": 7777, "listen": "udp", "query": 27015, "rcon": 25575,
        "prefix": "[{ue}][  0]",
        "startup": ["LogInit: Command Line: -log", "LogWorld: Bringing World /Game/Maps/ConanSandbox/ConanSandbox up for play"],
        "ready": "LogGameState: Match State Changed from WaitingToStart to InProgress",
        "join": "LogNet: Join succeeded: {name}",
        "leave": "LogNet: Player disconnected: {name}",
        "list": "source", "folder": "ConanSandbox", "game": "Conan Exiles", "appid": 440900,
    },
}
# ARK: Survival Ascended has no Steam query port.
FLAVORS["ark_ascended"] = dict(FLAVORS["ark"], query=None, game="ARK: Survival Ascended", appid=2430930)

ALIASES = {
    "list": "list", "players": "list", "status": "list", "listplayers": "list", "showplayers": "list",
    "lp": "list", "playing": "list", "playerlist": "list",
    "kick": "kick", "kickid": "kick", "kickplayer": "kick", "kickuser": "kick",
    "ban": "ban", "banid": "ban", "banplayer": "ban", "banuser": "ban", "banip": "ban",
    "unban": "unban", "pardon": "unban", "removeid": "unban", "unbanplayer": "unban", "unbanuser": "unban",
    "whitelist": "whitelist", "allowlist": "whitelist",
    "allowplayertojoinnocheck": "wl_add", "addusertowhitelist": "wl_add",
    "disallowplayertojoinnocheck": "wl_remove", "removeuserfromwhitelist": "wl_remove",
    "say": "say", "broadcast": "say", "serverchat": "say", "servermsg": "say", "announce": "say",
    "save": "save", "save-all": "save", "saveworld": "save", "writeid": "save", "server.writecfg": "save",
    "server.save": "save", "save-on": "save", "save-off": "save",
    "stop": "stop", "quit": "stop", "exit": "stop", "doexit": "stop", "shutdown": "stop",
    "help": "help", "?": "help",
    "stub-join": "stub_join", "stub-leave": "stub_leave", "stub-crash": "stub_crash",
}


class Player(object):
    def __init__(self, name, pid, userid, ip):
        self.name = name
        self.id = pid
        self.userid = userid
        self.ip = ip
        self.joined = time.time()

    def steam2(self):
        try:
            account = int(self.id) - STEAM_BASE
        except ValueError:
            return "STEAM_ID_PENDING"
        if account < 0:
            return "STEAM_ID_LAN"
        return "STEAM_1:%d:%d" % (account & 1, account >> 1)

    def matches(self, target):
        t = target.strip().lower()
        return t == self.name.lower() or t == str(self.userid) or norm_id(t) == str(self.id).lower()


class Server(object):
    def __init__(self, cfg):
        self.cfg = cfg
        self.flavor = FLAVORS[cfg["flavor"]]
        self.lock = threading.RLock()
        self.out_lock = threading.Lock()
        self.players = []
        self.banned = []        # list of {"name", "id", "reason", ...}
        self.whitelist = []     # list of {"name", "id"}
        self.next_userid = 2
        self.started = time.time()
        self.stopping = threading.Event()
        self.exit_code = 0
        self.challenges = {}
        self.held = set()       # (protocol, port) held by the listeners of game_protocols.py

    # ------------------------------------------------------------------ output
    def _fields(self):
        now = datetime.datetime.now()
        return {
            "clock": now.strftime("%H:%M:%S"), "date": now.strftime("%m/%d/%Y"),
            "date2": now.strftime("%Y-%m-%d"), "date3": now.strftime("%m/%d/%Y"),
            "iso": now.strftime("%Y-%m-%dT%H:%M:%S"), "uptime": "%.3f" % (time.time() - self.started),
            "epoch": str(int(time.time() * 1000)),
            "ue": now.strftime("%Y.%m.%d-%H.%M.%S:") + "%03d" % (now.microsecond // 1000),
            "uegame": now.strftime("%Y.%m.%d_%H.%M.%S"),
        }

    def emit(self, text, event=False):
        fields = self._fields()
        prefix = self.flavor["prefix"]
        if event and self.flavor.get("event_prefix"):
            prefix = self.flavor["event_prefix"]
        prefix = prefix.format(**fields)
        with self.out_lock:
            for line in str(text).split("\n"):
                try:
                    sys.stdout.write(prefix + line + "\n")
                    sys.stdout.flush()
                except (BrokenPipeError, ValueError, OSError):
                    pass

    def fmt(self, template, player=None, reason=""):
        values = dict(self._fields())
        values.update({
            "port": self.cfg["port"], "query": self.cfg["query_port"] or "", "rcon": self.cfg["rcon_port"] or "",
            "client": self.cfg["client_port"] or "",
            "name": player.name if player else "", "id": player.id if player else "",
            "userid": player.userid if player else "", "ip": player.ip if player else "",
            "steam2": player.steam2() if player else "", "reason": reason or "Disconnect",
            "elapsed": "%.3f" % (time.time() - self.started), "map": self.cfg["map"],
            "max": self.cfg["max_players"], "servername": self.cfg["name"],
            "mcversion": os.environ.get("GAMESERVER_MC_VERSION") or "1.20.4",
        })
        try:
            return template.format(**values)
        except (KeyError, IndexError, ValueError):
            return template

    # ------------------------------------------------------------------ players
    def find(self, target):
        with self.lock:
            for p in self.players:
                if p.matches(target):
                    return p
        return None

    def make_id(self, name):
        if self.cfg["flavor"] == "minecraft":
            return offline_uuid(name)
        if self.cfg["flavor"] == "bedrock":
            return str(2535400000000000 + int(hashlib.md5(name.encode("utf-8")).hexdigest()[:8], 16) % 100000000)
        return str(76561198000000000 + int(hashlib.md5(name.encode("utf-8")).hexdigest()[:8], 16) % 1000000000)

    def is_banned(self, name, pid):
        with self.lock:
            for b in self.banned:
                bid = norm_id(b.get("id", b.get("uuid", "")))
                if str(b.get("name", "")).lower() == name.lower() or (pid and bid == norm_id(pid)):
                    return True
        return False

    def join(self, name, pid=None, ip="127.0.0.1"):
        pid = pid or self.make_id(name)
        with self.lock:
            if self.find(name):
                return "%s is already connected" % name
            if self.is_banned(name, pid):
                self.emit("Disconnecting %s: You are banned from this server." % name)
                return "%s is banned" % name
            if len(self.players) >= self.cfg["max_players"]:
                self.emit("Disconnecting %s: Server is full" % name)
                return "Server is full"
            p = Player(name, pid, self.next_userid, ip)
            self.next_userid += 1
            self.players.append(p)
        self.emit(self.fmt(self.cfg["join_format"] or self.flavor["join"], p), event=True)
        return "%s joined" % name

    def leave(self, player, reason="Disconnect"):
        with self.lock:
            if player in self.players:
                self.players.remove(player)
            else:
                return
        self.emit(self.fmt(self.cfg["leave_format"] or self.flavor["leave"], player, reason), event=True)

    # ------------------------------------------------------------------ list formats
    def list_text(self):
        with self.lock:
            ps = list(self.players)
        kind = self.flavor["list"]
        mx = self.cfg["max_players"]
        if kind == "minecraft":
            return "There are %d of a max of %d players online: %s" % (len(ps), mx, ", ".join(p.name for p in ps))
        if kind == "bedrock":
            return "There are %d/%d players online:\n%s" % (len(ps), mx, ", ".join(p.name for p in ps))
        if kind == "ark":
            if not ps:
                return "No Players Connected"
            return "\n".join("%d. %s, %s" % (i, p.name, p.id) for i, p in enumerate(ps))
        if kind == "palworld":
            return "name,playeruid,steamid\n" + "".join("%s,%d,%s\n" % (p.name, 100000000 + p.userid, p.id) for p in ps)
        if kind == "sevendays":
            lines = ["%d. id=%d, %s, pos=(0.0, 60.0, 0.0), rot=(0.0, 0.0, 0.0), remote=True, health=100, deaths=0, "
                     "zombies=0, players=0, score=0, level=1, pltfmid=Steam_%s, crossid=EOS_%d, ip=%s, ping=45"
                     % (i + 1, p.userid, p.name, p.id, p.userid, p.ip) for i, p in enumerate(ps)]
            return "\n".join(lines + ["Total of %d in the game" % len(ps)])
        if kind == "zomboid":
            return "Players connected (%d): \n%s" % (len(ps), "".join("-%s\n" % p.name for p in ps))
        if kind == "factorio":
            return "Online players (%d):\n%s" % (len(ps), "\n".join("  %s (online)" % p.name for p in ps))
        if kind == "terraria":
            if not ps:
                return "No players connected."
            return "\n".join("%s (%s:7778)" % (p.name, p.ip) for p in ps) + "\n%d player%s connected." % (
                len(ps), "" if len(ps) == 1 else "s")
        if kind == "rust":
            rows = ["hostname: %s" % self.cfg["name"], "version : 2560 secure (secure mode enabled, connected to Steam3)",
                    "map     : %s" % self.cfg["map"],
                    "players : %d (%d max) (0 queued) (0 joining)" % (len(ps), mx), "",
                    "id                name              ping connected addr                 owner violation kicks"]
            for p in ps:
                rows.append('%s "%s" 45 %ds %s:5678 0.0 0' % (p.id, p.name, int(time.time() - p.joined), p.ip))
            return "\n".join(rows)
        rows = ["hostname: %s" % self.cfg["name"], "version : 1.38.8.1/13881 1575/8853 secure  [G:1:1234567]",
                "udp/ip  : 127.0.0.1:%d  (public ip: 127.0.0.1)" % self.cfg["port"], "os      :  Linux",
                "type    :  community dedicated", "map     : %s" % self.cfg["map"],
                "players : %d humans, 0 bots (%d/0 max) (not hibernating)" % (len(ps), mx), "",
                "# userid name uniqueid connected ping loss state rate adr"]
        for p in ps:
            secs = int(time.time() - p.joined)
            rows.append('#%7d "%s" %s %02d:%02d 45 0 active 196608 %s:27005'
                        % (p.userid, p.name, p.steam2(), secs // 60, secs % 60, p.ip))
        rows.append("#end")
        return "\n".join(rows)

    # ------------------------------------------------------------------ minecraft list files
    def mc_file(self, name):
        return os.path.join(os.getcwd(), name)

    def mc_load(self):
        for attr, fname in (("banned", "banned-players.json"), ("whitelist", "whitelist.json")):
            try:
                with open(self.mc_file(fname), "r", encoding="utf-8") as f:
                    data = json.load(f)
                if isinstance(data, list):
                    setattr(self, attr, [d for d in data if isinstance(d, dict)])
            except (OSError, ValueError):
                pass

    def mc_save(self):
        if self.cfg["flavor"] != "minecraft":
            return
        for attr, fname in (("banned", "banned-players.json"), ("whitelist", "whitelist.json")):
            try:
                with open(self.mc_file(fname), "w", encoding="utf-8") as f:
                    json.dump(getattr(self, attr), f, indent=2)
            except OSError as e:
                self.emit("Failed to save %s: %s" % (fname, e))

    # ------------------------------------------------------------------ commands
    def execute(self, line, source="console"):
        line = line.strip()
        if line.startswith("/"):
            line = line[1:]
        if not line:
            return ""
        try:
            tokens = shlex.split(line)
        except ValueError:
            tokens = line.split()
        if not tokens:
            return ""
        word = tokens[0].lower()
        args = tokens[1:]
        action = ALIASES.get(word)
        if word == "ban" and args and args[0].lower() in ("add", "remove", "list"):
            sub = args.pop(0).lower()
            action = {"add": "ban", "remove": "unban", "list": "banlist"}[sub]
            if sub == "add" and len(args) >= 3 and args[1].isdigit():
                # 7 Days to Die: ban add <id> <amount> <unit> [reason]
                args = [args[0]] + args[3:]
        if action is None:
            if self.cfg["flavor"] == "minecraft":
                return "Unknown or incomplete command, see below for error\n%s<--[HERE]" % line
            return 'Unknown command "%s"' % tokens[0]
        return getattr(self, "cmd_" + action)(word, args, source)

    def _reason(self, args, default):
        rest = [a for a in args if a not in ("-r", "kick")]
        return " ".join(rest).strip() or default

    def cmd_list(self, word, args, source):
        return self.list_text()

    def cmd_help(self, word, args, source):
        return "Commands: " + ", ".join(sorted(set(k for k in ALIASES if not k.startswith("stub-"))))

    def cmd_kick(self, word, args, source):
        if not args:
            return "Usage: %s <player> [reason]" % word
        target = args[0]
        reason = self._reason(args[1:], "Kicked by an operator.")
        p = self.find(target)
        if p is None:
            return "No player was found" if self.cfg["flavor"] == "minecraft" else "Player not found: %s" % target
        self.leave(p, "Kicked: " + reason)
        return "Kicked %s: %s" % (p.name, reason)

    def cmd_ban(self, word, args, source):
        if not args:
            return "Usage: %s <player> [reason]" % word
        # Source "banid <minutes> <id> [kick]": the first number is the duration.
        if word == "banid" and len(args) >= 2 and args[0].isdigit() and len(args[0]) < 9:
            args = args[1:]
        target = args[0]
        reason = self._reason(args[1:], "Banned by an operator.")
        p = self.find(target)
        name = p.name if p else target
        pid = p.id if p else (norm_id(target) if norm_id(target).isdigit() else "")
        if self.cfg["flavor"] == "minecraft" and not pid:
            pid = offline_uuid(name)
        with self.lock:
            if self.is_banned(name, pid):
                return "Nothing changed. The player is already banned"
            self.banned.append({"uuid" if self.cfg["flavor"] == "minecraft" else "id": pid, "name": name,
                                "created": datetime.datetime.now().strftime("%Y-%m-%d %H:%M:%S +0000"),
                                "source": "Rcon" if source == "rcon" else "Server", "expires": "forever",
                                "reason": reason})
            self.mc_save()
        if p:
            self.leave(p, "Banned: " + reason)
        return "Banned %s: %s" % (name, reason)

    def cmd_unban(self, word, args, source):
        if not args:
            return "Usage: %s <player>" % word
        target = norm_id(args[0])
        with self.lock:
            before = len(self.banned)
            self.banned = [b for b in self.banned
                           if target not in (str(b.get("name", "")).lower(), norm_id(b.get("id", b.get("uuid", ""))))]
            changed = len(self.banned) != before
            if changed:
                self.mc_save()
        if not changed:
            return "Nothing changed. The player isn't banned"
        return "Unbanned %s" % args[0]

    def cmd_banlist(self, word, args, source):
        with self.lock:
            names = [b.get("name", "") for b in self.banned]
        return "There are %d ban(s): %s" % (len(names), ", ".join(names))

    def cmd_whitelist(self, word, args, source):
        sub = args[0].lower() if args else "list"
        if sub in ("add", "remove") and len(args) >= 2:
            return (self.cmd_wl_add if sub == "add" else self.cmd_wl_remove)(word, args[1:], source)
        if sub == "list":
            with self.lock:
                names = [w.get("name", "") for w in self.whitelist]
            if not names:
                return "There are no whitelisted players"
            return "There are %d whitelisted player(s): %s" % (len(names), ", ".join(names))
        if sub in ("on", "off", "reload"):
            return {"on": "Whitelist is now turned on", "off": "Whitelist is now turned off",
                    "reload": "Reloaded the whitelist"}[sub]
        return "Usage: %s add|remove|list <player>" % word

    def cmd_wl_add(self, word, args, source):
        if not args:
            return "Usage: %s <player>" % word
        name = args[0]
        with self.lock:
            if any(w.get("name", "").lower() == name.lower() for w in self.whitelist):
                return "Player is already whitelisted"
            entry = {"uuid": offline_uuid(name)} if self.cfg["flavor"] == "minecraft" else {}
            entry["name"] = name
            self.whitelist.append(entry)
            self.mc_save()
        return "Added %s to the whitelist" % name

    def cmd_wl_remove(self, word, args, source):
        if not args:
            return "Usage: %s <player>" % word
        name = args[0]
        with self.lock:
            before = len(self.whitelist)
            self.whitelist = [w for w in self.whitelist if w.get("name", "").lower() != name.lower()]
            if len(self.whitelist) == before:
                return "Player is not whitelisted"
            self.mc_save()
        return "Removed %s from the whitelist" % name

    def cmd_say(self, word, args, source):
        message = " ".join(args)
        self.emit("[Server] %s" % message)
        return "[Server] %s" % message if source == "rcon" else ""

    def cmd_save(self, word, args, source):
        if word == "save-off":
            return "Automatic saving is now disabled"
        if word == "save-on":
            return "Automatic saving is now enabled"
        if self.cfg["flavor"] == "minecraft":
            self.emit("Saving the game (this may take a moment!)")
            return "Saved the game"
        self.emit("World saved")
        return "World saved"

    def cmd_stop(self, word, args, source):
        message = "Stopping the server" if self.cfg["flavor"] == "minecraft" else "Server shutting down"
        self.emit(message)
        self.shutdown(0)
        return message if source == "rcon" else ""

    def cmd_stub_join(self, word, args, source):
        if not args:
            return "Usage: stub-join NAME [ID] [IP]"
        return self.join(args[0], args[1] if len(args) > 1 else None, args[2] if len(args) > 2 else "127.0.0.1")

    def cmd_stub_leave(self, word, args, source):
        p = self.find(args[0]) if args else None
        if p is None:
            return "Player not found"
        self.leave(p, "Disconnect by user.")
        return "%s left" % p.name

    def cmd_stub_crash(self, word, args, source):
        code = int(args[0]) if args and args[0].lstrip("-").isdigit() else self.cfg["exit_code"]
        self.crash(code)
        return ""

    # ------------------------------------------------------------------ lifecycle
    def shutdown(self, code):
        if self.stopping.is_set():
            return
        self.exit_code = code
        with self.lock:
            for p in list(self.players):
                self.leave(p, "Server shutting down")
        if code == 0:
            self.mc_save()
        self.stopping.set()

    def crash(self, code):
        self.emit("FATAL ERROR: the server stopped unexpectedly (stub crash, exit code %d)" % code)
        self.exit_code = code
        self.stopping.set()

    # ------------------------------------------------------------------ RCON (Valve framing)
    def rcon_loop(self, sock):
        while not self.stopping.is_set():
            try:
                conn, _ = sock.accept()
            except OSError:
                return
            threading.Thread(target=self.rcon_client, args=(conn,), daemon=True).start()

    def rcon_client(self, conn):
        mc = self.cfg["flavor"] == "minecraft"
        authed = False
        try:
            while True:
                head = read_exact(conn, 4)
                if head is None:
                    return
                size = struct.unpack("<i", head)[0]
                if size < 10 or size > 4106:
                    return
                data = read_exact(conn, size)
                if data is None:
                    return
                rid, rtype = struct.unpack("<ii", data[:8])
                body = data[8:].split(b"\x00", 1)[0].decode("utf-8", "replace")
                if rtype == 3:
                    authed = body == self.cfg["rcon_password"]
                    if not mc:
                        conn.sendall(packet(rid, 0, ""))
                    conn.sendall(packet(rid if authed else -1, 2, ""))
                    if not authed:
                        self.emit("RCON: bad password from client")
                    continue
                if not authed:
                    return
                if rtype == 2:
                    reply = self.execute(body, source="rcon")
                    chunk = 4096
                    encoded = reply.encode("utf-8")
                    if not encoded:
                        conn.sendall(packet(rid, 0, ""))
                    for i in range(0, len(encoded), chunk):
                        conn.sendall(packet(rid, 0, encoded[i:i + chunk]))
                elif rtype == 0:
                    # The end-of-response marker trick: srcds mirrors the empty packet, then
                    # sends one with body 00 01 00 00.
                    if mc:
                        conn.sendall(packet(rid, 0, "Unknown request 0"))
                    else:
                        conn.sendall(packet(rid, 0, ""))
                        conn.sendall(struct.pack("<iii", 12, rid, 0) + b"\x00\x01\x00\x00")
                else:
                    conn.sendall(packet(rid, 0, "Unknown request %x" % rtype))
        except OSError:
            return
        finally:
            try:
                conn.close()
            except OSError:
                pass

    # ------------------------------------------------------------------ A2S_INFO
    def query_loop(self, sock):
        while not self.stopping.is_set():
            try:
                data, addr = sock.recvfrom(1400)
            except socket.timeout:
                continue
            except OSError:
                return
            prefix = b"\xff\xff\xff\xffTSource Engine Query\x00"
            if not data.startswith(prefix):
                continue
            rest = data[len(prefix):]
            if self.cfg["challenge"]:
                expected = self.challenges.get(addr)
                if expected is None or rest[:4] != expected:
                    token = struct.pack("<i", random.randint(1, 0x7fffffff))
                    self.challenges[addr] = token
                    sock.sendto(b"\xff\xff\xff\xff\x41" + token, addr)
                    continue
            try:
                sock.sendto(self.a2s_info(), addr)
            except OSError:
                pass

    def a2s_info(self):
        with self.lock:
            count = len(self.players)
        fl = self.flavor

        def s(v):
            return str(v).encode("utf-8") + b"\x00"
        out = b"\xff\xff\xff\xff\x49" + bytes([17]) + s(self.cfg["name"]) + s(self.cfg["map"]) + s(fl["folder"]) + s(fl["game"])
        out += struct.pack("<H", fl["appid"] & 0xFFFF)
        out += bytes([min(count, 255), min(self.cfg["max_players"], 255), 0]) + b"d" + b"w" + bytes([0, 0])
        out += s("1.0.0.0") + bytes([0x81]) + struct.pack("<H", self.cfg["port"] & 0xFFFF)
        out += struct.pack("<Q", fl["appid"])
        return out

    # ------------------------------------------------------------------ main
    def run(self):
        cfg = self.cfg
        if cfg["flavor"] == "minecraft" and not eula_accepted():
            self.emit("Failed to load eula.txt")
            self.emit("You need to agree to the EULA in order to run the server. Go to eula.txt for more info.")
            if not os.path.exists("eula.txt"):
                try:
                    with open("eula.txt", "w") as f:
                        f.write("#By changing the setting below to TRUE you are indicating your agreement to our EULA "
                                "(https://aka.ms/MinecraftEULA).\neula=false\n")
                except OSError:
                    pass
            return 1
        if cfg["flavor"] == "minecraft":
            self.mc_load()

        listeners = []
        try:
            if cfg["query_port"]:
                q = open_port(cfg["bind"], cfg["query_port"], "udp")
                q.settimeout(0.5)
                listeners.append(q)
                threading.Thread(target=self.query_loop, args=(q,), daemon=True).start()
            # The game port with the protocols that the real server uses on it, and its other ports,
            # where another listener does not hold them already.
            held = self.held | {("udp", cfg["query_port"]), ("tcp", cfg["rcon_port"] if cfg["rcon_password"] else None)}
            for port, protocol in [(cfg["port"], p) for p in self.flavor["listen"].split("+")] + cfg["more_ports"]:
                if (protocol, port) not in held:
                    listeners.append(open_port(cfg["bind"], port, protocol))
                    if protocol == "tcp":
                        # Held, not spoken on: connections are taken and closed.
                        threading.Thread(target=close_connections, args=(listeners[-1],), daemon=True).start()
            if cfg["flavor"] == "source":
                # srcds takes the next free port when its client port is taken.
                for offset in range(10):
                    try:
                        listeners.append(open_port(cfg["bind"], cfg["client_port"] + offset, "udp"))
                        cfg["client_port"] += offset
                        break
                    except OSError:
                        if offset == 9:
                            raise
            if cfg["rcon_port"] and cfg["rcon_password"]:
                r = open_port(cfg["bind"], cfg["rcon_port"], "tcp")
                listeners.append(r)
                threading.Thread(target=self.rcon_loop, args=(r,), daemon=True).start()
        except OSError as e:
            self.emit("ERROR: could not open port (%s): %s" % (e.__class__.__name__, e))
            self.emit("Couldn't allocate any server IP port")
            return 1
        for line in self.flavor["startup"]:
            self.emit(self.fmt(line))

        time.sleep(cfg["startup_delay"])
        self.emit(self.fmt(self.flavor["ready"]))
        if cfg["rcon_port"] and cfg["rcon_password"]:
            self.emit("RCON running on %s:%d" % (cfg["bind"], cfg["rcon_port"]))
        self.emit("Server started. (stub flavor %s, game port %d, query port %s, rcon port %s, max players %d)"
                  % (cfg["flavor"], cfg["port"], cfg["query_port"] or "-", cfg["rcon_port"] or "-", cfg["max_players"]))

        for entry in cfg["players"]:
            self.join(entry[0], entry[1])

        threading.Thread(target=self.stdin_loop, daemon=True).start()
        if cfg["crash_after"] is not None:
            timer = threading.Timer(cfg["crash_after"], lambda: self.crash(cfg["exit_code"]))
            timer.daemon = True
            timer.start()

        signal.signal(signal.SIGTERM, lambda *_: self.shutdown(0))
        parent = os.getppid()
        while not self.stopping.wait(0.5):
            # Started by the Minecraft jar stand-in: the pair is one server, so a killed jar
            # takes this process with it.
            if os.environ.get("GAMESERVER_EXIT_WITH_PARENT") == "1" and os.getppid() != parent:
                self.exit_code = 137
                break
        time.sleep(0.2)
        for s in listeners:
            try:
                s.close()
            except OSError:
                pass
        if self.exit_code == 0:
            self.emit("Server stopped.")
        return self.exit_code

    def stdin_loop(self):
        for raw in sys.stdin:
            if self.stopping.is_set():
                return
            reply = self.execute(raw.rstrip("\r\n"), source="console")
            if reply:
                self.emit(reply)


def open_port(host, port, protocol):
    """A socket bound to the port; a TCP one listens."""
    sock = socket.socket(socket.AF_INET, socket.SOCK_STREAM if protocol == "tcp" else socket.SOCK_DGRAM)
    if protocol == "tcp":
        sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    sock.bind((host, port))
    if protocol == "tcp":
        sock.listen(8)
    return sock


def close_connections(sock):
    while True:
        try:
            sock.accept()[0].close()
        except OSError:
            return


def packet(rid, rtype, body):
    if isinstance(body, str):
        body = body.encode("utf-8")
    payload = struct.pack("<ii", rid, rtype) + body + b"\x00\x00"
    return struct.pack("<i", len(payload)) + payload


def norm_id(value):
    """STEAM_1:Y:Z and Steam_/steam_ prefixed ids become the plain 64-bit id."""
    v = str(value or "").strip()
    parts = v.split(":")
    if len(parts) == 3 and parts[0].upper().startswith("STEAM_") and parts[1].isdigit() and parts[2].isdigit():
        return str(STEAM_BASE + int(parts[2]) * 2 + int(parts[1]))
    if v.lower().startswith("steam_"):
        return v[6:]
    return v.lower()


def read_exact(conn, n):
    buf = b""
    while len(buf) < n:
        chunk = conn.recv(n - len(buf))
        if not chunk:
            return None
        buf += chunk
    return buf


def offline_uuid(name):
    digest = bytearray(hashlib.md5(("OfflinePlayer:" + name).encode("utf-8")).digest())
    digest[6] = (digest[6] & 0x0F) | 0x30
    digest[8] = (digest[8] & 0x3F) | 0x80
    return str(uuid.UUID(bytes=bytes(digest)))


def eula_accepted():
    try:
        with open("eula.txt", "r", encoding="utf-8") as f:
            for line in f:
                k, _, v = line.strip().partition("=")
                if k.strip().lower() == "eula":
                    return v.strip().lower() == "true"
    except OSError:
        pass
    return False


ARG_KEYS = {
    "port": "port", "server-port": "port", "game_port": "port", "gameport": "port", "hostport": "port",
    "queryport": "query_port", "query_port": "query_port", "query.port": "query_port", "sv_queryport": "query_port",
    "steamqueryport": "query_port",
    "rconport": "rcon_port", "rcon_port": "rcon_port", "rcon.port": "rcon_port", "rcon-port": "rcon_port",
    "rcon_password": "rcon_password", "rconpassword": "rcon_password", "rcon.password": "rcon_password",
    "rcon-password": "rcon_password", "clientport": "client_port", "reliableport": "reliable_port",
    "serveradminpassword": "rcon_password", "adminpassword": "rcon_password",
    "maxplayers": "max_players", "max-players": "max_players", "sv_maxplayers": "max_players",
    "players": "max_players", "maxplayer": "max_players",
    "hostname": "name", "servername": "name", "name": "name", "sessionname": "name", "motd": "name",
    "map": "map", "flavor": "flavor",
    "server.port": "port", "server.queryport": "query_port", "server.maxplayers": "max_players",
    "server.hostname": "name", "server.level": "map",
}
INT_KEYS = ("port", "query_port", "rcon_port", "max_players", "client_port", "reliable_port")


def parse_args(argv):
    found = {}
    tokens = []
    for a in argv:
        # ARK style: Map?listen?Port=7777?QueryPort=27015
        if "?" in a and "=" in a and not a.startswith(("-", "+")):
            parts = a.split("?")
            tokens.extend("-" + p for p in parts[1:] if "=" in p)
            if "=" not in parts[0] and parts[0]:
                found.setdefault("map", parts[0])
        else:
            tokens.append(a)
    i = 0
    while i < len(tokens):
        t = tokens[i]
        i += 1
        if not t.startswith(("-", "+")):
            continue
        key = t.lstrip("-+")
        value = None
        if "=" in key:
            key, value = key.split("=", 1)
        key = key.lower()
        if key not in ARG_KEYS:
            continue
        if value is None:
            if i < len(tokens) and not (tokens[i].startswith(("-", "+")) and not tokens[i][1:].isdigit()):
                value = tokens[i]
                i += 1
            else:
                continue
        found[ARG_KEYS[key]] = value.strip('"')
    return found


def read_properties(path):
    props = {}
    try:
        with open(path, "r", encoding="utf-8") as f:
            for line in f:
                line = line.strip()
                if not line or line.startswith("#") or "=" not in line:
                    continue
                k, v = line.split("=", 1)
                props[k.strip()] = v.strip()
    except OSError:
        pass
    return props


def parse_players(value):
    result = []
    if isinstance(value, list):
        items = value
    else:
        items = [x for x in str(value or "").split(",")]
    for item in items:
        if isinstance(item, dict):
            name, pid = item.get("name", ""), item.get("id")
        else:
            name, _, pid = str(item).strip().partition(":")
        if name.strip():
            result.append((name.strip(), str(pid).strip() if pid else None))
    return result


def build_config(argv):
    args = parse_args(argv)
    env = os.environ
    file_cfg = {}
    try:
        with open("stub-server.json", "r", encoding="utf-8") as f:
            file_cfg = json.load(f) or {}
    except (OSError, ValueError):
        file_cfg = {}

    flavor = (env.get("GAMESERVER_FLAVOR") or file_cfg.get("flavor") or args.get("flavor") or "source").strip().lower()
    if flavor not in FLAVORS:
        flavor = "source"
    fl = FLAVORS[flavor]
    cfg = {"flavor": flavor, "port": fl["port"], "query_port": None, "rcon_port": None, "rcon_password": "",
           "client_port": 27005, "reliable_port": 8888,
           "max_players": 16, "name": "ValnoVik stub server", "map": "de_dust2" if flavor == "source" else "world",
           "players": [], "exit_code": 1, "crash_after": None, "join_format": "", "leave_format": "",
           "challenge": True, "bind": "127.0.0.1", "startup_delay": 0.3}

    if flavor == "minecraft":
        props = read_properties("server.properties")
        if props.get("server-port"):
            cfg["port"] = props["server-port"]
        if props.get("query.port"):
            cfg["query_port"] = props["query.port"]
        if props.get("enable-rcon", "false").lower() == "true":
            cfg["rcon_port"] = props.get("rcon.port") or 25575
            cfg["rcon_password"] = props.get("rcon.password", "")
        if props.get("max-players"):
            cfg["max_players"] = props["max-players"]
        if props.get("motd"):
            cfg["name"] = props["motd"]
    if flavor == "sevendays":
        cfg["port"] = game_protocols.serverconfig().get("ServerPort") or cfg["port"]

    for key in ("port", "query_port", "rcon_port", "rcon_password", "max_players", "name", "map", "client_port",
                "reliable_port"):
        if key in args:
            cfg[key] = args[key]

    mapping = {"port": "port", "queryPort": "query_port", "rconPort": "rcon_port", "rconPassword": "rcon_password",
               "maxPlayers": "max_players", "serverName": "name", "map": "map", "exitCode": "exit_code",
               "crashAfter": "crash_after", "joinFormat": "join_format", "leaveFormat": "leave_format",
               "challenge": "challenge"}
    for k, target in mapping.items():
        if k in file_cfg and file_cfg[k] is not None:
            cfg[target] = file_cfg[k]
    if "players" in file_cfg:
        cfg["players"] = parse_players(file_cfg["players"])

    env_map = {"GAMESERVER_PORT": "port", "GAMESERVER_QUERY_PORT": "query_port", "GAMESERVER_RCON_PORT": "rcon_port",
               "GAMESERVER_RCON_PASSWORD": "rcon_password", "GAMESERVER_MAX_PLAYERS": "max_players",
               "GAMESERVER_NAME": "name", "GAMESERVER_MAP": "map", "GAMESERVER_EXIT_CODE": "exit_code",
               "GAMESERVER_CRASH_AFTER": "crash_after", "GAMESERVER_JOIN_FORMAT": "join_format",
               "GAMESERVER_LEAVE_FORMAT": "leave_format", "GAMESERVER_CHALLENGE": "challenge",
               "GAMESERVER_BIND": "bind", "GAMESERVER_STARTUP_DELAY": "startup_delay"}
    for k, target in env_map.items():
        if env.get(k) is not None and env.get(k) != "":
            cfg[target] = env[k]
    if env.get("GAMESERVER_PLAYERS"):
        cfg["players"] = parse_players(env["GAMESERVER_PLAYERS"])

    for key in INT_KEYS + ("exit_code",):
        try:
            cfg[key] = int(str(cfg[key]).strip())
        except ValueError:
            cfg[key] = None
    cfg["port"] = cfg["port"] or fl["port"]
    cfg["max_players"] = cfg["max_players"] or 16
    if cfg["exit_code"] is None:
        cfg["exit_code"] = 1
    if cfg["query_port"] is None:
        rule = fl["query"]
        cfg["query_port"] = cfg["port"] if rule == "port" else cfg["port"] + 1 if rule == "port+1" else rule
    # Project Zomboid's direct UDP port follows its game port; Satisfactory's reliable port is TCP.
    cfg["more_ports"] = {"zomboid": [(cfg["port"] + 1, "udp")],
                         "satisfactory": [(cfg["reliable_port"], "tcp")]}.get(flavor, [])
    if cfg["rcon_port"] is None:
        rule = fl["rcon"]
        cfg["rcon_port"] = cfg["port"] if rule == "port" else rule
    cfg["rcon_password"] = str(cfg["rcon_password"] or "")
    cfg["challenge"] = str(cfg["challenge"]).strip().lower() not in ("0", "false", "no", "off")
    if cfg["crash_after"] is not None and cfg["crash_after"] != "":
        cfg["crash_after"] = float(cfg["crash_after"])
    elif env.get("GAMESERVER_EXIT_CODE") or "exitCode" in file_cfg:
        cfg["crash_after"] = 0.0
    else:
        cfg["crash_after"] = None
    cfg["startup_delay"] = float(cfg["startup_delay"])
    return cfg


# Added for the per-game tools: Rust WebRCON, 7 Days to Die telnet, Palworld REST and the
# Satisfactory HTTPS API live in game_protocols.py beside this file.
sys.path.insert(0, os.path.dirname(os.path.realpath(__file__)))
import game_protocols  # noqa: E402
game_protocols.install(Server)


def main():
    cfg = build_config(sys.argv[1:])
    server = Server(cfg)
    code = server.run()
    try:
        sys.stdout.flush()
    except OSError:
        pass
    os._exit(code)


if __name__ == "__main__":
    main()
