// Stand-in replacing Microsoft SQL Server for this project's local runs and tests:
// decodes the typed values a client sends (RPC parameters and bulk-load rows).
using System.Text;
using NpgsqlTypes;

namespace SqlServerStandIn;

/// <summary>A TDS TYPE_INFO as sent by the client.</summary>
sealed class TdsValue
{
    public byte Type;
    public int Length;
    public byte Precision, Scale;

    bool IsPlp => Length == 0xFFFF && Type is 0xA5 or 0xA7 or 0xAD or 0xAF or 0xE7 or 0xEF || Type == 0xF1;
    static readonly DateTime Base1900 = new(1900, 1, 1);

    public static TdsValue ReadTypeInfo(TdsReader r)
    {
        var t = new TdsValue { Type = r.Byte() };
        switch (t.Type)
        {
            case 0x1F: case 0x30: case 0x32: case 0x34: case 0x38: case 0x7F:
            case 0x3B: case 0x3E: case 0x3C: case 0x7A: case 0x3D: case 0x3A: case 0x28:
                break;                                                         // fixed length, or DATE
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                t.Length = r.Byte(); break;
            case 0x6A: case 0x6C:
                t.Length = r.Byte(); t.Precision = r.Byte(); t.Scale = r.Byte(); break;
            case 0x29: case 0x2A: case 0x2B:
                t.Scale = r.Byte(); break;
            case 0xA5: case 0xAD:
                t.Length = r.UInt16(); break;
            case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                // The five collation bytes are skipped, so char, varchar and text values are
                // always decoded as Latin-1. SQL Server uses the code page of the collation that
                // was sent.
                t.Length = r.UInt16(); r.Bytes(5); break;
            case 0x22: case 0x23: case 0x63:
                t.Length = r.Int32(); if (t.Type != 0x22) r.Bytes(5); break;
            case 0xF1:
                if (r.Byte() != 0) { r.BVarChar(); r.BVarChar(); r.UsVarChar(); }
                t.Length = 0xFFFF; break;
            default:
                // Types such as sql_variant, user-defined types and table-valued parameters throw
                // here, while SQL Server accepts them.
                throw new NotSupportedException($"TDS data type 0x{t.Type:X2} is not supported by the SQL Server stand-in");
        }
        return t;
    }

    /// <summary>PostgreSQL type a value of this TDS type is bound as.</summary>
    public NpgsqlDbType PgType => Type switch
    {
        0x30 or 0x34 => NpgsqlDbType.Smallint,
        0x38 => NpgsqlDbType.Integer,
        0x7F => NpgsqlDbType.Bigint,
        0x26 => Length switch { 1 or 2 => NpgsqlDbType.Smallint, 4 => NpgsqlDbType.Integer, _ => NpgsqlDbType.Bigint },
        0x32 or 0x68 => NpgsqlDbType.Boolean,
        0x3B => NpgsqlDbType.Real,
        0x3E => NpgsqlDbType.Double,
        0x6D => Length == 4 ? NpgsqlDbType.Real : NpgsqlDbType.Double,
        0x3C or 0x7A or 0x6E or 0x6A or 0x6C => NpgsqlDbType.Numeric,
        0x3D or 0x3A or 0x6F or 0x2A => NpgsqlDbType.Timestamp,
        0x2B => NpgsqlDbType.TimestampTz,
        0x28 => NpgsqlDbType.Date,
        0x29 => NpgsqlDbType.Time,
        0x24 => NpgsqlDbType.Uuid,
        0xA5 or 0xAD or 0x22 => NpgsqlDbType.Bytea,
        0x1F => NpgsqlDbType.Unknown,
        _ => NpgsqlDbType.Citext,
    };

    /// <summary>Reads one value of this type; DBNull for NULL.</summary>
    public object ReadValue(TdsReader r)
    {
        switch (Type)
        {
            case 0x1F: return DBNull.Value;
            case 0x30: return (short)r.Byte();
            case 0x32: return r.Byte() != 0;
            case 0x34: return r.Int16();
            case 0x38: return r.Int32();
            case 0x7F: return r.Int64();
            case 0x3B: return BitConverter.Int32BitsToSingle(r.Int32());
            case 0x3E: return BitConverter.Int64BitsToDouble(r.Int64());
            case 0x3C: return Money(r, 8);
            case 0x7A: return Money(r, 4);
            case 0x3D: return DateTime8(r);
            case 0x3A: return DateTime4(r);
            case 0x28: { int n = r.Byte(); return n == 0 ? DBNull.Value : Date(r); }
            case 0xA5: case 0xAD: case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xF1:
            {
                byte[] bytes;
                if (IsPlp) bytes = r.Plp();
                else { int n = r.UInt16(); bytes = n == 0xFFFF ? null : r.Bytes(n); }
                return bytes == null ? DBNull.Value : Decode(bytes);
            }
            case 0x22: case 0x23: case 0x63:
            {
                int n = r.Int32();
                return n < 0 ? DBNull.Value : Decode(r.Bytes(n));
            }
        }
        int len = r.Byte();
        if (len == 0) return DBNull.Value;
        switch (Type)
        {
            case 0x26: return len switch { 1 => (short)r.Byte(), 2 => r.Int16(), 4 => r.Int32(), _ => (object)r.Int64() };
            case 0x68: return r.Byte() != 0;
            case 0x6D: return len == 4 ? BitConverter.Int32BitsToSingle(r.Int32()) : BitConverter.Int64BitsToDouble(r.Int64());
            case 0x6E: return Money(r, len);
            case 0x6F: return len == 4 ? DateTime4(r) : DateTime8(r);
            case 0x24: return new Guid(r.Bytes(16));
            case 0x6A: case 0x6C:
            {
                bool positive = r.Byte() == 1;
                var mag = r.Bytes(len - 1);
                var m = new System.Numerics.BigInteger(mag, isUnsigned: true);
                decimal d = (decimal)m;
                for (int i = 0; i < Scale; i++) d /= 10m;
                return positive ? d : -d;
            }
            case 0x29: return new TimeSpan(Time(r, len));
            case 0x2A: { long ticks = Time(r, len - 3); return Date(r).AddTicks(ticks); }
            case 0x2B:
            {
                long ticks = Time(r, len - 5);
                var utc = Date(r).AddTicks(ticks);
                // The time-zone offset is read and dropped, and the value is returned as UTC. SQL
                // Server's datetimeoffset keeps the offset.
                r.Int16();
                return DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            }
        }
        throw new NotSupportedException($"TDS data type 0x{Type:X2}");
    }

    object Decode(byte[] bytes) => Type switch
    {
        0xA5 or 0xAD or 0x22 => bytes,
        0xA7 or 0xAF or 0x23 => Encoding.Latin1.GetString(bytes),
        _ => Encoding.Unicode.GetString(bytes),
    };

    static decimal Money(TdsReader r, int len)
    {
        long v = len == 4 ? r.Int32() : ((long)r.Int32() << 32) | r.UInt32();
        return v / 10000m;
    }

    // DATETIME keeps 1/300 s ticks; values are rounded to milliseconds so that they compare equal
    // with what DATETIME columns (timestamp(3)) store.
    static DateTime DateTime8(TdsReader r)
    {
        int days = r.Int32();
        uint ticks = r.UInt32();
        return Base1900.AddDays(days).AddMilliseconds(Math.Round(ticks * 10.0 / 3.0));
    }

    static DateTime DateTime4(TdsReader r) { int days = r.UInt16(); int minutes = r.UInt16(); return Base1900.AddDays(days).AddMinutes(minutes); }

    static DateTime Date(TdsReader r) => DateTime.MinValue.AddDays((int)r.UIntN(3));

    long Time(TdsReader r, int bytes)
    {
        long v = (long)r.UIntN(bytes);
        for (int i = Scale; i < 7; i++) v *= 10;
        return v;
    }
}
