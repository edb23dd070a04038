/*
 * Appends TDS tokens to an in-memory stream in the order they are called. The caller sends the
 * bytes from ToArray, and Length reports how many have been written. Some fields are written with
 * fixed values where a real SQL Server would report the actual state.
 */
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

/// <summary>Builds a TDS token stream (the body of a tabular-result message).</summary>
sealed class TokenWriter
{
    public const ushort DoneMore = 0x1, DoneError = 0x2, DoneInXact = 0x4, DoneCount = 0x10, DoneAttn = 0x20;
    public const ushort CmdSelect = 0xC1, CmdInsert = 0xC3, CmdDelete = 0xC4, CmdUpdate = 0xC5;
    public const byte TokDone = 0xFD, TokDoneProc = 0xFE, TokDoneInProc = 0xFF;
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS

    readonly MemoryStream ms = new();
    public byte[] ToArray() => ms.ToArray();
    public long Length => ms.Length;

    public void Byte(byte b) => ms.WriteByte(b);
    public void Bytes(byte[] b) => ms.Write(b, 0, b.Length);
    public void UShort(int v) { Byte((byte)v); Byte((byte)(v >> 8)); }
    public void Int(int v) => Bytes(BitConverter.GetBytes(v));
    public void UInt(uint v) => Bytes(BitConverter.GetBytes(v));
    public void Long(long v) => Bytes(BitConverter.GetBytes(v));
    public void BVarChar(string s) { s ??= ""; Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void USVarChar(string s) { s ??= ""; UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public void Done(byte token, ushort status, ushort curCmd, long count)
    {
        Byte(token); UShort(status); UShort(curCmd); Long(count);
    }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        var n = Encoding.Unicode.GetBytes(newValue ?? ""); var o = Encoding.Unicode.GetBytes(oldValue ?? "");
        Byte(0xE3); UShort(3 + n.Length + o.Length); Byte(type);
        Byte((byte)(n.Length / 2)); Bytes(n); Byte((byte)(o.Length / 2)); Bytes(o);
    }

    /// <summary>ENVCHANGE with binary values (collation, transaction descriptors, reset ack).</summary>
    public void EnvChangeBin(byte type, byte[] newValue, byte[] oldValue)
    {
        newValue ??= Array.Empty<byte>(); oldValue ??= Array.Empty<byte>();
        Byte(0xE3); UShort(3 + newValue.Length + oldValue.Length); Byte(type);
        Byte((byte)newValue.Length); Bytes(newValue); Byte((byte)oldValue.Length); Bytes(oldValue);
    }

    public void Message(bool error, int number, byte cls, string text, string server = "cyvaRa-standin")
    {
        text ??= "";
        if (text.Length > 4000) text = text[..4000];
        Byte(error ? (byte)0xAA : (byte)0xAB);
        UShort(4 + 1 + 1 + 2 + text.Length * 2 + 1 + server.Length * 2 + 1 + 4);
        // The trailing line number is always 1 in this stub. A real server reports the line of the
        // batch that raised the message.
        Int(number); Byte(1); Byte(cls); USVarChar(text); BVarChar(server); BVarChar(""); Int(1);
    }

    public void LoginAck(string progName)
    {
        // Every login gets the same acknowledgement bytes and program version. A real server's
        // answer depends on what the client asked for and on its own build.
        Byte(0xAD); UShort(1 + 4 + 1 + progName.Length * 2 + 4);
        Byte(1); Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); BVarChar(progName);
        Bytes(new byte[] { 11, 0, 0x08, 0x34 }); // 11.0.2100
    }

    public void ReturnStatus(int v) { Byte(0x79); Int(v); }

    // ---------------- result sets ----------------

    public enum Kind { Int, Bit, Float, Decimal, DateTime, DateTime2, NVarChar, NVarCharMax, VarBinaryMax }

    public sealed class Column
    {
        public string Name; public Kind Kind; public int Size; public byte Precision, Scale;
    }

    public void ColMetadata(IList<Column> cols)
    {
        Byte(0x81); UShort(cols.Count);
        foreach (var c in cols)
        {
            // In this stub, every column is marked nullable and has user type 0. A real server
            // reports each column's actual nullability and type.
            UInt(0); UShort(0x09); // user type; flags: nullable | updateable-unknown
            switch (c.Kind)
            {
                case Kind.Int: Byte(0x26); Byte((byte)c.Size); break;
                case Kind.Bit: Byte(0x68); Byte(1); break;
                case Kind.Float: Byte(0x6D); Byte((byte)c.Size); break;
                case Kind.Decimal: Byte(0x6A); Byte(DecimalLength(c.Precision)); Byte(c.Precision); Byte(c.Scale); break;
                case Kind.DateTime: Byte(0x6F); Byte(8); break;
                case Kind.DateTime2: Byte(0x2A); Byte(7); break;
                case Kind.NVarChar: Byte(0xE7); UShort(c.Size * 2); Bytes(Collation); break;
                case Kind.NVarCharMax: Byte(0xE7); UShort(0xFFFF); Bytes(Collation); break;
                case Kind.VarBinaryMax: Byte(0xA5); UShort(0xFFFF); break;
            }
            BVarChar(c.Name);
        }
    }

    static byte DecimalLength(int p) => p <= 9 ? (byte)5 : p <= 19 ? (byte)9 : p <= 28 ? (byte)13 : (byte)17;

    public void Row(IList<Column> cols, object[] values)
    {
        Byte(0xD1);
        for (int i = 0; i < cols.Count; i++) Value(cols[i], values[i]);
    }

    void Value(Column c, object v)
    {
        bool isNull = v == null || v is DBNull;
        switch (c.Kind)
        {
            case Kind.Int:
                if (isNull) { Byte(0); break; }
                Byte((byte)c.Size);
                long l = Convert.ToInt64(v);
                if (c.Size == 8) Long(l); else if (c.Size == 4) Int((int)l); else if (c.Size == 2) UShort((int)l); else Byte((byte)l);
                break;
            case Kind.Bit:
                if (isNull) { Byte(0); break; }
                Byte(1); Byte(Convert.ToBoolean(v) ? (byte)1 : (byte)0); break;
            case Kind.Float:
                if (isNull) { Byte(0); break; }
                if (c.Size == 8) { Byte(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(v))); }
                else { Byte(4); Bytes(BitConverter.GetBytes(Convert.ToSingle(v))); }
                break;
            case Kind.Decimal:
                if (isNull) { Byte(0); break; }
                WriteDecimal(Convert.ToDecimal(v), c.Precision, c.Scale); break;
            case Kind.DateTime:
                if (isNull) { Byte(0); break; }
                {
                    var d = (DateTime)v; var day = (d.Date - new DateTime(1900, 1, 1)).Days;
                    var ticks = (uint)Math.Round((d - d.Date).Ticks / (TimeSpan.TicksPerSecond / 300.0));
                    if (ticks >= 300u * 86400) { ticks = 0; day++; }
                    Byte(8); Int(day); UInt(ticks);
                }
                break;
            case Kind.DateTime2:
                if (isNull) { Byte(0); break; }
                {
                    var d = (DateTime)v; long t = (d - d.Date).Ticks; int day = (int)(d.Date.Ticks / TimeSpan.TicksPerDay);
                    Byte(8); for (int i = 0; i < 5; i++) Byte((byte)(t >> (8 * i))); for (int i = 0; i < 3; i++) Byte((byte)(day >> (8 * i)));
                }
                break;
            case Kind.NVarChar:
                if (isNull) { UShort(0xFFFF); break; }
                { var b = Encoding.Unicode.GetBytes(ToText(v)); UShort(b.Length); Bytes(b); }
                break;
            case Kind.NVarCharMax:
            case Kind.VarBinaryMax:
                if (isNull) { Long(-1); break; }
                {
                    var b = c.Kind == Kind.VarBinaryMax ? (byte[])v : Encoding.Unicode.GetBytes(ToText(v));
                    Long(b.Length);
                    if (b.Length > 0) { Int(b.Length); Bytes(b); }
                    Int(0);
                }
                break;
        }
    }

    public static string ToText(object v) => v switch
    {
        string s => s,
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF"),
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => v.ToString()
    };

    void WriteDecimal(decimal d, byte precision, byte scale)
    {
        d = Math.Round(d, Math.Min((int)scale, 28), MidpointRounding.AwayFromZero);
        var bits = decimal.GetBits(d);
        var mant = new BigInteger((uint)bits[0]) | (new BigInteger((uint)bits[1]) << 32) | (new BigInteger((uint)bits[2]) << 64);
        int valScale = (bits[3] >> 16) & 0xFF;
        if (scale > valScale) mant *= BigInteger.Pow(10, scale - valScale);
        else if (scale < valScale) mant /= BigInteger.Pow(10, valScale - scale);
        int len = DecimalLength(precision);
        Byte((byte)len); Byte(d < 0 ? (byte)0 : (byte)1);
        var mb = mant.ToByteArray(isUnsigned: true, isBigEndian: false);
        for (int i = 0; i < len - 1; i++) Byte(i < mb.Length ? mb[i] : (byte)0);
    }
}
