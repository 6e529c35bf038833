// Stand-in replacing Microsoft SQL Server for this project's local runs and tests:
// accepts TDS clients on 127.0.0.1 and serves each on its own thread.
using System.Net;
using System.Net.Sockets;
using Npgsql;

namespace SqlServerStandIn;

sealed class TdsServer
{
    readonly NpgsqlDataSource dataSource;
    readonly PgCatalog catalog;

    public TdsServer(NpgsqlDataSource dataSource, PgCatalog catalog) { this.dataSource = dataSource; this.catalog = catalog; }

    public void Serve(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Program.Log($"listening on 127.0.0.1:{port}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            client.NoDelay = true;
            var session = new TdsSession(client, dataSource, catalog);
            new Thread(session.Run) { IsBackground = true, Name = "tds-session" }.Start();
        }
    }
}
