// Stand-in replacing Microsoft SQL Server for this project's local runs and tests:
// TDS packet framing (8-byte headers) over the client's socket.
namespace SqlServerStandIn;

/// <summary>Reads whole TDS messages and writes responses split into packets.</summary>
sealed class TdsStream
{
    public const byte Response = 0x04;
    readonly Stream stream;
    readonly byte[] header = new byte[8];

    public TdsStream(Stream stream) => this.stream = stream;

    /// <summary>Packet size negotiated at login; responses are cut into packets of this size.</summary>
    public int PacketSize { get; set; } = 4096;

    /// <summary>Reads one message (all packets up to end-of-message). Returns false on end of stream.</summary>
    public bool ReadMessage(out byte type, out byte status, out byte[] payload)
    {
        type = 0; status = 0; payload = null;
        var body = new MemoryStream();
        bool first = true;
        while (true)
        {
            if (!ReadExactly(header, 8)) return false;
            if (first) { type = header[0]; status = header[1]; first = false; }
            int length = (header[2] << 8) | header[3];
            if (length < 8) throw new IOException("Bad TDS packet length");
            var chunk = new byte[length - 8];
            if (!ReadExactly(chunk, chunk.Length)) return false;
            body.Write(chunk, 0, chunk.Length);
            if ((header[1] & 0x01) != 0) break;
        }
        payload = body.ToArray();
        return true;
    }

    bool ReadExactly(byte[] buffer, int count)
    {
        int read = 0;
        while (read < count)
        {
            int n = stream.Read(buffer, read, count - read);
            if (n <= 0) return false;
            read += n;
        }
        return true;
    }

    public void WritePacket(byte type, bool last, byte[] data, int offset, int count)
    {
        int length = count + 8;
        var packet = new byte[length];
        packet[0] = type;
        packet[1] = (byte)(last ? 0x01 : 0x00);
        packet[2] = (byte)(length >> 8);
        packet[3] = (byte)length;
        packet[6] = 1;
        Buffer.BlockCopy(data, offset, packet, 8, count);
        stream.Write(packet, 0, length);
        if (last) stream.Flush();
    }
}
