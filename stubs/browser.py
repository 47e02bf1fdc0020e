#!/usr/bin/env python3
"""Stand-in for the browser's part of native messaging, for one message.

    browser.py HOST_MANIFEST 'REQUEST_JSON'

Runs the host manifest's "path" under mono with its first allowed origin as the argument, writes
the 4-byte little-endian length and the UTF-8 request to its stdin, and prints the framed reply."""
import json
import struct
import subprocess
import sys

with open(sys.argv[1], encoding="utf-8-sig") as f:
    manifest = json.load(f)
request = sys.argv[2].encode("utf-8")
host = subprocess.run(["mono", manifest["path"], manifest["allowed_origins"][0]],
                      input=struct.pack("<I", len(request)) + request, stdout=subprocess.PIPE)
reply = host.stdout
if len(reply) < 4:
    sys.exit("no reply from the host (exit code %d)" % host.returncode)
length = struct.unpack("<I", reply[:4])[0]
print(reply[4:4 + length].decode("utf-8"))
