// Stand-in replacing Microsoft SQL Server for this project's local runs and tests:
// gives each PostgreSQL result column the TDS type SQL Server would send, and writes its values.
using System.Numerics;
using System.Text;
using Npgsql;

namespace SqlServerStandIn;

enum SqlKind { Bit, TinyInt, SmallInt, Int, BigInt, Real, Float, Decimal, NVarChar, VarBinary, Guid, DateTime, DateTime2, Date, Time, DateTimeOffset }

/// <summary>One column of a result set: its SQL Server type and how its values are written.</summary>
sealed class ResultColumn
{
    /// <summary>SQL_Latin1_General_CP1_CI_AS.</summary>
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly DateTime Base1900 = new(1900, 1, 1);

    public string Name;
    public SqlKind Kind;
    public byte Precision = 38, Scale = 10;
    public bool Identity;

    public static ResultColumn[] FromReader(NpgsqlDataReader reader, PgCatalog catalog)
    {
        var schema = reader.GetColumnSchema();
        var columns = new ResultColumn[reader.FieldCount];
        for (int i = 0; i < columns.Length; i++)
        {
            var col = new ResultColumn { Name = reader.GetName(i) };
            if (col.Name == "?column?") col.Name = "";
            var info = catalog.Column(schema[i].TableOID, schema[i].ColumnAttributeNumber ?? 0);
            col.Identity = info?.Identity ?? false;
            col.SetKind(info?.Type ?? reader.GetDataTypeName(i));
            columns[i] = col;
        }
        return columns;
    }

    /// <summary>Picks the TDS type from PostgreSQL's display name of the type, e.g. "numeric(18, 2)".</summary>
    void SetKind(string pgType)
    {
        string t = pgType.StartsWith("public.") || pgType.StartsWith("dbo.") ? pgType.Substring(pgType.IndexOf('.') + 1) : pgType;
        int paren = t.IndexOf('(');
        string baseName = paren < 0 ? t : t.Substring(0, paren);
        if (t.EndsWith("[]")) baseName = "text";
        Kind = baseName.Trim() switch
        {
            "boolean" => SqlKind.Bit,
            "tinyint" => SqlKind.TinyInt,
            "smallint" => SqlKind.SmallInt,
            "integer" => SqlKind.Int,
            "bigint" => SqlKind.BigInt,
            "real" => SqlKind.Real,
            "double precision" => SqlKind.Float,
            "numeric" => SqlKind.Decimal,
            "uuid" => SqlKind.Guid,
            "bytea" => SqlKind.VarBinary,
            "timestamp" => t.Contains("(3)") ? SqlKind.DateTime : SqlKind.DateTime2,
            "timestamp with time zone" => SqlKind.DateTimeOffset,
            "date" => SqlKind.Date,
            "time" or "time without time zone" => SqlKind.Time,
            _ => t.StartsWith("timestamp") ? (t.Contains("with time zone") ? SqlKind.DateTimeOffset : t.Contains("(3)") ? SqlKind.DateTime : SqlKind.DateTime2)
                : t.StartsWith("time") ? SqlKind.Time : SqlKind.NVarChar,
        };
        if (Kind == SqlKind.Decimal && paren > 0)
        {
            var parts = t.Substring(paren + 1).TrimEnd(')').Split(',');
            Precision = byte.Parse(parts[0].Trim());
            Scale = parts.Length > 1 ? byte.Parse(parts[1].Trim()) : (byte)0;
        }
    }

    public static void WriteMetadata(TdsWriter w, ResultColumn[] columns)
    {
        w.BeginToken();
        w.Byte(0x81);
        w.UInt16(columns.Length);
        foreach (var c in columns)
        {
            w.Int32(0);                                   // user type
            // Every column is reported as nullable and updatable, whatever its definition, unlike
            // SQL Server, which reports each column's real nullability and updatability.
            w.UInt16(0x0001 | 0x0008 | (c.Identity ? 0x0010 : 0));  // nullable, updatable, identity
            c.WriteTypeInfo(w);
            w.BVarChar(c.Name);
        }
    }

    void WriteTypeInfo(TdsWriter w)
    {
        switch (Kind)
        {
            case SqlKind.Bit: w.Byte(0x68); w.Byte(1); break;
            case SqlKind.TinyInt: w.Byte(0x26); w.Byte(1); break;
            case SqlKind.SmallInt: w.Byte(0x26); w.Byte(2); break;
            case SqlKind.Int: w.Byte(0x26); w.Byte(4); break;
            case SqlKind.BigInt: w.Byte(0x26); w.Byte(8); break;
            case SqlKind.Real: w.Byte(0x6D); w.Byte(4); break;
            case SqlKind.Float: w.Byte(0x6D); w.Byte(8); break;
            case SqlKind.Decimal: w.Byte(0x6A); w.Byte(17); w.Byte(Precision); w.Byte(Scale); break;
            // Every text-like column, and any PostgreSQL type not matched in SetKind, is sent as
            // nvarchar with the one fixed collation. SQL Server reports char and varchar as their
            // own types and sends each column's own collation.
            case SqlKind.NVarChar: w.Byte(0xE7); w.UInt16(0xFFFF); w.Bytes(Collation); break;
            case SqlKind.VarBinary: w.Byte(0xA5); w.UInt16(0xFFFF); break;
            case SqlKind.Guid: w.Byte(0x24); w.Byte(16); break;
            case SqlKind.DateTime: w.Byte(0x6F); w.Byte(8); break;
            case SqlKind.DateTime2: w.Byte(0x2A); w.Byte(7); break;
            case SqlKind.Date: w.Byte(0x28); break;
            case SqlKind.Time: w.Byte(0x29); w.Byte(7); break;
            case SqlKind.DateTimeOffset: w.Byte(0x2B); w.Byte(7); break;
        }
    }

    public static void WriteRow(TdsWriter w, ResultColumn[] columns, NpgsqlDataReader reader)
    {
        // all values are read first: a value that cannot be read must not leave half a row in the stream
        var values = new object[columns.Length];
        for (int i = 0; i < columns.Length; i++) values[i] = reader.IsDBNull(i) ? null : Read(reader, i, columns[i].Kind);
        w.BeginToken();
        w.Byte(0xD1);
        for (int i = 0; i < columns.Length; i++) columns[i].WriteValue(w, values[i]);
    }

    static object Read(NpgsqlDataReader r, int i, SqlKind kind) => kind switch
    {
        SqlKind.NVarChar => r.GetFieldType(i) == typeof(string) ? r.GetString(i) : Convert.ToString(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture),
        SqlKind.Decimal => r.GetDecimal(i),
        SqlKind.DateTimeOffset => r.GetFieldValue<DateTime>(i),
        _ => r.GetValue(i),
    };

    public void WriteValue(TdsWriter w, object v)
    {
        bool isNull = v == null || v is DBNull;
        switch (Kind)
        {
            case SqlKind.NVarChar: w.Plp(isNull ? null : Encoding.Unicode.GetBytes(v as string ?? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture))); return;
            case SqlKind.VarBinary: w.Plp(isNull ? null : (byte[])v); return;
        }
        if (isNull) { w.Byte(0); return; }
        switch (Kind)
        {
            case SqlKind.Bit: w.Byte(1); w.Byte(Convert.ToBoolean(v) ? (byte)1 : (byte)0); break;
            case SqlKind.TinyInt: w.Byte(1); w.Byte(Convert.ToByte(v)); break;
            case SqlKind.SmallInt: w.Byte(2); w.UInt16(Convert.ToInt16(v)); break;
            case SqlKind.Int: w.Byte(4); w.Int32(Convert.ToInt32(v)); break;
            case SqlKind.BigInt: w.Byte(8); w.Int64(Convert.ToInt64(v)); break;
            case SqlKind.Real: w.Byte(4); w.Int32(BitConverter.SingleToInt32Bits(Convert.ToSingle(v))); break;
            case SqlKind.Float: w.Byte(8); w.Int64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v))); break;
            case SqlKind.Decimal: WriteDecimal(w, Convert.ToDecimal(v)); break;
            case SqlKind.Guid: w.Byte(16); w.Bytes(((Guid)v).ToByteArray()); break;
            case SqlKind.DateTime:
            {
                var dt = (DateTime)v;
                int days = (dt.Date - Base1900).Days;
                long ticks = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                if (ticks >= 25920000) { days++; ticks = 0; }
                w.Byte(8); w.Int32(days); w.Int32((int)ticks);
                break;
            }
            case SqlKind.DateTime2: { var dt = (DateTime)v; w.Byte(8); w.UIntN((ulong)dt.TimeOfDay.Ticks, 5); w.UIntN((ulong)(dt.Date - DateTime.MinValue).Days, 3); break; }
            case SqlKind.Date: { var dt = v is DateOnly d ? d.ToDateTime(TimeOnly.MinValue) : (DateTime)v; w.Byte(3); w.UIntN((ulong)(dt - DateTime.MinValue).Days, 3); break; }
            case SqlKind.Time: { long t = v is TimeOnly to ? to.Ticks : ((TimeSpan)v).Ticks; w.Byte(5); w.UIntN((ulong)t, 5); break; }
            case SqlKind.DateTimeOffset:
            {
                var dt = v is DateTimeOffset o ? o.UtcDateTime : ((DateTime)v).ToUniversalTime();
                // The value is converted to UTC and sent with a zero offset, so the offset it was
                // stored with is lost. SQL Server returns each datetimeoffset value with its
                // stored offset.
                w.Byte(10); w.UIntN((ulong)dt.TimeOfDay.Ticks, 5); w.UIntN((ulong)(dt.Date - DateTime.MinValue).Days, 3); w.UInt16(0);
                break;
            }
        }
    }

    void WriteDecimal(TdsWriter w, decimal d)
    {
        d = Math.Round(d, Math.Min((int)Scale, 28));
        int[] bits = decimal.GetBits(d);
        int scale = (bits[3] >> 16) & 0xFF;
        var m = new BigInteger((uint)bits[0]) | (new BigInteger((uint)bits[1]) << 32) | (new BigInteger((uint)bits[2]) << 64);
        if (Scale > scale) m *= BigInteger.Pow(10, Scale - scale);
        var mag = m.ToByteArray(isUnsigned: true);
        w.Byte(17);
        w.Byte(d < 0 ? (byte)0 : (byte)1);
        var buffer = new byte[16];
        Buffer.BlockCopy(mag, 0, buffer, 0, Math.Min(16, mag.Length));
        w.Bytes(buffer);
    }
}
