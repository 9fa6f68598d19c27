#!/usr/bin/env python3
"""Stand-in for the statistics database (a SQL Server) and the statistics service, so that the log
importer can run and be tested on one machine. It is neither of them; README.md names it.

TDS on a loopback port: answers the PRELOGIN, LOGIN7 and sp_executesql RPC that SqlClient sends,
runs the statement on an SQLite database and returns its rows. HTTP on a loopback port: takes the
packages that MLThreadContext posts, saves each one and stores its hit in Webs and Hits, so that a
later import of the same records is skipped.
"""
import argparse
import re
import socketserver
import sqlite3
import struct
import threading
import uuid
import xml.etree.ElementTree as ET
from datetime import datetime, timedelta
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path

SCHEMA = """
create table if not exists Webs (Id integer primary key, WebId text unique);
create table if not exists Hits (Id integer primary key, Web integer, Created text);
create table if not exists SPLists (Id integer primary key, Web integer);
create table if not exists SPListItems (Id integer primary key, ListId integer);
create table if not exists SPListItemsVersions (Id integer primary key, ListItemId integer);
create table if not exists Audit (Id integer primary key, ListItemVersionId integer, Created text);
"""
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
DATE_OF = re.compile(r"CONVERT\(datetime, CONVERT\(char\(8\), ([\w.]+), 112\)\)", re.I)
GUID = re.compile(r"^[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}$", re.I)
DATETIME = re.compile(r"^\d{4}-\d\d-\d\d[ T]\d\d:\d\d:\d\d")
TYPE_INFO = {"int": b"\x26\x04", "guid": b"\x24\x10", "datetime": b"\x6f\x08",
             "text": b"\xe7\x40\x1f" + COLLATION}
lock = threading.Lock()
args = None


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def done(count=0, status=0x10):
    return struct.pack("<BHHQ", 0xFD, status, 0, count)


def read_message(rfile):
    """Joins the packets of one message; the last carries the end-of-message bit."""
    data = b""
    while True:
        head = rfile.read(8)
        if len(head) < 8:
            return None, None
        kind, status, length = struct.unpack(">BBH", head[:4])
        data += rfile.read(length - 8)
        if status & 1:
            return kind, data


def send_message(wfile, data):
    size = 4096 - 8
    chunks = [data[i:i + size] for i in range(0, len(data), size)] or [b""]
    for number, chunk in enumerate(chunks, 1):
        status = 1 if number == len(chunks) else 0
        wfile.write(struct.pack(">BBHHBB", 4, status, len(chunk) + 8, 0, number % 256, 0) + chunk)
    wfile.flush()


def prelogin_reply():
    # VERSION, ENCRYPTION = NOT_SUP (the exchange stays in clear), INSTOPT, THREADID, MARS
    options = [(0, bytes([15, 0, 0x07, 0xD0, 0, 0])), (1, b"\x02"), (2, b"\x00"), (3, b""), (4, b"\x00")]
    head, body = b"", b""
    for kind, value in options:
        head += struct.pack(">BHH", kind, len(options) * 5 + 1 + len(body), len(value))
        body += value
    return head + b"\xff" + body


def login_reply():
    collation = token(0xE3, bytes([7, len(COLLATION)]) + COLLATION + b"\x00")
    ack = token(0xAD, b"\x01" + bytes([0x74, 0, 0, 4]) + b_varchar("statserver") + bytes([15, 0, 0, 0]))
    return collation + ack + done(0, 0)


def read_rpc(data):
    """Reads sp_executesql: @stmt, @params, then the values of the declared parameters."""
    pos = struct.unpack_from("<I", data)[0]
    name_length = struct.unpack_from("<H", data, pos)[0]
    pos += 2 + (2 if name_length == 0xFFFF else name_length * 2) + 2
    params = []
    while pos < len(data):
        length = data[pos]
        name = data[pos + 1:pos + 1 + length * 2].decode("utf-16-le")
        pos += 1 + length * 2 + 1
        kind = data[pos]
        if kind == 0xE7:
            length = struct.unpack_from("<H", data, pos + 8)[0]
            value, pos = data[pos + 10:pos + 10 + length], pos + 10 + length
        elif kind == 0x6F:
            days, ticks = struct.unpack_from("<iI", data, pos + 3)
            moment = datetime(1900, 1, 1) + timedelta(days=days, seconds=ticks // 300)
            value, pos = str(moment).encode("utf-16-le"), pos + 11
        else:
            raise ValueError("parameter type 0x%02x is not supported" % kind)
        params.append((name, value.decode("utf-16-le")))
    return params[0][1], {name.lstrip("@"): value for name, value in params[2:]}


def run_query(statement, values):
    with sqlite3.connect(args.db) as conn:
        cursor = conn.execute(DATE_OF.sub(r"datetime(date(\1))", statement), values)
        return [column[0] for column in cursor.description], cursor.fetchall()


def column_type(values):
    value = next((v for v in values if v is not None), "")
    if isinstance(value, int):
        return "int"
    if GUID.match(str(value)):
        return "guid"
    return "datetime" if DATETIME.match(str(value)) else "text"


def encode(kind, value):
    if kind == "text":
        data = str(value).encode("utf-16-le")
        return b"\xff\xff" if value is None else struct.pack("<H", len(data)) + data
    if value is None:
        return b"\x00"
    if kind == "int":
        return b"\x04" + struct.pack("<i", value)
    if kind == "guid":
        return b"\x10" + uuid.UUID(value).bytes_le
    since = datetime.fromisoformat(value[:19]) - datetime(1900, 1, 1)
    return b"\x08" + struct.pack("<iI", since.days, since.seconds * 300)


def result(names, rows):
    kinds = [column_type([row[i] for row in rows]) for i in range(len(names))]
    data = b"\x81" + struct.pack("<H", len(names))
    for name, kind in zip(names, kinds):
        data += struct.pack("<IH", 0, 1) + TYPE_INFO[kind] + b_varchar(name)
    for row in rows:
        data += b"\xd1" + b"".join(encode(kind, value) for kind, value in zip(kinds, row))
    return data + done(len(rows))


def error(message):
    body = struct.pack("<iBB", 50000, 1, 16) + us_varchar(message) + b_varchar("statserver") + b_varchar("")
    return token(0xAA, body + struct.pack("<i", 1)) + done(0, 2)


class TdsHandler(socketserver.StreamRequestHandler):
    def handle(self):
        while True:
            kind, data = read_message(self.rfile)
            if kind is None:
                return
            if kind == 0x12:
                reply = prelogin_reply()
            elif kind == 0x10:
                reply = login_reply()
            elif kind == 0x03:
                try:
                    reply = result(*run_query(*read_rpc(data)))
                except Exception as ex:
                    reply = error(str(ex))
            else:
                reply = done()
            send_message(self.wfile, reply)


class PackageHandler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers["Content-Length"]))
        root = ET.fromstring(body)
        web_id = list(root.find("refList"))[int(root.find("spContextInfo/web").get("refIndex"))].findtext("id")
        # The local time the package carries, without its offset.
        created = root.findtext("timestamp")[:19].replace("T", " ")
        with lock, sqlite3.connect(args.db) as conn:
            conn.execute("insert or ignore into Webs (WebId) values (?)", (web_id,))
            web = conn.execute("select Id from Webs where WebId = ?", (web_id,)).fetchone()[0]
            hit = conn.execute("insert into Hits (Web, Created) values (?, ?)", (web, created)).lastrowid
        Path(args.packages, "%06d.xml" % hit).write_bytes(body)
        print("stored hit %d: web %s at %s, %s" % (hit, web_id, created, root.findtext("httpContextInfo/url")),
              flush=True)
        self.send_response(200)
        self.end_headers()

    def log_message(self, *values):
        pass


def main():
    global args
    parser = argparse.ArgumentParser(description=__doc__.split("\n\n")[0])
    parser.add_argument("--db", default="stubs/run/stat.db", help="SQLite file of the statistics database")
    parser.add_argument("--packages", default="stubs/run/packages", help="folder for the delivered packages")
    parser.add_argument("--seed", help="SQL file run on the database at start")
    parser.add_argument("--sql-port", type=int, default=14330)
    parser.add_argument("--http-port", type=int, default=18080)
    args = parser.parse_args()
    Path(args.packages).mkdir(parents=True, exist_ok=True)
    with sqlite3.connect(args.db) as conn:
        conn.executescript(SCHEMA + (Path(args.seed).read_text() if args.seed else ""))
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    tds = socketserver.ThreadingTCPServer(("127.0.0.1", args.sql_port), TdsHandler)
    threading.Thread(target=tds.serve_forever, daemon=True).start()
    http = ThreadingHTTPServer(("127.0.0.1", args.http_port), PackageHandler)
    print("statistics database on 127.0.0.1:%d, statistics service on http://127.0.0.1:%d/"
          % (args.sql_port, args.http_port), flush=True)
    http.serve_forever()


if __name__ == "__main__":
    main()
