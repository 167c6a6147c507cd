#!/usr/bin/env python3
"""Loopback relay for the NAT-PMP stand-in's network namespace (ValnoVik stubs/natpmp).

A program inside the namespace reaches the web stand-in (which serves 127.0.0.1:443 outside it)
at its usual address: this listens on LISTEN inside the namespace and copies each connection to
TARGET outside it.  The listening socket is made after entering the namespace (setns), then the
process goes back to its own namespace, where the outgoing connections are made.

    python3 relay.py NAMESPACE [LISTEN=127.0.0.1:443] [TARGET=127.0.0.1:443]
"""

import ctypes
import os
import socket
import sys
import threading

CLONE_NEWNET = 0x40000000


def setns(fd):
    libc = ctypes.CDLL(None, use_errno=True)
    if libc.setns(fd, CLONE_NEWNET) != 0:
        raise OSError(ctypes.get_errno(), "setns failed")


def address(text):
    host, port = text.rsplit(":", 1)
    return host, int(port)


def pipe(source, sink):
    try:
        while True:
            data = source.recv(65536)
            if not data:
                break
            sink.sendall(data)
    except OSError:
        pass
    finally:
        for s in (source, sink):
            try:
                s.shutdown(socket.SHUT_RDWR)
            except OSError:
                pass


def serve(client, target):
    try:
        upstream = socket.create_connection(target, timeout=10)
        upstream.settimeout(None)
    except OSError:
        client.close()
        return
    threading.Thread(target=pipe, args=(client, upstream), daemon=True).start()
    pipe(upstream, client)
    client.close()
    upstream.close()


def main():
    namespace = sys.argv[1]
    listen = address(sys.argv[2] if len(sys.argv) > 2 else "127.0.0.1:443")
    target = address(sys.argv[3] if len(sys.argv) > 3 else "127.0.0.1:443")
    home = os.open("/proc/self/ns/net", os.O_RDONLY)
    inside = os.open("/run/netns/" + namespace, os.O_RDONLY)
    setns(inside)
    listener = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    listener.bind(listen)
    listener.listen(64)
    setns(home)
    os.close(inside)
    os.close(home)
    print("[relay] %s %s:%d -> %s:%d" % (namespace, listen[0], listen[1], target[0], target[1]), flush=True)
    while True:
        client, _ = listener.accept()
        threading.Thread(target=serve, args=(client, target), daemon=True).start()


if __name__ == "__main__":
    main()
