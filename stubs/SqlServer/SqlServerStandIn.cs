// Stand-in for SQL Server for the connector's runs and tests: it speaks just enough TDS on 127.0.0.1
// for Microsoft.Data.SqlClient and EF Core's SqlServer provider, and keeps no data but the rows of the
// tables the start hands it. This file holds the listener; TdsSession.cs answers one connection;
// TableShapes.cs reads CREATE TABLE text; StoredTables.cs keeps those rows.
using System.Net;
using System.Net.Sockets;

namespace StandIns.SqlServer;

public sealed class SqlServerStandIn : IDisposable
{
    private readonly TcpListener listener;
    private readonly HashSet<TcpClient> clients = new();
    private readonly StoredTables tables;
    private bool disposed;

    private SqlServerStandIn(int port, IDictionary<string, List<Dictionary<string, string?>>>? tables)
    {
        this.tables = new StoredTables(tables);
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(Accept) { IsBackground = true, Name = "SqlServerStandIn accept" }.Start();
    }

    /// <summary>
    /// Starts listening on 127.0.0.1; port 0 takes a free port. <paramref name="tables"/> holds rows by
    /// table name ("schema.table"), values as text.
    /// </summary>
    public static SqlServerStandIn Start(int port = 0, IDictionary<string, List<Dictionary<string, string?>>>? tables = null) => new(port, tables);

    public int Port { get; }

    public string ConnectionString =>
        $"Data Source=127.0.0.1,{Port};Initial Catalog=Commerce;User ID=sa;Password=standin;Encrypt=False;TrustServerCertificate=True;Connect Timeout=10";

    /// <summary>The rows a kept table holds now.</summary>
    public IReadOnlyList<IReadOnlyDictionary<string, string?>> Rows(string table) => tables.Rows(table);

    /// <summary>How many rows bulk loads have sent to the table so far, by its last name part ("#Temp", "Product").</summary>
    public long LoadedRows(string table) => tables.LoadedRows(table);

    /// <summary>Stops listening and closes every client connection.</summary>
    public void Dispose()
    {
        lock (clients)
        {
            if (disposed) return;
            disposed = true;
            foreach (var client in clients) client.Dispose();
            clients.Clear();
        }
        listener.Stop();
    }

    private void Accept()
    {
        while (true)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch (Exception) { return; } // the listener was stopped
            lock (clients)
            {
                if (disposed) { client.Dispose(); return; }
                clients.Add(client);
            }
            new Thread(() => Serve(client)) { IsBackground = true, Name = "SqlServerStandIn connection" }.Start();
        }
    }

    private void Serve(TcpClient client)
    {
        try
        {
            client.NoDelay = true;
            new TdsSession(client.GetStream(), tables).Run();
        }
        catch (Exception)
        {
            // The client went away, or sent something unknown or malformed: close this connection only.
        }
        finally
        {
            lock (clients) clients.Remove(client);
            client.Dispose();
        }
    }
}
