#!/usr/bin/env python3
# Stand-in for SQL Server, for running the module here: it answers the TDS 7.4 requests that
# the module's SqlClient sends (PRELOGIN, LOGIN7, SQL batches, sp_executesql with NVARCHAR
# parameters) and executes each statement for real on a SQLite file, translating the few
# T-SQL forms the project uses. Usage: sqlserver.py [database-file] [port]
import os, re, socketserver, sqlite3, sys

SCHEMA = os.path.join(os.path.dirname(os.path.abspath(__file__)), '..', 'src', 'Schema.sql')
COLLATION = bytes.fromhex('0904D00034')
TRANSLATIONS = [
    (r"(?<![\w'])N'", "'"),
    (r"(?i)DateAdd\(\s*dd\s*,\s*(-?\d+)\s*,\s*GetDate\(\)\s*\)", r"datetime('now', 'localtime', '\1 days')"),
    (r"(?i)INFORMATION_SCHEMA\.Columns", "(SELECT m.name AS TABLE_NAME, c.name AS COLUMN_NAME "
                                         "FROM sqlite_master m, pragma_table_info(m.name) c WHERE m.type = 'table')"),
]
IF_EXISTS = re.compile(r"IF\s+(NOT\s+)?EXISTS\s*\((.*?)\)\s*BEGIN\b(.*)\bEND$", re.I | re.S)


def ucs2(text):
    return text.encode('utf-16-le')


def b_varchar(text):
    return bytes([len(ucs2(text)) // 2]) + ucs2(text)


def us_varchar(text):
    return (len(ucs2(text)) // 2).to_bytes(2, 'little') + ucs2(text)


def nvarchar(text):
    """A row's NVARCHAR value: its length in bytes, then UCS-2."""
    value = ucs2(text)
    return len(value).to_bytes(2, 'little') + value


def token(kind, body):
    return bytes([kind]) + len(body).to_bytes(2, 'little') + body


def done(status, command, count):
    return b'\xfd' + status.to_bytes(2, 'little') + command.to_bytes(2, 'little') + count.to_bytes(8, 'little')


def env_change(kind, new, old):
    return token(0xE3, bytes([kind]) + new + old)


def result_set(description, rows):
    meta = b'\x81' + len(description).to_bytes(2, 'little')
    for column in description:
        meta += b'\0\0\0\0\x01\0\xe7' + (8000).to_bytes(2, 'little') + COLLATION + b_varchar(column[0])
    for row in rows:
        meta += b'\xd1' + b''.join(b'\xff\xff' if v is None else nvarchar(str(v)) for v in row)
    return meta


def split_statements(sql):
    return [s.strip() for s in re.findall(r"(?:[^;']|'[^']*')+", sql) if s.strip()]


def execute(db, sql, params):
    """Runs a batch; returns (tokens before DONE, DONE status, command, row count) per statement."""
    results = []
    for statement in split_statements(sql):
        condition = IF_EXISTS.match(statement)
        if condition:
            exists = db.execute('SELECT EXISTS (%s)' % condition.group(2), params).fetchone()[0]
            if bool(exists) != bool(condition.group(1)):
                results += execute(db, condition.group(3), params)
            continue
        cursor = db.execute(statement, params)
        if cursor.description:
            rows = cursor.fetchall()
            results.append((result_set(cursor.description, rows), 0x10, 0xC1, len(rows)))
        elif cursor.rowcount >= 0:
            results.append((b'', 0x10, 0xC5, cursor.rowcount))
        else:
            results.append((b'', 0, 0xC5, 0))
    return results


def rpc_parameters(data):
    """Reads an sp_executesql RPC: the statement, then named NVARCHAR parameters."""
    position = 2 + 2 + 2  # FFFF, procedure id, option flags
    values = []
    while position < len(data):
        length = data[position]
        name = data[position + 1:position + 1 + 2 * length].decode('utf-16-le')
        position += 1 + 2 * length + 1  # name, status
        if data[position] != 0xE7:
            raise ValueError('Parameter %s is not NVARCHAR' % name)
        max_length = int.from_bytes(data[position + 1:position + 3], 'little')
        position += 1 + 2 + 5
        if max_length == 0xFFFF:
            total = int.from_bytes(data[position:position + 8], 'little')
            position, value = position + 8, None if total == 0xFFFFFFFFFFFFFFFF else b''
            while value is not None:
                chunk = int.from_bytes(data[position:position + 4], 'little')
                value, position = value + data[position + 4:position + 4 + chunk], position + 4 + chunk
                if chunk == 0:
                    break
        else:
            length = int.from_bytes(data[position:position + 2], 'little')
            value = None if length == 0xFFFF else data[position + 2:position + 2 + length]
            position += 2 + (0 if length == 0xFFFF else length)
        values.append((name, None if value is None else value.decode('utf-16-le')))
    return values[0][1], {name.lstrip('@'): value for name, value in values[2:]}


class Session(socketserver.StreamRequestHandler):
    def handle(self):
        db = sqlite3.connect(self.server.database, isolation_level=None, timeout=30)
        try:
            while True:
                kind, data = self.receive()
                if kind is None:
                    return
                self.answer(db, kind, data)
        finally:
            db.close()

    def receive(self):
        data = b''
        while True:
            header = self.rfile.read(8)
            if len(header) < 8:
                return None, None
            kind = header[0]
            data += self.rfile.read(int.from_bytes(header[2:4], 'big') - 8)
            if header[1] & 0x01:
                return kind, data

    def answer(self, db, kind, data):
        if kind == 0x12:  # PRELOGIN: version, no encryption, no instance, no thread id, no MARS
            options = [(0, bytes.fromhex('0F0007D00000')), (1, b'\x02'), (2, b'\0'), (3, b''), (4, b'\0')]
            offset, head, body = len(options) * 5 + 1, b'', b''
            for option, value in options:
                head += bytes([option]) + (offset + len(body)).to_bytes(2, 'big') + len(value).to_bytes(2, 'big')
                body += value
            return self.send(head + b'\xff' + body)
        if kind == 0x10:  # LOGIN7
            ack = b'\x01' + bytes.fromhex('74000004') + b_varchar('SQL Server stand-in') + bytes.fromhex('0F0007D0')
            return self.send(env_change(1, b_varchar('EvraDex'), b_varchar('master'))
                             + env_change(7, b'\x05' + COLLATION, b'\0')
                             + env_change(2, b_varchar('us_english'), b_varchar(''))
                             + token(0xAD, ack) + env_change(4, b_varchar('4096'), b_varchar('4096'))
                             + done(0, 0, 0))
        try:
            data = data[int.from_bytes(data[:4], 'little'):]  # ALL_HEADERS
            if kind == 0x01:
                sql, params = data.decode('utf-16-le'), {}
            elif kind == 0x03:
                sql, params = rpc_parameters(data)
            else:
                raise ValueError('Unsupported TDS message type %d' % kind)
            for pattern, replacement in TRANSLATIONS:
                sql = re.sub(pattern, replacement, sql)
            results = execute(db, sql, params) or [(b'', 0, 0, 0)]
        except Exception as error:
            message = b'\x50\xc3\0\0\x01\x10' + us_varchar(str(error)) + b_varchar('stand-in') + b_varchar('') + b'\x01\0\0\0'
            return self.send(token(0xAA, message) + done(0x02, 0, 0))
        self.send(b''.join(tokens + done(status | (0x01 if i < len(results) - 1 else 0), command, count)
                           for i, (tokens, status, command, count) in enumerate(results)))

    def send(self, payload):
        for packet, start in enumerate(range(0, max(len(payload), 1), 4088)):
            chunk = payload[start:start + 4088]
            last = 0x01 if start + 4088 >= len(payload) else 0
            self.wfile.write(bytes([0x04, last]) + (len(chunk) + 8).to_bytes(2, 'big') + b'\0\0' + bytes([(packet + 1) % 256, 0]) + chunk)
        self.wfile.flush()


if __name__ == '__main__':
    database = sys.argv[1] if len(sys.argv) > 1 else 'evradex.db'
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 1433
    if not os.path.exists(database):
        with sqlite3.connect(database) as db, open(SCHEMA) as schema:
            db.executescript(schema.read())
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    server = socketserver.ThreadingTCPServer(('127.0.0.1', port), Session)
    server.database = database
    print('SQL Server stand-in on 127.0.0.1:%d, data in %s' % (port, database), flush=True)
    server.serve_forever()
