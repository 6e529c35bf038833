// Stand-in replacing Microsoft SQL Server for this project's local runs and tests:
// reads the little-endian primitives of a TDS request message.
using System.Text;

namespace SqlServerStandIn;

/// <summary>Cursor over the payload of one TDS message.</summary>
sealed class TdsReader
{
    readonly byte[] data;
    public int Position;

    public TdsReader(byte[] data, int position = 0) { this.data = data; Position = position; }

    public bool AtEnd => Position >= data.Length;
    public byte PeekByte() => data[Position];
    public byte Byte() => data[Position++];
    public ushort UInt16() { var v = BitConverter.ToUInt16(data, Position); Position += 2; return v; }
    public short Int16() { var v = BitConverter.ToInt16(data, Position); Position += 2; return v; }
    public int Int32() { var v = BitConverter.ToInt32(data, Position); Position += 4; return v; }
    public uint UInt32() { var v = BitConverter.ToUInt32(data, Position); Position += 4; return v; }
    public long Int64() { var v = BitConverter.ToInt64(data, Position); Position += 8; return v; }
    public ulong UInt64() { var v = BitConverter.ToUInt64(data, Position); Position += 8; return v; }

    public byte[] Bytes(int count)
    {
        var result = new byte[count];
        Buffer.BlockCopy(data, Position, result, 0, count);
        Position += count;
        return result;
    }

    /// <summary>Unsigned little-endian integer of 1 to 8 bytes.</summary>
    public ulong UIntN(int count)
    {
        ulong v = 0;
        for (int i = 0; i < count; i++) v |= (ulong)data[Position + i] << (8 * i);
        Position += count;
        return v;
    }

    public string Unicode(int chars) { var s = Encoding.Unicode.GetString(data, Position, chars * 2); Position += chars * 2; return s; }
    public string BVarChar() => Unicode(Byte());
    public string UsVarChar() => Unicode(UInt16());

    /// <summary>Skips ALL_HEADERS at the start of SQLBatch, RPC and transaction manager requests.</summary>
    public void SkipAllHeaders()
    {
        if (data.Length - Position < 4) return;
        int total = BitConverter.ToInt32(data, Position);
        if (total >= 4 && total <= data.Length - Position) Position += total;
    }

    /// <summary>Reads a partially length-prefixed value; null for PLP NULL.</summary>
    public byte[] Plp()
    {
        ulong total = UInt64();
        if (total == ulong.MaxValue) return null;
        var result = new MemoryStream();
        while (true)
        {
            int chunk = Int32();
            if (chunk == 0) break;
            result.Write(data, Position, chunk);
            Position += chunk;
        }
        return result.ToArray();
    }
}
