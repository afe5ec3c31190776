#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, for CalmeVia's example and tests. It is NOT SQL Server.
It speaks just enough TDS for Mono's System.Data.SqlClient, accepts any user and password, and keeps each
database (the connection string's Database) in a SQLite file of DATAFOLDER. T-SQL is not parsed: the few forms
that the library writes are turned into SQLite's, the rest runs as it is.
Usage: python3 stubs/sqlserver.py PORT DATAFOLDER"""
import datetime, os, re, socketserver, sqlite3, struct, sys

COLLATION = b"\x09\x04\xd0\x00\x34"
BASE = datetime.datetime(1900, 1, 1)
FMT = re.compile(r"(?is)\s*SET FMTONLY OFF; SET NO_BROWSETABLE ON;( SET FMTONLY ON;)?(.*?)\s*SET FMTONLY OFF; SET NO_BROWSETABLE OFF;\s*$")

def bvar(s): return bytes([len(s)]) + s.encode("utf-16le")
def usvar(s): return struct.pack("<H", len(s)) + s.encode("utf-16le")
def token(t, body): return bytes([t]) + struct.pack("<H", len(body)) + body
def done(status=0, count=None, t=0xFD):
	return struct.pack("<BHHQ", t, status | (0x10 if count is not None else 0), 0, count or 0)

def ticks(d):  # datetime -> (days since 1900, 1/300 s since midnight)
	t = d - datetime.datetime(d.year, d.month, d.day)
	return (d - BASE).days, round((t.seconds + t.microseconds / 1e6) * 300)

def dtext(days, tk):  # the one text form of a datetime in the databases
	d = BASE + datetime.timedelta(days=days, milliseconds=round(tk * 10 / 3))
	return d.strftime("%Y-%m-%d %H:%M:%S.") + "%03d" % (d.microsecond // 1000)

def coltype(decl, values):
	d = decl.lower()
	if not d:
		v = next((v for v in values if v is not None), None)
		d = "bigint" if isinstance(v, int) else "float" if isinstance(v, float) else ""
	if "bigint" in d: return "bigint", b"\x26\x08"
	if "int" in d: return "int", b"\x26\x04"
	if "bit" in d: return "bit", b"\x68\x01"
	if re.search("float|real|dec|num|money|double", d): return "float", b"\x6d\x08"
	if "date" in d or "time" in d: return "datetime", b"\x6f\x08"
	n = re.search(r"\((\d+)\)", d)
	return "str", b"\xe7" + struct.pack("<H", 2 * int(n.group(1)) if n else 8000) + COLLATION

def value(kind, v):
	if v is None: return b"\xff\xff" if kind == "str" else b"\x00"
	if kind == "int": return b"\x04" + struct.pack("<i", int(v))
	if kind == "bigint": return b"\x08" + struct.pack("<q", int(v))
	if kind == "bit": return b"\x01" + bytes([int(v) != 0])
	if kind == "float": return b"\x08" + struct.pack("<d", float(v))
	if kind == "datetime": return b"\x08" + struct.pack("<iI", *ticks(datetime.datetime.fromisoformat(str(v))))
	b = str(v).encode("utf-16le")
	return struct.pack("<H", len(b)) + b

class Session(socketserver.BaseRequestHandler):
	def read(self, n):
		b = b""
		while len(b) < n:
			c = self.request.recv(n - len(b))
			if not c: raise EOFError
			b += c
		return b

	def send(self, data):
		for i in range(0, len(data), 4088):
			part = data[i:i + 4088]
			last = 1 if i + 4088 >= len(data) else 0
			self.request.sendall(struct.pack(">BBHHBB", 4, last, len(part) + 8, 0, 1, 0) + part)

	def handle(self):
		try:
			while True:
				kind, msg, status = None, b"", 0
				while not status & 1:
					kind, status, length = struct.unpack(">BBH", self.read(4))
					msg += self.read(length - 4)[4:]
				if kind == 0x12:  # prelogin: version and encryption not supported
					self.send(b"\x00\x00\x0b\x00\x06\x01\x00\x11\x00\x01\xff" + bytes(6) + b"\x02")
				elif kind == 0x10:
					self.login(msg)
				elif kind == 0x01:
					self.send(self.batch(msg[struct.unpack("<I", msg[:4])[0]:].decode("utf-16le")))
				elif kind == 0x03:
					self.send(self.rpc(msg[struct.unpack("<I", msg[:4])[0]:]))
		except (EOFError, ConnectionError):
			pass

	def login(self, msg):
		off, n = struct.unpack("<HH", msg[68:72])
		name = msg[off:off + 2 * n].decode("utf-16le") or "master"
		self.db = sqlite3.connect(os.path.join(sys.argv[2], name + ".db"), timeout=30, isolation_level=None)
		self.db.execute("create table if not exists _procs (name text primary key, body text)")
		env = token(0xE3, b"\x07\x05" + COLLATION + b"\x00")
		ack = token(0xAD, b"\x01\x74\x00\x00\x04" + bvar("CalmeVia stand-in") + b"\x01\x00\x00\x00")
		self.send(env + ack + done())

	def batch(self, sql):
		m = FMT.match(sql)
		browse, fmtonly = m is not None, m is not None and m.group(1) is not None
		sql = m.group(2) if m else sql
		try:
			p = re.match(r"(?is)\s*create\s+proc(?:edure)?\s+(\S+)\s+as\s+(.*)", sql)
			if p:
				self.db.execute("insert or replace into _procs values (?, ?)", (p.group(1).lower(), p.group(2)))
				return done()
			out, n = self.run(sql, {}, browse, fmtonly)
			return out + done(0, n)
		except Exception as e:
			return self.error(str(e))

	def rpc(self, msg):
		n, = struct.unpack("<H", msg[:2])
		if n == 0xFFFF: proc, pos = struct.unpack("<H", msg[2:4])[0], 4
		else: proc, pos = msg[2:2 + 2 * n].decode("utf-16le"), 2 + 2 * n
		pos += 2
		params = []
		while pos < len(msg):
			n = msg[pos]
			name = msg[pos + 1:pos + 1 + 2 * n].decode("utf-16le")
			v, pos = self.param(msg, pos + 2 + 2 * n)
			params.append((name, v))
		try:
			if proc == 10:  # sp_executesql: statement, declarations, @p1..
				out, n = self.run(params[0][1], {k.lstrip("@"): v for k, v in params[2:]}, False, False)
			else:
				body = self.db.execute("select body from _procs where name = ?", (proc.lower(),)).fetchone()
				if body is None: return self.error("Could not find stored procedure '%s'." % proc, 2812, 0xFE)
				out, n = self.run(body[0], {}, False, False)
			return out + done(0x01, n, 0xFF) + done(0, None, 0xFE)
		except Exception as e:
			return self.error(str(e), 50000, 0xFE)

	def param(self, msg, pos):  # the value of one RPC parameter, from its type info
		t = msg[pos]
		if t in (0xE7, 0xEF, 0xA7, 0xAF):
			n, = struct.unpack("<H", msg[pos + 8:pos + 10])
			pos += 10
			raw = msg[pos:pos + n] if n != 0xFFFF else None
			v = None if raw is None else raw.decode("utf-16le" if t in (0xE7, 0xEF) else "cp1252")
			return v, pos + (0 if raw is None else n)
		n = msg[pos + 2]
		raw, pos = msg[pos + 3:pos + 3 + n], pos + 3 + n
		if n == 0: return None, pos
		if t == 0x6D: return struct.unpack("<d", raw)[0], pos
		if t == 0x6F: return dtext(*struct.unpack("<iI", raw)), pos
		return int.from_bytes(raw, "little", signed=True), pos

	def run(self, sql, params, browse, fmtonly):
		now = dtext(*ticks(datetime.datetime.now()))
		sql = re.sub(r"(?i)^\s*delete\s+(?!from\s)", "delete from ", sql)
		sql = re.sub(r"(?i)getdate\(\)", "'%s'" % now, sql)
		sql = re.sub(r"(?i)\{\s*d\s*'([^']*)'\s*\}", r"'\1 00:00:00.000'", sql)
		cur = self.db.execute(sql, params)
		if cur.description is None:
			return b"", cur.rowcount if cur.rowcount >= 0 else None
		rows = cur.fetchall()
		try:
			self.db.execute("create temp view _v as " + sql, params)
			decl = [r[2] for r in self.db.execute("pragma temp.table_info(_v)")]
		except sqlite3.Error:
			decl = [""] * len(cur.description)
		finally:
			self.db.execute("drop view if exists temp._v")
		names = [d[0] for d in cur.description]
		keys, table = set(), re.search(r"(?i)\bfrom\s+\[?(\w+)", sql)
		if browse and table:
			keys = {r[1].lower() for r in self.db.execute("pragma table_info(%s)" % table.group(1)) if r[5]}
		kinds, meta = [], struct.pack("<H", len(names))
		for i, name in enumerate(names):
			kind, info = coltype(decl[i], [r[i] for r in rows])
			kinds.append(kind)
			meta += struct.pack("<IH", 0, 0x08 if name.lower() in keys else 0x09) + info + bvar(name)
		out = b"\x81" + meta
		if browse and table:
			out += token(0xA4, b"\x01" + usvar(table.group(1)))
			out += token(0xA5, b"".join(bytes([i + 1, 1, 8 if n.lower() in keys else 0]) for i, n in enumerate(names)))
		if fmtonly: return out, None
		for r in rows:
			out += b"\xd1" + b"".join(value(k, v) for k, v in zip(kinds, r))
		return out, len(rows)

	def error(self, text, number=50000, t=0xFD):
		body = struct.pack("<iBB", number, 1, 16) + usvar(text) + bvar("stand-in") + bvar("") + struct.pack("<i", 1)
		return token(0xAA, body) + done(0x02, None, t)

if __name__ == "__main__":
	socketserver.ThreadingTCPServer.allow_reuse_address = True
	socketserver.ThreadingTCPServer.daemon_threads = True
	socketserver.ThreadingTCPServer(("127.0.0.1", int(sys.argv[1])), Session).serve_forever()
