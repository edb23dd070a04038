/*
 * Serves one client socket in the TDS protocol and hands SQL batches and sp_executesql calls to a
 * Backend object, which reports Npgsql errors, rather than to a SQL Server engine. Run reads
 * either plain TDS packets or, once the client opens MARS sessions, SMP frames whose payloads are
 * buffered per session until whole packets can be taken. Packets are joined per session until the
 * end-of-message status bit, then dispatched by packet type. The reply tokens gathered in a
 * TokenWriter are split into packets no larger than the packet size set at login.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using NpgsqlTypes;

namespace SqlServerStandIn;

/// <summary>One client connection: TDS packets (inside SMP frames once the client uses MARS), PRELOGIN,
/// LOGIN7, SQL batches, RPC sp_executesql, transaction manager requests and attention.</summary>
sealed class TdsConnection
{
    const byte PktBatch = 1, PktRpc = 3, PktReply = 4, PktAttention = 6, PktTransMgr = 14, PktLogin7 = 16, PktPrelogin = 18;
    const byte SmpSyn = 1, SmpAck = 2, SmpFin = 4, SmpData = 8;

    sealed class Session { public ushort Id; public bool Smp; public uint SeqOut, SeqIn; public MemoryStream Raw = new(), Msg = new(); public byte Type, Status; }

    readonly Stream net;
    readonly int spid;
    readonly Dictionary<ushort, Session> sessions = new();
    readonly Backend db = new();
    int packetSize = 4096;
    string loginDb = "master", user = "";
    long tranId;
    static readonly bool MarsAllowed = Environment.GetEnvironmentVariable("TDS_MARS") != "0";

    public TdsConnection(TcpClient client, int spid) { net = client.GetStream(); this.spid = spid; }

    public void Run()
    {
        try
        {
            var plain = new Session();
            while (true)
            {
                var first = ReadExact(1, allowEof: true);
                if (first == null) return;
                if (first[0] == 0x53)
                {   // SMP (MARS) frame
                    var h = ReadExact(15);
                    byte flags = h[0]; ushort sid = BinaryPrimitives.ReadUInt16LittleEndian(h.AsSpan(1));
                    int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(3));
                    uint seq = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(7));
                    var payload = ReadExact(len - 16);
                    if ((flags & SmpSyn) != 0) { sessions[sid] = new Session { Id = sid, Smp = true }; continue; }
                    if ((flags & SmpFin) != 0) { sessions.Remove(sid); continue; }
                    if ((flags & SmpData) == 0 || !sessions.TryGetValue(sid, out var s)) continue;
                    s.SeqIn = seq;
                    WriteSmp(s, SmpAck, Array.Empty<byte>());
                    s.Raw.Write(payload);
                    while (TakePacket(s, out var header, out var body)) OnPacket(s, header, body);
                }
                else
                {
                    var rest = ReadExact(7);
                    var header = new byte[8]; header[0] = first[0]; rest.CopyTo(header, 1);
                    int len = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
                    OnPacket(plain, header, ReadExact(len - 8));
                }
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception e) { Backend.Log("connection failed: " + e); }
        finally { db.Dispose(); net.Dispose(); }
    }

    byte[] ReadExact(int n, bool allowEof = false)
    {
        var b = new byte[n]; int got = 0;
        while (got < n)
        {
            int r = net.Read(b, got, n - got);
            if (r == 0) { if (allowEof && got == 0) return null; throw new IOException("client closed"); }
            got += r;
        }
        return b;
    }

    static bool TakePacket(Session s, out byte[] header, out byte[] body)
    {
        header = body = null;
        var buf = s.Raw.ToArray();
        if (buf.Length < 8) return false;
        int len = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(2));
        if (buf.Length < len) return false;
        header = buf[..8]; body = buf[8..len];
        s.Raw = new MemoryStream(); s.Raw.Write(buf, len, buf.Length - len);
        return true;
    }

    void OnPacket(Session s, byte[] header, byte[] body)
    {
        if (s.Msg.Length == 0) { s.Type = header[0]; s.Status = header[1]; }
        s.Msg.Write(body);
        if ((header[1] & 1) == 0) return; // not end of message yet
        var msg = s.Msg.ToArray(); s.Msg = new MemoryStream();
        var w = new TokenWriter();
        try { Handle(s.Type, s.Status, msg, w); }
        catch (Exception e)
        {
            Backend.Log("request failed: " + e);
            w.Message(true, 50000, 16, "stand-in: " + e.Message);
            w.Done(TokenWriter.TokDone, TokenWriter.DoneError, 0, 0);
        }
        Send(s, w.ToArray());
    }

    // ---------------- sending ----------------
    void Send(Session s, byte[] data)
    {
        int max = packetSize - 8, off = 0;
        do
        {
            int n = Math.Min(max, data.Length - off);
            var p = new byte[n + 8];
            p[0] = PktReply; p[1] = (byte)(off + n >= data.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)(n + 8));
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(4), (ushort)spid);
            Array.Copy(data, off, p, 8, n);
            if (s.Smp) WriteSmp(s, SmpData, p); else net.Write(p);
            off += n;
        } while (off < data.Length);
        net.Flush();
    }

    void WriteSmp(Session s, byte flags, byte[] payload)
    {
        var h = new byte[16 + payload.Length];
        h[0] = 0x53; h[1] = flags;
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(2), s.Id);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(4), (uint)h.Length);
        if (flags == SmpData) s.SeqOut++;
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(8), s.SeqOut);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(12), s.SeqIn + 4);
        payload.CopyTo(h, 16);
        net.Write(h);
    }

    // ---------------- requests ----------------
    void Handle(byte type, byte status, byte[] m, TokenWriter w)
    {
        switch (type)
        {
            case PktPrelogin: Prelogin(m, w); return;
            case PktLogin7: Login(m, w); return;
            case PktAttention: w.Done(TokenWriter.TokDone, TokenWriter.DoneAttn, 0, 0); return;
        }
        if ((status & 0x18) != 0) ResetConnection((status & 0x08) != 0, w);
        int pos = (int)BinaryPrimitives.ReadUInt32LittleEndian(m); // skip ALL_HEADERS
        switch (type)
        {
            case PktBatch:
                db.Execute(Encoding.Unicode.GetString(m, pos, m.Length - pos), new List<Param>(), w, false, d => DatabaseChanged(d, w));
                break;
            case PktRpc: Rpc(m, pos, w); break;
            case PktTransMgr: TransMgr(m, pos, w); break;
            default: throw new NotSupportedException("TDS packet type " + type);
        }
    }

    void Prelogin(byte[] m, TokenWriter w)
    {
        bool mars = false;
        for (int i = 0; i < m.Length && m[i] != 0xFF; i += 5)
            if (m[i] == 4) mars = m[BinaryPrimitives.ReadUInt16BigEndian(m.AsSpan(i + 1))] == 1;
        mars &= MarsAllowed;
        // Encryption is always refused here, whereas SQL Server can negotiate TLS during PRELOGIN.
        byte[][] opts = { new byte[] { 11, 0, 0x08, 0x34, 0, 0 }, new byte[] { 2 /* ENCRYPT_NOT_SUP */ }, new byte[] { 0 }, new byte[] { (byte)(mars ? 1 : 0) } };
        int off = opts.Length * 5 + 1;
        for (int i = 0; i < opts.Length; i++)
        {
            w.Byte((byte)(i == 3 ? 4 : i)); w.Byte((byte)(off >> 8)); w.Byte((byte)off); w.Byte(0); w.Byte((byte)opts[i].Length);
            off += opts[i].Length;
        }
        w.Byte(0xFF);
        foreach (var o in opts) w.Bytes(o);
    }

    void Login(byte[] m, TokenWriter w)
    {
        string Str(int at) { int o = BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(at)), n = BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(at + 2)); return Encoding.Unicode.GetString(m, o, n * 2); }
        packetSize = Math.Clamp((int)BinaryPrimitives.ReadUInt32LittleEndian(m.AsSpan(8)), 512, 32767);
        if (packetSize == 512 && BinaryPrimitives.ReadUInt32LittleEndian(m.AsSpan(8)) == 0) packetSize = 4096;
        // No password is read or checked here, unlike SQL Server, which rejects a LOGIN7 with
        // wrong credentials; only a database the backend reports as missing makes the login fail.
        user = Str(40);
        var dbName = Str(68);
        if (dbName == "") dbName = "master";
        try { db.Open(dbName); }
        catch (Npgsql.PostgresException e) when (e.SqlState == "3D000")
        {
            w.Message(true, 4060, 11, $"Cannot open database \"{dbName}\" requested by the login. The login failed.");
            w.Message(true, 18456, 14, $"Login failed for user '{user}'.");
            w.Done(TokenWriter.TokDone, TokenWriter.DoneError, 0, 0);
            return;
        }
        loginDb = dbName;
        w.EnvChange(1, dbName, "master");
        w.Message(false, 5701, 0, $"Changed database context to '{dbName}'.");
        w.EnvChangeBin(7, TokenWriter.Collation, null);
        w.EnvChange(2, "us_english", "");
        w.LoginAck("Microsoft SQL Server");
        w.EnvChange(4, packetSize.ToString(), "4096");
        w.Done(TokenWriter.TokDone, 0, 0, 0);
    }

    void DatabaseChanged(string newDb, TokenWriter w) => w.EnvChange(1, newDb, "master");

    void ResetConnection(bool resetTransaction, TokenWriter w)
    {
        // Only the transaction and the current database are reset here, whereas SQL Server's
        // connection reset also clears other session state such as temporary tables and SET
        // options.
        if (resetTransaction && db.InTransaction) { db.Rollback(null); }
        if (!string.Equals(db.Database, loginDb, StringComparison.OrdinalIgnoreCase)) { db.Open(loginDb); w.EnvChange(1, loginDb, "master"); }
        w.EnvChangeBin(18, null, null);
    }

    void TransMgr(byte[] m, int pos, TokenWriter w)
    {
        int req = BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(pos)); pos += 2;
        string Name() { if (pos >= m.Length) return ""; int n = m[pos++]; var s = Encoding.Unicode.GetString(m, pos, n * 2); pos += n * 2; return s; }
        byte[] Descriptor() => BitConverter.GetBytes(tranId);
        switch (req)
        {
            case 5: // begin
                // The isolation level byte of the begin request is skipped, so it has no effect
                // here, unlike SQL Server, which applies it to the new transaction.
                pos++; Name();
                db.Begin(); tranId++;
                w.EnvChangeBin(8, Descriptor(), null);
                break;
            case 7: // commit
                Name();
                var old = Descriptor(); db.Commit(); w.EnvChangeBin(9, null, old);
                if (pos < m.Length && (m[pos] & 1) != 0) { db.Begin(); tranId++; w.EnvChangeBin(8, Descriptor(), null); }
                break;
            case 8: // rollback (whole transaction, or to a savepoint when named)
                var name = Name();
                if (name != "" && db.InTransaction) { db.Rollback(name); break; }
                old = Descriptor(); db.Rollback(null); w.EnvChangeBin(10, null, old);
                if (pos < m.Length && (m[pos] & 1) != 0) { db.Begin(); tranId++; w.EnvChangeBin(8, Descriptor(), null); }
                break;
            case 9: db.Save(Name()); break;
            // Distributed transaction requests, such as propagating a DTC transaction, end here
            // with NotSupportedException, while SQL Server handles them.
            default: throw new NotSupportedException("transaction manager request " + req);
        }
        w.Done(TokenWriter.TokDone, 0, 0, 0);
    }

    void Rpc(byte[] m, int pos, TokenWriter w)
    {
        var r = new ParamReader(m, pos);
        while (!r.End)
        {
            int nameLen = r.UShort();
            // A procedure called by an id other than 10 gets the name procid. Like any procedure
            // other than sp_executesql, it then gets error 2812, whereas SQL Server runs stored
            // procedures.
            string proc = nameLen == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "procid") : r.Chars(nameLen);
            r.UShort(); // option flags
            var ps = new List<Param>();
            while (!r.End && r.Peek != 0x80 && r.Peek != 0xFF && r.Peek != 0xFE) ps.Add(r.ReadParam());
            bool ok;
            if (proc.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) && ps.Count > 0)
            {
                // The parameter declaration string is dropped, so each parameter's type comes only
                // from its own TYPE_INFO, whereas SQL Server types the parameters from that
                // declaration.
                var named = ps.Skip(2).ToList();
                ok = db.Execute(ps[0].Value as string ?? "", named, w, true, d => DatabaseChanged(d, w));
            }
            else
            {
                w.Message(true, 2812, 16, $"Could not find stored procedure '{proc}'.");
                ok = false;
            }
            w.ReturnStatus(ok ? 0 : -6);
            if (!r.End) r.Byte(); // batch separator
            w.Done(TokenWriter.TokDoneProc, (ushort)((ok ? 0 : TokenWriter.DoneError) | (r.End ? 0 : TokenWriter.DoneMore)), 0, 0);
        }
    }

    /// <summary>Reads RPC parameters (name, status, TYPE_INFO, value) and converts them for Npgsql.</summary>
    sealed class ParamReader
    {
        readonly byte[] m; int pos;
        public ParamReader(byte[] m, int pos) { this.m = m; this.pos = pos; }
        public bool End => pos >= m.Length;
        public byte Peek => m[pos];
        public byte Byte() => m[pos++];
        public int UShort() { int v = BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(pos)); pos += 2; return v; }
        int Int() { int v = BinaryPrimitives.ReadInt32LittleEndian(m.AsSpan(pos)); pos += 4; return v; }
        byte[] Take(int n) { var b = m.AsSpan(pos, n).ToArray(); pos += n; return b; }
        public string Chars(int n) { var s = Encoding.Unicode.GetString(m, pos, n * 2); pos += n * 2; return s; }

        public Param ReadParam()
        {
            var p = new Param { Name = Chars(Byte()) };
            // The by-ref flag is skipped and no return value tokens are sent, so output parameters
            // never come back, unlike SQL Server.
            Byte(); // status flags (by-ref, default)
            byte t = Byte();
            switch (t)
            {
                case 0x30: Fixed(p, Take(1)); break;                         // tinyint
                case 0x34: Int(p, Take(2)); break;
                case 0x38: Int(p, Take(4)); break;
                case 0x7F: Int(p, Take(8)); break;
                case 0x32: Bit(p, Take(1)); break;
                case 0x3E: Flt(p, Take(8)); break;
                case 0x3B: Flt(p, Take(4)); break;
                case 0x3D: DateTimeVal(p, Take(8)); break;
                case 0x3A: DateTimeVal(p, Take(4)); break;
                case 0x3C: Money(p, Take(8)); break;
                case 0x7A: Money(p, Take(4)); break;
                case 0x1F: p.Type = NpgsqlDbType.Unknown; break;
                case 0x26: Byte(); Int(p, Var()); break;
                case 0x68: Byte(); Bit(p, Var()); break;
                case 0x6D: Byte(); Flt(p, Var()); break;
                case 0x6E: Byte(); Money(p, Var()); break;
                case 0x6F: Byte(); DateTimeVal(p, Var()); break;
                case 0x24: Byte(); { var b = Var(); p.Type = NpgsqlDbType.Uuid; p.Value = b == null ? null : new Guid(b); } break;
                case 0x6A: case 0x6C: case 0x37: case 0x3F:
                    {
                        Byte(); Byte(); int scale = Byte(); var b = Var();
                        p.Type = NpgsqlDbType.Numeric;
                        if (b != null)
                        {
                            var mag = new System.Numerics.BigInteger(b.AsSpan(1), isUnsigned: true);
                            decimal d = (decimal)mag / (decimal)Math.Pow(10, scale);
                            p.Value = b[0] == 0 ? -d : d;
                        }
                    }
                    break;
                case 0x28: { var b = Var(); p.Type = NpgsqlDbType.Date; p.Value = b == null ? null : new DateTime(1, 1, 1).AddDays(b[0] | b[1] << 8 | b[2] << 16); } break;
                case 0x29: { int sc = Byte(); var b = Var(); p.Type = NpgsqlDbType.Time; p.Value = b == null ? null : TimeSpan.FromTicks(Time(b, b.Length, sc)); } break;
                case 0x2A: case 0x2B:
                    {
                        int sc = Byte(); var b = Var();
                        p.Type = NpgsqlDbType.Timestamp;
                        if (b != null)
                        {
                            int tl = b.Length - 3 - (t == 0x2B ? 2 : 0);
                            var d = new DateTime(1, 1, 1).AddDays(b[tl] | b[tl + 1] << 8 | b[tl + 2] << 16).AddTicks(Time(b, tl, sc));
                            p.Value = d; // datetimeoffset: the UTC value
                        }
                    }
                    break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    {
                        int max = UShort(); Take(5);
                        var b = max == 0xFFFF ? Plp() : Var2();
                        p.Type = NpgsqlDbType.Unknown; p.IsString = true; // untyped: PostgreSQL infers from the context
                        p.Value = b == null ? null : (t == 0xE7 || t == 0xEF ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b));
                    }
                    break;
                case 0x23: case 0x63:
                    {
                        Int(); Take(5); int n = Int();
                        p.Type = NpgsqlDbType.Unknown; p.IsString = true;
                        p.Value = n < 0 ? null : (t == 0x63 ? Encoding.Unicode.GetString(Take(n)) : Encoding.Latin1.GetString(Take(n)));
                    }
                    break;
                case 0xA5: case 0xAD: { int max = UShort(); p.Type = NpgsqlDbType.Bytea; p.Value = max == 0xFFFF ? Plp() : Var2(); } break;
                case 0x22: { Int(); int n = Int(); p.Type = NpgsqlDbType.Bytea; p.Value = n < 0 ? null : Take(n); } break;
                default: throw new NotSupportedException($"parameter {p.Name}: TDS type 0x{t:X2}");
            }
            return p;
        }

        byte[] Var() { int n = Byte(); return n == 0 ? null : Take(n); }
        byte[] Var2() { int n = UShort(); return n == 0xFFFF ? null : Take(n); }
        byte[] Plp()
        {
            ulong total = BinaryPrimitives.ReadUInt64LittleEndian(m.AsSpan(pos)); pos += 8;
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            for (int n; (n = Int()) != 0;) ms.Write(Take(n));
            return ms.ToArray();
        }
        static long Time(byte[] b, int len, int scale)
        {
            long v = 0; for (int i = len - 1; i >= 0; i--) v = (v << 8) | b[i];
            for (int i = scale; i < 7; i++) v *= 10;
            return v;
        }

        static void Fixed(Param p, byte[] b) { p.Type = NpgsqlDbType.Smallint; p.Value = (short)b[0]; }
        static void Int(Param p, byte[] b)
        {
            if (b == null) { p.Type = NpgsqlDbType.Bigint; return; }
            switch (b.Length)
            {
                case 1: p.Type = NpgsqlDbType.Smallint; p.Value = (short)b[0]; break;
                case 2: p.Type = NpgsqlDbType.Smallint; p.Value = BitConverter.ToInt16(b); break;
                case 4: p.Type = NpgsqlDbType.Integer; p.Value = BitConverter.ToInt32(b); break;
                default: p.Type = NpgsqlDbType.Bigint; p.Value = BitConverter.ToInt64(b); break;
            }
        }
        // bit: untyped "1"/"0" so that it fits both int flag columns and boolean expressions
        static void Bit(Param p, byte[] b) { p.Type = NpgsqlDbType.Unknown; p.Value = b == null ? null : (b[0] != 0 ? "1" : "0"); }
        static void Flt(Param p, byte[] b)
        {
            p.Type = b?.Length == 4 ? NpgsqlDbType.Real : NpgsqlDbType.Double;
            p.Value = b == null ? null : b.Length == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
        }
        static void Money(Param p, byte[] b)
        {
            p.Type = NpgsqlDbType.Numeric;
            if (b == null) return;
            long v = b.Length == 4 ? BitConverter.ToInt32(b) : ((long)BitConverter.ToInt32(b, 0) << 32) | BitConverter.ToUInt32(b, 4);
            p.Value = v / 10000m;
        }
        static void DateTimeVal(Param p, byte[] b)
        {
            p.Type = NpgsqlDbType.Timestamp;
            if (b == null) return;
            var d = new DateTime(1900, 1, 1);
            p.Value = b.Length == 4
                ? d.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2))
                : d.AddDays(BitConverter.ToInt32(b, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(b, 4) * (TimeSpan.TicksPerSecond / 300.0)));
        }
    }
}
