#!/usr/bin/env python3
"""Stand-in for the basemap tile servers (Google XYZ tiles cannot be reached from test machines).

Serves GET /{id}/{z}/{x}/{y}.png (the {id} part is optional) on 127.0.0.1 and draws each tile:
a PNG whose colour comes from z/x/y, with a dark border, so neighbouring tiles differ.
Tiles named with --refuse z/x/y get 404. Every request is appended to --log when given.

    python3 stubs/tile-server/tile_server.py --port 8090 [--refuse 17/111735/50721] [--log requests.txt]
then DORRIRIX_BASEMAP_URL=http://127.0.0.1:8090/{id}/{z}/{x}/{y}.png
"""
import argparse
import http.server
import re
import struct
import zlib

SIZE = 256


def png(z, x, y):
    seed = (z * 73856093) ^ (x * 19349663) ^ (y * 83492791)
    colour = bytes(((seed >> s) & 0x7F) + 96 for s in (0, 8, 16))
    border = b"\x30\x30\x30"
    rows = []
    for row in range(SIZE):
        edge = row < 4 or row >= SIZE - 4
        line = border * SIZE if edge else border * 4 + colour * (SIZE - 8) + border * 4
        rows.append(b"\x00" + line)

    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))

    header = struct.pack(">IIBBBBB", SIZE, SIZE, 8, 2, 0, 0, 0)
    return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", header) + chunk(b"IDAT", zlib.compress(b"".join(rows))) + chunk(b"IEND", b"")


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8090)
    parser.add_argument("--refuse", action="append", default=[])
    parser.add_argument("--log")
    args = parser.parse_args()

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            if args.log:
                with open(args.log, "a") as log:
                    log.write(self.path + "\n")
            match = re.search(r"(\d+)/(\d+)/(\d+)(\.\w+)?$", self.path.split("?")[0])
            if not match or "/".join(match.groups()[:3]) in args.refuse:
                self.send_error(404)
                return
            body = png(*(int(g) for g in match.groups()[:3]))
            self.send_response(200)
            self.send_header("Content-Type", "image/png")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def log_message(self, *_):
            pass

    http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
