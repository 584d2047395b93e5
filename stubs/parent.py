#!/usr/bin/env python3
# Stand-in for the parent app, the host program that owns the tray helper; it is not that app.
# It listens on 127.0.0.1 on a free port, starts Tray.exe under Mono with that --port and its own
# --pid, passes each line typed on its standard input to the helper unchanged and prints each line
# that the helper sends. When its input ends it closes the connection.
# Usage: stubs/parent.py [path/to/Tray.exe] [--icon=file]
import os, socket, subprocess, sys, threading

tray = sys.argv[1] if len(sys.argv) > 1 else "OpenPublisherTray/bin/Debug/net48/Tray.exe"
server = socket.socket()
server.bind(("127.0.0.1", 0))
server.listen(1)
port = server.getsockname()[1]
child = subprocess.Popen(["mono", tray, "--port=%d" % port, "--pid=%d" % os.getpid()] + sys.argv[2:])
conn, _ = server.accept()

def show_events():
    for line in conn.makefile(encoding="utf-8"):
        print(line.rstrip("\n"), flush=True)

threading.Thread(target=show_events, daemon=True).start()
for line in sys.stdin:
    conn.sendall(line.encode("utf-8"))
conn.shutdown(socket.SHUT_RDWR)
conn.close()
child.wait()
