// Stand-in replacing Microsoft SQL Server for this project's local runs and tests:
// builds TDS response tokens and sends them in packets.
using System.Text;

namespace SqlServerStandIn;

/// <summary>Response builder: tokens go into a buffer that is sent packet by packet.</summary>
sealed class TdsWriter
{
    public const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;
    public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;

    readonly TdsStream stream;
    byte[] buffer = new byte[8192];
    int length;
    bool hasPendingDone;
    byte pendingToken;
    ushort pendingStatus, pendingCmd;
    long pendingCount;

    public TdsWriter(TdsStream stream) => this.stream = stream;

    /// <summary>True when nothing is sent anywhere (script runs).</summary>
    public bool Discard => stream == null;

    void Need(int count)
    {
        if (length + count > buffer.Length) Array.Resize(ref buffer, Math.Max(buffer.Length * 2, length + count));
    }

    void Spill()
    {
        int payload = (stream?.PacketSize ?? 4096) - 8;
        if (length < payload * 4) return;
        int offset = 0;
        while (length - offset > payload)
        {
            stream?.WritePacket(TdsStream.Response, false, buffer, offset, payload);
            offset += payload;
        }
        Buffer.BlockCopy(buffer, offset, buffer, 0, length - offset);
        length -= offset;
    }

    public void Byte(byte v) { Need(1); buffer[length++] = v; }
    public void UInt16(int v) { Need(2); buffer[length++] = (byte)v; buffer[length++] = (byte)(v >> 8); }
    public void Int32(int v) { Need(4); BitConverter.TryWriteBytes(buffer.AsSpan(length), v); length += 4; }
    public void Int64(long v) { Need(8); BitConverter.TryWriteBytes(buffer.AsSpan(length), v); length += 8; }
    public void UIntN(ulong v, int count) { Need(count); for (int i = 0; i < count; i++) buffer[length++] = (byte)(v >> (8 * i)); }
    public void Bytes(byte[] v) { Bytes(v, 0, v.Length); }
    public void Bytes(byte[] v, int offset, int count) { Need(count); Buffer.BlockCopy(v, offset, buffer, length, count); length += count; }
    public void Unicode(string s) => Bytes(Encoding.Unicode.GetBytes(s));
    public void BVarChar(string s) { s ??= ""; if (s.Length > 255) s = s.Substring(0, 255); Byte((byte)s.Length); Unicode(s); }
    public void UsVarChar(string s) { s ??= ""; if (s.Length > 32000) s = s.Substring(0, 32000); UInt16(s.Length); Unicode(s); }

    /// <summary>Writes a PLP value (varchar(max)-style) in one chunk; null for NULL.</summary>
    public void Plp(byte[] v)
    {
        if (v == null) { Int64(-1); return; }
        Int64(v.Length);
        if (v.Length > 0) { Int32(v.Length); Bytes(v); }
        Int32(0);
        Spill();
    }

    /// <summary>Called before every token: a buffered DONE is written with its MORE flag.</summary>
    public void BeginToken()
    {
        if (hasPendingDone) { hasPendingDone = false; WriteDone(pendingToken, (ushort)(pendingStatus | DoneMore), pendingCmd, pendingCount); }
        Spill();
    }

    void WriteDone(byte token, ushort status, ushort cmd, long count)
    {
        Byte(token); UInt16(status); UInt16(cmd); Int64(count);
    }

    /// <summary>DONE, DONEPROC or DONEINPROC; the last one of a response goes out without MORE.</summary>
    public void Done(byte token, ushort status, ushort curCmd, long count)
    {
        BeginToken();
        hasPendingDone = true; pendingToken = token; pendingStatus = status; pendingCmd = curCmd; pendingCount = count;
    }

    public void Error(int number, string message, byte state = 1, byte severity = 16, bool info = false)
    {
        BeginToken();
        var server = "CHIME-SQL";
        message ??= "";
        if (message.Length > 4000) message = message.Substring(0, 4000);
        Byte(info ? (byte)0xAB : (byte)0xAA);
        UInt16(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4);
        Int32(number); Byte(state); Byte(severity);
        UsVarChar(message); BVarChar(server); BVarChar(""); Int32(1);
    }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        BeginToken();
        Byte(0xE3);
        UInt16(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2);
        Byte(type); BVarChar(newValue); BVarChar(oldValue);
    }

    public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
    {
        BeginToken();
        Byte(0xE3);
        UInt16(1 + 1 + newValue.Length + 1 + oldValue.Length);
        Byte(type); Byte((byte)newValue.Length); Bytes(newValue); Byte((byte)oldValue.Length); Bytes(oldValue);
    }

    public void LoginAck(string program, byte major, byte minor, ushort build)
    {
        BeginToken();
        Byte(0xAD);
        UInt16(1 + 4 + 1 + program.Length * 2 + 4);
        Byte(1);
        // The acknowledged TDS version is fixed, whatever version the client's login asked for,
        // whereas SQL Server answers with the version it settles on with that client.
        Byte(0x74); Byte(0x00); Byte(0x00); Byte(0x04);   // TDS 7.4
        BVarChar(program);
        Byte(major); Byte(minor); Byte((byte)(build >> 8)); Byte((byte)build);
    }

    public void ReturnStatus(int value) { BeginToken(); Byte(0x79); Int32(value); }

    /// <summary>Sends everything, the last packet flagged end-of-message.</summary>
    public void Finish()
    {
        if (hasPendingDone) { hasPendingDone = false; WriteDone(pendingToken, pendingStatus, pendingCmd, pendingCount); }
        int payload = (stream?.PacketSize ?? 4096) - 8;
        int offset = 0;
        while (length - offset > payload)
        {
            stream?.WritePacket(TdsStream.Response, false, buffer, offset, payload);
            offset += payload;
        }
        stream?.WritePacket(TdsStream.Response, true, buffer, offset, length - offset);
        length = 0;
    }
}
