#!/usr/bin/env python3
"""Stand-in for sdbd on a wearable device: python3 stubs/sdbd.py PORT

Accepts connections on 127.0.0.1:PORT one after another, prints what it receives and sends it back.
"""
import socket
import sys

server = socket.create_server(("127.0.0.1", int(sys.argv[1])))
while True:
    connection, _ = server.accept()
    print("connected", flush=True)
    with connection:
        while data := connection.recv(4096):
            print("received", data.decode(errors="replace"), flush=True)
            connection.sendall(data)
    print("closed", flush=True)
