// SQL Server stand-in. cyvaRa is SQL Server code (System.Data.SqlClient, T-SQL, EF4), but no SQL Server can be
// had on this machine (Debian arm64, Mono) and no package serves one. This small TDS 7.4 server listens on
// localhost:1433 (IPv4 and IPv6 loopback), answers Mono's managed SqlClient (PRELOGIN, LOGIN7, SQL batches,
// RPC sp_executesql, transactions, MARS/SMP) and hands each statement, rewritten from T-SQL (Rewriter.cs),
// to the local PostgreSQL 15: one PostgreSQL database per SQL Server database (name lower-cased; master =
// PGDATABASE). It is not SQL Server: only what the site sends is carried; rejected statements are logged.
//
// Environment: TDS_PORT (1433), PGHOST (/var/run/postgresql), PGPORT (5432), PGUSER (postgres), PGPASSWORD,
// PGDATABASE (postgres, stands for master), PGTZ (the machine's time zone: GETDATE()), TDS_MARS=0 to refuse MARS, SQLSTANDIN_TRACE=1 to log every statement.
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn;

if (args.Length > 0 && args[0] == "--rewrite")
{   // debugging aid: print how a T-SQL batch read from stdin is rewritten
    var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var st in new Rewriter(null, all, _ => null).Rewrite(Console.In.ReadToEnd()))
        Console.WriteLine($"[{st.Kind}] {st.Sql}  -- params: {string.Join(",", st.ParamOrder)}");
    return;
}
int port = int.TryParse(Environment.GetEnvironmentVariable("TDS_PORT"), out var p) ? p : 1433;
var listeners = new List<TcpListener> { new(IPAddress.Loopback, port) };
if (Socket.OSSupportsIPv6) listeners.Add(new TcpListener(IPAddress.IPv6Loopback, port));
int nextSpid = 51;
foreach (var l in listeners)
{
    l.Start();
    _ = Task.Run(async () =>
    {
        while (true)
        {
            var client = await l.AcceptTcpClientAsync();
            client.NoDelay = true;
            int spid = Interlocked.Increment(ref nextSpid);
            new Thread(() => new TdsConnection(client, spid).Run()) { IsBackground = true }.Start();
        }
    });
}
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port} and [::1]:{port}, PostgreSQL at {Backend.PgHost} as {Backend.PgUser}");
await Task.Delay(Timeout.Infinite);

