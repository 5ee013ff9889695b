"""Plain stand-in for a SQL Server, so that DataAccess's SQL Server branches can run here.

It speaks just enough of the TDS protocol (MS-TDS) for Mono's System.Data.SqlClient: pre-login
without encryption (connect with Encrypt=false), login (any user and password), a SQL batch, and
the sp_executesql RPC that SqlCommand sends when it has parameters. Each batch or call runs on one
SQLite database shared by all connections (in memory, or --db FILE), statement by statement.
Result sets come back as NVARCHAR(4000) columns with NULL kept, row counts in DONE, and an SQLite
error as an ERROR token, so that SqlException reaches the caller. The SQL is SQLite's dialect.

    python3 stubs/tds_server.py [--port 1433] [--db FILE]
"""
import argparse
import socketserver
import sqlite3
import struct
import threading

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # Latin1_General_CI_AS
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20
SELECT = 0xC1
SP_EXECUTESQL = 10
LOCK = threading.Lock()
DB = None


def b_varchar(text):
    raw = text.encode("utf-16-le")
    return bytes([len(raw) // 2]) + raw


def us_varchar(text):
    raw = text.encode("utf-16-le")
    return struct.pack("<H", len(raw) // 2) + raw


def done(token, status, cur_cmd=0, count=0):
    return struct.pack("<BHHQ", token, status, cur_cmd, count)


def error(message):
    body = struct.pack("<iBB", 50000, 1, 16) + us_varchar(message) + b_varchar("tds_server") + b_varchar("") + struct.pack("<i", 1)
    return b"\xaa" + struct.pack("<H", len(body)) + body


def prelogin():
    # VERSION, ENCRYPTION (not supported), INSTOPT, MARS (off)
    options = [(0, bytes([15, 0, 0x07, 0xD0, 0, 0])), (1, b"\x02"), (2, b"\x00"), (4, b"\x00")]
    head, body = b"", b""
    for option, value in options:
        head += struct.pack(">BHH", option, 5 * len(options) + 1 + len(body), len(value))
        body += value
    return head + b"\xff" + body


def login_ack():
    collation = b"\x07" + bytes([len(COLLATION)]) + COLLATION + b"\x00"
    ack = b"\x01" + bytes([0x74, 0x00, 0x00, 0x04]) + b_varchar("tds_server") + bytes([15, 0, 0x07, 0xD0])
    return (b"\xe3" + struct.pack("<H", len(collation)) + collation
            + b"\xad" + struct.pack("<H", len(ack)) + ack + done(0xFD, 0))


def result_set(description, rows):
    out = b"\x81" + struct.pack("<H", len(description))
    for column in description:
        out += struct.pack("<IH", 0, 1) + b"\xe7" + struct.pack("<H", 8000) + COLLATION + b_varchar(column[0])
    for row in rows:
        out += b"\xd1"
        for value in row:
            if value is None:
                out += b"\xff\xff"
            else:
                raw = str(value).encode("utf-16-le")
                out += struct.pack("<H", len(raw)) + raw
    return out


def split(sql):
    """The statements of a batch, split at the semicolons that end a complete statement."""
    statements, current = [], ""
    for ch in sql:
        current += ch
        if ch == ";" and sqlite3.complete_statement(current):
            statements.append(current)
            current = ""
    if current.strip():
        statements.append(current)
    return statements or [""]


def run(sql, params, token):
    """Runs each statement; token is DONE for a batch, DONEINPROC inside sp_executesql."""
    out = b""
    statements = split(sql)
    for i, statement in enumerate(statements):
        more = DONE_MORE if i < len(statements) - 1 or token != 0xFD else 0
        try:
            with LOCK:
                cursor = DB.execute(statement, params)
                rows = cursor.fetchall() if cursor.description else None
        except sqlite3.Error as e:
            return out + error(str(e)), False
        if rows is not None:
            out += result_set(cursor.description, rows) + done(token, more | DONE_COUNT, SELECT, len(rows))
        elif cursor.rowcount >= 0:
            out += done(token, more | DONE_COUNT, 0, cursor.rowcount)
        else:
            out += done(token, more)
    return out, True


def read_value(data, pos):
    kind = data[pos]
    pos += 1
    if kind in (0x26, 0x68, 0x6D):  # INTN, BITN, FLTN
        size = data[pos + 1]
        raw = data[pos + 2:pos + 2 + size]
        pos += 2 + size
        if size == 0:
            return None, pos
        if kind == 0x6D:
            return struct.unpack("<f" if size == 4 else "<d", raw)[0], pos
        return int.from_bytes(raw, "little", signed=kind == 0x26), pos
    if kind in (0xE7, 0xEF, 0xA7, 0xAF):  # NVARCHAR, NCHAR, VARCHAR, CHAR
        max_len = struct.unpack_from("<H", data, pos)[0]
        pos += 7
        if max_len == 0xFFFF:  # partially length-prefixed (MAX)
            total = struct.unpack_from("<Q", data, pos)[0]
            pos += 8
            if total == 0xFFFFFFFFFFFFFFFF:
                return None, pos
            raw = b""
            while True:
                size = struct.unpack_from("<I", data, pos)[0]
                pos += 4
                if size == 0:
                    break
                raw += data[pos:pos + size]
                pos += size
        else:
            size = struct.unpack_from("<H", data, pos)[0]
            pos += 2
            if size == 0xFFFF:
                return None, pos
            raw = data[pos:pos + size]
            pos += size
        return raw.decode("utf-16-le" if kind in (0xE7, 0xEF) else "cp1252"), pos
    raise ValueError("unsupported parameter type 0x%02X" % kind)


def rpc(data):
    pos = struct.unpack_from("<I", data, 0)[0]  # skip ALL_HEADERS
    name_len = struct.unpack_from("<H", data, pos)[0]
    if name_len == 0xFFFF:
        proc = struct.unpack_from("<H", data, pos + 2)[0]
        pos += 4
    else:
        proc = data[pos + 2:pos + 2 + 2 * name_len].decode("utf-16-le")
        pos += 2 + 2 * name_len
    if proc not in (SP_EXECUTESQL, "sp_executesql"):
        raise ValueError("only sp_executesql is served, not %s" % proc)
    pos += 2  # option flags
    values = []
    while pos < len(data):
        size = data[pos]
        name = data[pos + 1:pos + 1 + 2 * size].decode("utf-16-le")
        value, pos = read_value(data, pos + 2 + 2 * size)  # after the name and its status flags
        values.append((name, value))
    params = {name.lstrip("@"): value for name, value in values[2:]}
    out, ok = run(values[0][1], params, 0xFF)
    if not ok:
        return out + done(0xFE, DONE_ERROR)
    return out + b"\x79" + struct.pack("<i", 0) + done(0xFE, 0)


def batch(data):
    sql = data[struct.unpack_from("<I", data, 0)[0]:].decode("utf-16-le")
    out, ok = run(sql, {}, 0xFD)
    return out if ok else out + done(0xFD, DONE_ERROR)


class Handler(socketserver.BaseRequestHandler):
    def receive(self, size):
        data = b""
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def read_message(self):
        data = b""
        while True:
            header = self.receive(8)
            if header is None:
                return None, None
            body = self.receive(struct.unpack(">H", header[2:4])[0] - 8)
            if body is None:
                return None, None
            data += body
            if header[1] & 0x01:  # end of message
                return header[0], data

    def send_message(self, payload):
        chunks = [payload[i:i + 4088] for i in range(0, len(payload), 4088)] or [b""]
        for n, chunk in enumerate(chunks):
            status = 1 if n == len(chunks) - 1 else 0
            self.request.sendall(struct.pack(">BBHHBB", 0x04, status, len(chunk) + 8, 0, (n + 1) % 256, 0) + chunk)

    def handle(self):
        while True:
            kind, data = self.read_message()
            if kind is None:
                return
            try:
                if kind == 0x12:
                    reply = prelogin()
                elif kind == 0x10:
                    reply = login_ack()
                elif kind == 0x01:
                    reply = batch(data)
                elif kind == 0x03:
                    reply = rpc(data)
                elif kind == 0x06:
                    reply = done(0xFD, DONE_ATTN)
                else:
                    raise ValueError("unsupported packet type 0x%02X" % kind)
            except (ValueError, IndexError, struct.error, UnicodeDecodeError) as e:
                reply = error(str(e)) + done(0xFD, DONE_ERROR)
            self.send_message(reply)


def main():
    global DB
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=1433)
    parser.add_argument("--db", default=":memory:")
    args = parser.parse_args()
    DB = sqlite3.connect(args.db, check_same_thread=False, isolation_level=None)
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(("127.0.0.1", args.port), Handler)
    print("SQL Server stand-in on 127.0.0.1,%d" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
