#!/usr/bin/env python3
"""Stand-in for the robot board on its USB serial port (see README).

Usage: board.py PORT [STARTUP]
Opens a pseudo-terminal and links PORT in the working directory to it, so that a program opening
"PORT" reaches the board. Prints its startup line (STARTUP, by default the firmware's
"R321J main loop start") when it starts and again after #997 (restart), in two pieces a moment
apart as a serial line may deliver it; answers each command ended by \\r with a line, appends each
command to PORT.log, and keeps what "#912,<id>,<value>" sets in PORT.settings as "<id>=<value>"
lines. It checks no licence code.
"""
import os
import pty
import sys
import time
import tty

STARTUP = (sys.argv[2] if len(sys.argv) > 2 else "R321J main loop start").encode("ascii") + b"\r\n"


def start_up():
    half = len(STARTUP) // 2
    os.write(master, STARTUP[:half])
    time.sleep(0.3)
    os.write(master, STARTUP[half:])


port = sys.argv[1]
master, slave = pty.openpty()
tty.setraw(slave)
if os.path.lexists(port):
    os.remove(port)
os.symlink(os.ttyname(slave), port)
start_up()

settings = {}
pending = b""
while True:
    pending += os.read(master, 1024)
    while b"\r" in pending:
        command, pending = pending.split(b"\r", 1)
        command = command.decode("ascii", "replace").strip()
        with open(port + ".log", "a") as log:
            log.write(command + "\n")
        if command.startswith("#912,"):
            _, key, value = command.split(",", 2)
            settings[key] = value
            with open(port + ".settings", "w") as kept:
                kept.writelines(f"{k}={v}\n" for k, v in settings.items())
        os.write(master, f"OK {command}\r\n".encode("ascii", "replace"))
        if command == "#997":
            time.sleep(0.5)
            start_up()
