#!/usr/bin/env python3
"""Stand-in for the sdb tool that starts and drives DirectBT: python3 stubs/sdb_tool.py COMMAND_PORT SDB_PORT

Listens on COMMAND_PORT on localhost, starts the built DirectBT with both ports and prints each
reply as a line. After the first reply (READY or NOT_SUPPORT) it reads from standard input: scan,
connect ADDRESS, send TEXT (on SDB_PORT; what comes back there is printed as DATA), disconnect.
At the end of its input it sends DISCONNECT; it ends when DirectBT ends.
"""
import os
import socket
import subprocess
import sys
import threading

NAMES = {1: "NOT_SUPPORT", 2: "READY", 4: "DISCOVER", 6: "CONNECTED", 7: "ERROR"}
FIELDS = {4: 2, 7: 1}

command_port, sdb_port = sys.argv[1], sys.argv[2]
program = os.path.join(os.path.dirname(os.path.abspath(__file__)), "../src/bin/Debug/net10.0/DirectBT.dll")
server = socket.create_server(("127.0.0.1", int(command_port)))
subprocess.Popen(["dotnet", program, command_port, sdb_port], stdout=subprocess.DEVNULL)
command, _ = server.accept()
answered = threading.Event()


def print_replies():
    replies = command.makefile("rb")
    try:
        while head := replies.read(1):
            fields = [replies.read(replies.read(1)[0]) for _ in range(FIELDS.get(head[0], 0))]
            words = [NAMES.get(head[0], hex(head[0]))]
            if head[0] == 4:
                words += [fields[0].decode(), fields[1][::-1].hex().upper()]
            elif head[0] == 7:
                words.append(fields[0].decode())
            print(*words, flush=True)
            answered.set()
    except ConnectionResetError:
        pass  # DirectBT ended with a command unread
    os._exit(0)


def print_data(sdb):
    while data := sdb.recv(4096):
        print("DATA", data.decode(errors="replace"), flush=True)


replies = threading.Thread(target=print_replies)
replies.start()
answered.wait()
sdb = None
for line in sys.stdin:
    verb, _, argument = line.strip().partition(" ")
    if verb == "scan":
        command.sendall(b"\x03")
    elif verb == "connect":
        address = bytes.fromhex(argument)[::-1]
        command.sendall(bytes([5, len(address)]) + address)
    elif verb == "send":
        if sdb is None:
            sdb = socket.create_connection(("localhost", int(sdb_port)))
            threading.Thread(target=print_data, args=(sdb,), daemon=True).start()
        sdb.sendall(argument.encode())
    elif verb == "disconnect":
        command.sendall(b"\x08")
    elif verb:
        print("commands: scan, connect ADDRESS, send TEXT, disconnect", flush=True)
try:
    command.sendall(b"\x08")
except OSError:
    pass
replies.join()
