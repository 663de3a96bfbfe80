#!/usr/bin/python3
"""Stand-in for SQL Server: speaks just enough TDS 7.4 for System.Data.SqlClient (prelogin
without encryption, login, SQL batch, RPC: sp_executesql and stored procedures by name) over a
SQLite file built from a seed script. A stored procedure is a row of the seed's sys_procedures
table (name, body): its body runs with the call's parameters. INFORMATION_SCHEMA.X reads the
seed's view INFORMATION_SCHEMA_X.

    tds.py --port 14330 --seed seed.sql --db STATE.db
"""
import argparse, os, socketserver, sqlite3, struct, threading

PRELOGIN, LOGIN, BATCH, RPC, ATTENTION, REPLY = 0x12, 0x10, 0x01, 0x03, 0x06, 0x04
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
PACKET_SIZE = 4096
PROCEDURE_IDS = {10: "sp_executesql"}
lock = threading.Lock()


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def done(token=0xFD, status=0, count=0):
    return struct.pack("<BHHQ", token, status | (0x10 if count else 0), 0xC1, count)


def env_change(kind, new, old):
    data = bytes([kind]) + new + old
    return struct.pack("<BH", 0xE3, len(data)) + data


def error(message):
    data = struct.pack("<IBB", 50000, 1, 16) + us_varchar(message) + b_varchar("stand-in") + b_varchar("") + struct.pack("<I", 1)
    return struct.pack("<BH", 0xAA, len(data)) + data


def column_kind(values):
    kinds = {type(v) for v in values if v is not None}
    return int if kinds == {int} else float if kinds <= {int, float} and kinds else str


def result_set(cursor, rows):
    """COLMETADATA and ROW tokens: integers as bigint, reals as float, the rest as nvarchar."""
    kinds = [column_kind([row[i] for row in rows]) for i in range(len(cursor.description))]
    tokens = bytearray(struct.pack("<BH", 0x81, len(kinds)))
    for (name, *_), kind in zip(cursor.description, kinds):
        tokens += struct.pack("<IH", 0, 0x0001)
        tokens += {int: b"\x26\x08", float: b"\x6D\x08"}.get(kind) or (b"\xE7" + struct.pack("<H", 8000) + COLLATION)
        tokens += b_varchar(name)
    for row in rows:
        tokens.append(0xD1)
        for value, kind in zip(row, kinds):
            if kind is str:
                text = None if value is None else str(value).encode("utf-16-le")
                tokens += b"\xFF\xFF" if text is None else struct.pack("<H", len(text)) + text
            elif value is None:
                tokens.append(0)
            else:
                tokens += b"\x08" + struct.pack("<q" if kind is int else "<d", value)
    return bytes(tokens)


def read_value(data, at):
    """A parameter's TYPE_INFO and value; returns (value, next offset)."""
    kind = data[at]
    at += 1
    if kind in (0x26, 0x6D, 0x68, 0x6C):          # INTN, FLTN, BITN, DECIMALN/NUMERICN not used
        at += 1
        size = data[at]
        raw = data[at + 1:at + 1 + size]
        at += 1 + size
        if size == 0:
            return None, at
        if kind == 0x6D:
            return struct.unpack("<d" if size == 8 else "<f", raw)[0], at
        return int.from_bytes(raw, "little", signed=True), at
    if kind in (0x38, 0x34, 0x30, 0x7F):          # INT4, INT2, INT1, INT8
        size = {0x38: 4, 0x34: 2, 0x30: 1, 0x7F: 8}[kind]
        return int.from_bytes(data[at:at + size], "little", signed=kind != 0x30), at + size
    if kind in (0xE7, 0xEF, 0xA7, 0xAF):          # NVARCHAR, NCHAR, VARCHAR, CHAR
        max_length = struct.unpack_from("<H", data, at)[0]
        at += 2 + 5
        encoding = "utf-16-le" if kind in (0xE7, 0xEF) else "latin-1"
        if max_length == 0xFFFF:                  # PLP: total length, then chunks
            total = struct.unpack_from("<Q", data, at)[0]
            at += 8
            if total == 0xFFFFFFFFFFFFFFFF:
                return None, at
            text = bytearray()
            while True:
                size = struct.unpack_from("<I", data, at)[0]
                at += 4
                if size == 0:
                    return text.decode(encoding), at
                text += data[at:at + size]
                at += size
        size = struct.unpack_from("<H", data, at)[0]
        at += 2
        if size == 0xFFFF:
            return None, at
        return data[at:at + size].decode(encoding), at + size
    raise ValueError("parameter type 0x%02X is not served" % kind)


def skip_headers(data):
    return data[struct.unpack_from("<I", data, 0)[0]:]


class Session(socketserver.BaseRequestHandler):
    def receive(self):
        message, kind = bytearray(), None
        while True:
            header = self.read(8)
            if not header:
                return None, None
            kind, status, length = header[0], header[1], struct.unpack(">H", header[2:4])[0]
            message += self.read(length - 8)
            if status & 0x01:
                return kind, bytes(message)

    def read(self, count):
        data = bytearray()
        while len(data) < count:
            chunk = self.request.recv(count - len(data))
            if not chunk:
                return b""
            data += chunk
        return bytes(data)

    def send(self, payload):
        body = PACKET_SIZE - 8
        chunks = [payload[i:i + body] for i in range(0, len(payload), body)] or [b""]
        for number, chunk in enumerate(chunks):
            last = number == len(chunks) - 1
            self.request.sendall(struct.pack(">BBHHBB", REPLY, 1 if last else 0, len(chunk) + 8, 0, number + 1, 0) + chunk)

    def handle(self):
        self.database = sqlite3.connect(self.server.database, check_same_thread=False)
        while True:
            kind, message = self.receive()
            if kind is None:
                return
            if kind == PRELOGIN:
                self.send(self.prelogin())
            elif kind == LOGIN:
                self.send(self.login())
            elif kind == BATCH:
                self.send(self.execute(skip_headers(message).decode("utf-16-le"), {}, done))
            elif kind == RPC:
                self.send(self.rpc(skip_headers(message)))
            elif kind == ATTENTION:
                self.send(done(status=0x20))

    def prelogin(self):
        options = [(0x00, bytes([11, 0, 0, 0, 0, 0])), (0x01, b"\x02"), (0x02, b"\x00"), (0x03, b""), (0x04, b"\x00")]
        offset, table, data = 5 * len(options) + 1, bytearray(), bytearray()
        for token, value in options:
            table += struct.pack(">BHH", token, offset + len(data), len(value))
            data += value
        return bytes(table) + b"\xFF" + bytes(data)

    def login(self):
        name = "sql stand-in"
        ack = bytes([1]) + bytes([0x74, 0x00, 0x00, 0x04]) + b_varchar(name) + bytes([11, 0, 0, 0])
        return (env_change(1, b_varchar("RoboTools"), b_varchar("master"))
                + env_change(7, bytes([5]) + COLLATION, b"\x00")
                + env_change(4, b_varchar(str(PACKET_SIZE)), b_varchar(str(PACKET_SIZE)))
                + struct.pack("<BH", 0xAD, len(ack)) + ack + done())

    def rpc(self, data):
        if data[:2] == b"\xFF\xFF":
            procedure, at = PROCEDURE_IDS.get(struct.unpack_from("<H", data, 2)[0], "?"), 4
        else:
            size = struct.unpack_from("<H", data, 0)[0]
            procedure, at = data[2:2 + 2 * size].decode("utf-16-le"), 2 + 2 * size
        at += 2
        parameters = []
        while at < len(data):
            size = data[at]
            name = data[at + 1:at + 1 + 2 * size].decode("utf-16-le")
            at += 1 + 2 * size + 1
            value, at = read_value(data, at)
            parameters.append((name.lstrip("@"), value))
        if procedure == "sp_executesql":
            statement, values = parameters[0][1], dict(parameters[2:])
        else:
            with lock:
                row = self.database.execute("SELECT body FROM sys_procedures WHERE name = ?", (procedure,)).fetchone()
            if row is None:
                return error("Could not find stored procedure '%s'." % procedure) + done(0xFE, 0x02)
            statement, values = row[0], dict(parameters)
        end = lambda token=0xFF, status=0, count=0: done(0xFF, status | 0x01, count)
        return self.execute(statement, values, end) + b"\x79" + struct.pack("<i", 0) + done(0xFE)

    def execute(self, statement, values, end):
        statement = statement.replace("INFORMATION_SCHEMA.", "INFORMATION_SCHEMA_")
        try:
            with lock:
                cursor = self.database.cursor()
                tokens = bytearray()
                for part in [s for s in statement.split(";") if s.strip()]:
                    cursor.execute(part, {k: v for k, v in values.items() if "@" + k in part})
                    if cursor.description:
                        rows = cursor.fetchall()
                        tokens += result_set(cursor, rows) + end(count=len(rows))
                    else:
                        tokens += end(count=max(cursor.rowcount, 0))
                self.database.commit()
            return bytes(tokens) or end()
        except sqlite3.Error as e:
            return error(str(e)) + end(status=0x02)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=14330)
    parser.add_argument("--seed", required=True)
    parser.add_argument("--db", required=True)
    args = parser.parse_args()
    if not os.path.exists(args.db):
        with sqlite3.connect(args.db) as database, open(args.seed) as seed:
            database.executescript(seed.read())
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(("127.0.0.1", args.port), Session)
    server.daemon_threads = True
    server.database = args.db
    server.serve_forever()


if __name__ == "__main__":
    main()
