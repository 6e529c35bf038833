// Stand-in replacing Microsoft SQL Server for this project's local runs and tests:
// one client connection: PRELOGIN, LOGIN7, then SQL batches, RPCs, transaction requests and bulk loads.
using System.Net.Sockets;
using Npgsql;

namespace SqlServerStandIn;

sealed class TdsSession
{
    readonly TcpClient client;
    readonly TdsStream stream;
    readonly Executor executor;
    int newPacketSize;

    public TdsSession(TcpClient client, NpgsqlDataSource dataSource, PgCatalog catalog)
    {
        this.client = client;
        stream = new TdsStream(client.GetStream());
        executor = new Executor(dataSource, catalog);
    }

    public void Run()
    {
        try
        {
            while (stream.ReadMessage(out byte type, out byte status, out byte[] payload))
            {
                var w = new TdsWriter(stream);
                if ((status & 0x18) != 0) executor.Reset((status & 0x10) != 0, w);   // RESETCONNECTION(SKIPTRAN)
                switch (type)
                {
                    case 0x12: PreLogin(w); break;
                    case 0x10: Login(payload, w); break;
                    case 0x01: Batch(payload, w); break;
                    case 0x03: Rpc(payload, w); break;
                    case 0x0E: TransactionManager(payload, w); break;
                    case 0x07: BulkLoad.Run(executor, payload, w); break;
                    case 0x06: w.Done(TdsWriter.DoneToken, TdsWriter.DoneAttention, 0, 0); break;
                    default: return;
                }
                w.Finish();
                if (newPacketSize > 0) { stream.PacketSize = newPacketSize; newPacketSize = 0; }
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        catch (Exception e) { Program.Log("session ended: " + e); }
        finally
        {
            executor.Dispose();
            client.Dispose();
        }
    }

    void PreLogin(TdsWriter w)
    {
        // VERSION 10.50.1600, ENCRYPTION not supported (0x02: the client must not start TLS), INSTOPT, THREADID, MARS off
        byte[][] options = { new byte[] { 10, 50, 0x06, 0x40, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            w.Byte((byte)i);
            w.Byte((byte)(offset >> 8)); w.Byte((byte)offset);
            w.Byte(0); w.Byte((byte)options[i].Length);
            offset += options[i].Length;
        }
        w.Byte(0xFF);
        foreach (var o in options) w.Bytes(o);
    }

    /// <summary>
    /// The login's user name and password are never read, so any login is accepted. SQL Server
    /// authenticates them. The reported server version is fixed here.
    /// </summary>
    void Login(byte[] payload, TdsWriter w)
    {
        var r = new TdsReader(payload);
        int packetSize = BitConverter.ToInt32(payload, 8);
        string Field(int at) { int offset = BitConverter.ToUInt16(payload, at), length = BitConverter.ToUInt16(payload, at + 2); r.Position = offset; return r.Unicode(length); }
        string database = Field(68);
        if (string.IsNullOrEmpty(database)) database = "master";
        if (!DatabaseExists(database))
        {
            w.Error(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.", 1, 11);
            w.Done(TdsWriter.DoneToken, TdsWriter.DoneError, 0, 0);
            return;
        }
        if (packetSize < 512 || packetSize > 32767) packetSize = 4096;
        w.EnvChange(1, database, "master");
        w.EnvChangeBytes(7, ResultColumn.Collation, Array.Empty<byte>());
        w.EnvChange(2, "us_english", "");
        w.EnvChange(4, packetSize.ToString(), "4096");
        w.LoginAck("Microsoft SQL Server", 10, 50, 1600);
        w.Done(TdsWriter.DoneToken, 0, 0, 0);
        newPacketSize = packetSize;
    }

    /// <summary>The catalogs a login may open: those of sys.databases (the PostgreSQL databases by name, and master, tempdb, model, msdb).</summary>
    bool DatabaseExists(string name)
    {
        using var command = new NpgsqlCommand("SELECT 1 FROM sys.databases WHERE name = $1::citext", executor.Connection());
        command.Parameters.Add(new NpgsqlParameter { Value = name });
        try { return command.ExecuteScalar() != null; }
        finally { executor.Release(); }
    }

    void Batch(byte[] payload, TdsWriter w)
    {
        var r = new TdsReader(payload);
        r.SkipAllHeaders();
        string sql = r.Unicode((payload.Length - r.Position) / 2);
        executor.Run(sql, null, w, rpc: false);
    }

    void Rpc(byte[] payload, TdsWriter w)
    {
        var r = new TdsReader(payload);
        r.SkipAllHeaders();
        int nameLength = r.UInt16();
        string proc = nameLength == 0xFFFF ? (r.UInt16() is var id && id == 10 ? "sp_executesql" : "procedure id " + id) : r.Unicode(nameLength);
        r.UInt16();   // option flags
        var values = new List<RpcParam>();
        try
        {
            while (!r.AtEnd && r.PeekByte() is not (0x80 or 0xFF))
            {
                string name = r.BVarChar();
                r.Byte();   // status flags (output parameters are not returned)
                var type = TdsValue.ReadTypeInfo(r);
                values.Add(new RpcParam(name, type.ReadValue(r), type.PgType));
            }
        }
        catch (Exception e)
        {
            executor.Error(w, e, TdsWriter.DoneProcToken, 0);
            return;
        }
        // Only sp_executesql is served. Other RPCs fail with 2812, including prepared-statement
        // procedures that SQL Server accepts by name or procedure id.
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && !proc.EndsWith(".sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            executor.Error(w, new StandInException(2812, $"Could not find stored procedure '{proc}'."), TdsWriter.DoneProcToken, 0);
            return;
        }
        string sql = values.Count > 0 ? values[0].Value as string ?? "" : "";
        executor.Run(sql, values.Skip(2).ToList(), w, rpc: true);
    }

    void TransactionManager(byte[] payload, TdsWriter w)
    {
        var r = new TdsReader(payload);
        r.SkipAllHeaders();
        int request = r.UInt16();
        try
        {
            switch (request)
            {
                case 5: { byte iso = r.Byte(); r.BVarChar(); executor.Begin(w, iso); break; }
                case 7: case 8:
                {
                    r.BVarChar();
                    byte flags = r.AtEnd ? (byte)0 : r.Byte();
                    if (request == 7) executor.Commit(w); else executor.Rollback(w);
                    if ((flags & 1) != 0) { byte iso = r.Byte(); r.BVarChar(); executor.Begin(w, iso); }
                    break;
                }
                case 9: executor.Savepoint(r.BVarChar()); break;
                // Other transaction-manager requests fail here, including the
                // distributed-transaction requests that SQL Server serves.
                default: throw new StandInException(8509, "Distributed transactions are not supported by the SQL Server stand-in.");
            }
            w.Done(TdsWriter.DoneToken, 0, 0, 0);
        }
        catch (Exception e) { executor.Error(w, e, TdsWriter.DoneToken, 0); }
        finally { executor.Release(); }
    }
}
