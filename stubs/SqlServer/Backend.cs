/*
 * Runs each connection's T-SQL against PostgreSQL. Execute rewrites a batch with Rewriter, runs
 * each statement on the connection's NpgsqlConnection, and writes result sets, DONE tokens and SQL
 * Server-style errors through TokenWriter.
 */
using System.Collections.Concurrent;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

/// <summary>A parameter of an RPC request, already converted for Npgsql.</summary>
sealed class Param
{
    public string Name; public NpgsqlDbType Type; public object Value; public bool IsString;
}

/// <summary>One TDS connection's PostgreSQL side: its connection, transaction and the statements run on it.</summary>
sealed class Backend : IDisposable
{
    public static string PgHost = Env("PGHOST", "/var/run/postgresql"), PgPort = Env("PGPORT", "5432"),
        PgUser = Env("PGUSER", "postgres"), PgPassword = Env("PGPASSWORD", ""), PgDefaultDb = Env("PGDATABASE", "postgres");
    static string Env(string n, string d) => string.IsNullOrEmpty(Environment.GetEnvironmentVariable(n)) ? d : Environment.GetEnvironmentVariable(n);
    static readonly ConcurrentDictionary<string, List<string>> identityCache = new();
    static readonly bool Trace = Environment.GetEnvironmentVariable("SQLSTANDIN_TRACE") == "1";

    NpgsqlConnection conn;
    NpgsqlTransaction tx;
    public string Database { get; private set; }   // name as the client spelled it
    string pgDb;
    public bool InTransaction => tx != null;

    public static string PgDatabaseFor(string sqlDb) =>
        string.IsNullOrEmpty(sqlDb) || sqlDb.Equals("master", StringComparison.OrdinalIgnoreCase) ? PgDefaultDb : sqlDb.ToLowerInvariant();

    static string ConnString(string db) => new NpgsqlConnectionStringBuilder
    {
        Host = PgHost, Port = int.Parse(PgPort), Username = PgUser, Password = PgPassword == "" ? null : PgPassword,
        Database = db, Pooling = true, IncludeErrorDetail = true, Timezone = Env("PGTZ", TimeZoneInfo.Local.Id), CommandTimeout = 0,
    }.ConnectionString;

    /// <summary>Opens (or switches to) the PostgreSQL database standing for the SQL Server database sqlDb.</summary>
    public void Open(string sqlDb)
    {
        var c = new NpgsqlConnection(ConnString(PgDatabaseFor(sqlDb)));
        c.Open();
        tx?.Dispose(); tx = null; conn?.Dispose();
        conn = c; pgDb = PgDatabaseFor(sqlDb); Database = string.IsNullOrEmpty(sqlDb) ? "master" : sqlDb;
        if (helpersInstalled.TryAdd(pgDb, true))
            try { using var cmd = new NpgsqlCommand(Helpers, conn); cmd.ExecuteNonQuery(); }
            catch (PostgresException e) { Log("could not install helpers in " + pgDb + ": " + e.Message); }
    }

    static readonly ConcurrentDictionary<string, bool> helpersInstalled = new();
    /// <summary>Installed in each database: T-SQL compares bit (here boolean) with 1/0, e.g. EF's "CASE ... THEN cast(1 as bit) ... END = 1".</summary>
    const string Helpers = """
        CREATE OR REPLACE FUNCTION tds_bool_eq_int(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 = ($2 <> 0)';
        CREATE OR REPLACE FUNCTION tds_int_eq_bool(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT ($1 <> 0) = $2';
        CREATE OR REPLACE FUNCTION tds_bool_ne_int(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 <> ($2 <> 0)';
        CREATE OR REPLACE FUNCTION tds_int_ne_bool(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT ($1 <> 0) <> $2';
        DO $$ BEGIN
          IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '=' AND oprleft = 'boolean'::regtype AND oprright = 'integer'::regtype) THEN
            CREATE OPERATOR = (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = tds_bool_eq_int, COMMUTATOR = =, NEGATOR = <>);
            CREATE OPERATOR = (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = tds_int_eq_bool, COMMUTATOR = =, NEGATOR = <>);
            CREATE OPERATOR <> (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = tds_bool_ne_int, COMMUTATOR = <>, NEGATOR = =);
            CREATE OPERATOR <> (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = tds_int_ne_bool, COMMUTATOR = <>, NEGATOR = =);
          END IF;
        END $$;
        """;

    public void Dispose() { tx?.Dispose(); conn?.Dispose(); }

    // ---------------- transactions (TDS transaction manager requests) ----------------
    public void Begin() { if (tx == null) tx = conn.BeginTransaction(System.Data.IsolationLevel.ReadCommitted); }
    public void Commit() { tx?.Commit(); tx?.Dispose(); tx = null; }
    public void Rollback(string savepoint)
    {
        if (tx == null) return;
        if (!string.IsNullOrEmpty(savepoint)) { tx.Rollback(Sp(savepoint)); return; }
        tx.Rollback(); tx.Dispose(); tx = null;
    }
    public void Save(string savepoint) { Begin(); tx.Save(Sp(savepoint)); }
    static string Sp(string n) => "sp_" + new string(n.Where(char.IsLetterOrDigit).ToArray());

    // ---------------- statements ----------------

    /// <summary>Runs a T-SQL batch; writes result sets and DONE tokens. Returns false when a statement failed
    /// (an ERROR token and a DONE with the error flag were written, the rest of the batch is skipped).</summary>
    public bool Execute(string tsql, List<Param> ps, TokenWriter w, bool inProc, Action<string> envDatabase)
    {
        byte doneTok = inProc ? TokenWriter.TokDoneInProc : TokenWriter.TokDone;
        var known = new HashSet<string>(ps.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
        var strings = new HashSet<string>(ps.Where(p => p.IsString).Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
        if (Trace) Log($"T-SQL: {tsql}" + (ps.Count > 0 ? "  -- " + string.Join(", ", ps.Select(p => $"{p.Name}={Short(TokenWriter.ToText(p.Value ?? "NULL"))}")) : ""));
        List<Statement> stmts;
        try { stmts = new Rewriter(known, strings, NonIdentityColumns).Rewrite(tsql); }
        catch (Exception e)
        {
            Log($"could not rewrite: {e.Message}\n  T-SQL: {tsql}");
            w.Message(true, 102, 15, "Incorrect syntax (stand-in could not rewrite the statement): " + e.Message);
            w.Done(doneTok, TokenWriter.DoneError, 0, 0);
            return false;
        }
        if (stmts.Count == 0) { w.Done(doneTok, inProc ? TokenWriter.DoneMore : (ushort)0, 0, 0); return true; }
        for (int i = 0; i < stmts.Count; i++)
        {
            var st = stmts[i];
            ushort more = (ushort)(i < stmts.Count - 1 || inProc ? TokenWriter.DoneMore : 0);
            if (Trace) Log($"  PG: {st.Sql}");
            try
            {
                switch (st.Kind)
                {
                    case StmtKind.Ignore: w.Done(doneTok, more, 0, 0); continue;
                    case StmtKind.Use:
                        Open(st.Arg); envDatabase(st.Arg); w.Done(doneTok, more, 0, 0); continue;
                    case StmtKind.CreateDatabase or StmtKind.DropDatabase:
                        if (tx != null) throw new InvalidOperationException("CREATE/DROP DATABASE statement not allowed within multi-statement transaction.");
                        using (var cmd = new NpgsqlCommand(st.Sql, conn)) cmd.ExecuteNonQuery();
                        if (st.Kind == StmtKind.DropDatabase) NpgsqlConnection.ClearAllPools();
                        helpersInstalled.TryRemove(st.Arg, out _); identityCache.Clear();
                        w.Done(doneTok, more, 0, 0); continue;
                }
                RunOne(st, ps, w, doneTok, more);
            }
            catch (Exception e) when (e is PostgresException or NpgsqlException or InvalidOperationException or InvalidCastException or OverflowException)
            {
                var pe = e as PostgresException;
                Log($"PostgreSQL rejected a statement: {e.Message}\n  T-SQL batch: {(tsql.Length > 3000 ? tsql[..3000] + "..." : tsql)}\n  PG statement: {st.Sql}");
                var (num, msg) = Translate(pe, st, e.Message);
                w.Message(true, num, 16, msg);
                w.Done(doneTok, (ushort)(TokenWriter.DoneError | (inProc ? TokenWriter.DoneMore : 0)), 0, 0);
                // Any failing statement ends the whole batch here, whereas SQL Server runs on past
                // statement-level errors such as a key violation unless XACT_ABORT is on.
                return false;
            }
        }
        return true;
    }

    void RunOne(Statement st, List<Param> ps, TokenWriter w, byte doneTok, ushort more)
    {
        if (System.Text.RegularExpressions.Regex.IsMatch(st.Sql, @"^\s*(CREATE|ALTER|DROP)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            identityCache.Clear();
        var word = st.Sql.TrimStart().Split(' ', '\n', '\r', '\t', '(')[0].ToUpperInvariant();
        ushort curCmd = word switch { "SELECT" or "WITH" => TokenWriter.CmdSelect, "INSERT" => TokenWriter.CmdInsert, "UPDATE" => TokenWriter.CmdUpdate, "DELETE" => TokenWriter.CmdDelete, _ => 0 };
        bool savepoint = tx != null;
        if (savepoint) tx.Save("stmt");
        try
        {
            using var cmd = new NpgsqlCommand(st.Sql, conn, tx);
            foreach (var name in st.ParamOrder)
            {
                var p = ps.First(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = p.Type, Value = p.Value ?? DBNull.Value });
            }
            long rows = 0; bool hadResult = false;
            using (var r = cmd.ExecuteReader())
            {
                do
                {
                    if (r.FieldCount == 0) continue;
                    if (hadResult) w.Done(doneTok, (ushort)(TokenWriter.DoneMore | TokenWriter.DoneCount), TokenWriter.CmdSelect, rows);
                    hadResult = true;
                    rows = WriteResult(r, w);
                } while (r.NextResult());
                if (!hadResult) rows = r.RecordsAffected;
            }
            if (savepoint) tx.Release("stmt");
            // The row count is flagged for DML and for result sets even after SET NOCOUNT ON,
            // which Rewriter drops; SQL Server leaves DONE_COUNT off under NOCOUNT.
            ushort status = (ushort)(more | (rows >= 0 && (curCmd != 0 || hadResult) ? TokenWriter.DoneCount : 0));
            w.Done(doneTok, status, hadResult && curCmd == 0 ? TokenWriter.CmdSelect : curCmd, Math.Max(rows, 0));
        }
        catch
        {
            if (savepoint) try { tx.Rollback("stmt"); } catch { }
            throw;
        }
    }

    static long WriteResult(NpgsqlDataReader r, TokenWriter w)
    {
        var schema = r.GetColumnSchema();
        var rows = new List<object[]>();
        while (r.Read())
        {
            var vals = new object[r.FieldCount];
            for (int i = 0; i < vals.Length; i++)
            {
                vals[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                if (vals[i] is DateOnly d) vals[i] = d.ToDateTime(TimeOnly.MinValue);
            }
            rows.Add(vals);
        }
        var cols = new List<TokenWriter.Column>();
        for (int i = 0; i < r.FieldCount; i++)
        {
            var name = r.GetName(i);
            if (name == "?column?") name = "";
            else if (Rewriter.KnownNames.TryGetValue(name, out var spelled)) name = spelled;
            var c = new TokenWriter.Column { Name = name };
            var t = r.GetFieldType(i);
            if (t == typeof(DateOnly)) t = typeof(DateTime);
            if (t == typeof(int)) { c.Kind = TokenWriter.Kind.Int; c.Size = 4; }
            else if (t == typeof(long)) { c.Kind = TokenWriter.Kind.Int; c.Size = 8; }
            else if (t == typeof(short)) { c.Kind = TokenWriter.Kind.Int; c.Size = 2; }
            else if (t == typeof(bool)) c.Kind = TokenWriter.Kind.Bit;
            else if (t == typeof(double)) { c.Kind = TokenWriter.Kind.Float; c.Size = 8; }
            else if (t == typeof(float)) { c.Kind = TokenWriter.Kind.Float; c.Size = 4; }
            else if (t == typeof(decimal))
            {
                c.Kind = TokenWriter.Kind.Decimal;
                int? p = schema[i].NumericPrecision, s = schema[i].NumericScale;
                if (p is > 0 and <= 38 && s is >= 0) { c.Precision = (byte)p; c.Scale = (byte)s; }
                else
                {   // numeric without typmod (aggregates, literals): scale from the data
                    // With no declared typmod, the scale is taken from the returned values, capped
                    // at 10, with precision fixed at 38. SQL Server instead reports the type of
                    // the expression itself.
                    int scale = rows.Where(v => v[i] != null).Select(v => (decimal.GetBits((decimal)v[i])[3] >> 16) & 0xFF).DefaultIfEmpty(0).Max();
                    c.Precision = 38; c.Scale = (byte)Math.Min(scale, 10);
                }
            }
            else if (t == typeof(DateTime))
            {
                // The column is sent as datetime or as datetime2 depending on the years in these
                // rows, so one column can change type between queries; SQL Server reports the
                // declared type whatever the data holds.
                bool fits = rows.All(v => v[i] == null || ((DateTime)v[i]).Year >= 1753);
                c.Kind = fits ? TokenWriter.Kind.DateTime : TokenWriter.Kind.DateTime2;
            }
            else if (t == typeof(byte[])) c.Kind = TokenWriter.Kind.VarBinaryMax;
            else if (t == typeof(string) && schema[i].ColumnSize is > 0 and <= 4000 && schema[i].DataTypeName.StartsWith("character"))
            { c.Kind = TokenWriter.Kind.NVarChar; c.Size = schema[i].ColumnSize.Value; }
            else c.Kind = TokenWriter.Kind.NVarCharMax;
            cols.Add(c);
        }
        w.ColMetadata(cols);
        foreach (var v in rows) w.Row(cols, v);
        return rows.Count;
    }

    /// <summary>A table's columns without its identity column (for positional INSERT ... VALUES), null when it has none.</summary>
    List<string> NonIdentityColumns(string table) => identityCache.GetOrAdd(pgDb + "." + table, _ =>
    {
        using var cmd = new NpgsqlCommand("SELECT column_name, is_identity = 'YES' OR coalesce(column_default, '') LIKE 'nextval%' FROM information_schema.columns " +
                                          "WHERE table_schema = current_schema() AND table_name = @t ORDER BY ordinal_position", conn, tx);
        cmd.Parameters.AddWithValue("t", table);
        var all = new List<(string, bool)>();
        using (var r = cmd.ExecuteReader()) while (r.Read()) all.Add((r.GetString(0), r.GetBoolean(1)));
        return all.Any(c => c.Item2) ? all.Where(c => !c.Item2).Select(c => c.Item1).ToList() : null;
    });

    /// <summary>SQLSTATE → a SQL Server error number and message the site's code can recognise.</summary>
    static (int, string) Translate(PostgresException pe, Statement st, string message)
    {
        if (pe == null) return (50000, message);
        // Only the SQLSTATEs listed map to SQL Server error numbers. Every other error becomes
        // 50000, the number SQL Server uses for RAISERROR with a message text.
        return pe.SqlState switch
        {
            "42P04" => (1801, $"Database '{st.Arg}' already exists. Choose a different database name."),
            "3D000" => (911, $"Database '{st.Arg}' does not exist. Make sure that the name is entered correctly."),
            "42P01" => (208, "Invalid object name: " + pe.MessageText),
            "42703" => (207, "Invalid column name: " + pe.MessageText),
            "42P07" => (2714, "There is already an object named in the database: " + pe.MessageText),
            "23505" => (2627, "Violation of PRIMARY KEY or UNIQUE constraint: " + pe.MessageText),
            "23502" => (515, "Cannot insert the value NULL into column: " + pe.MessageText),
            "23503" => (547, "The statement conflicted with a constraint: " + pe.MessageText),
            "22001" => (8152, "String or binary data would be truncated."),
            "22012" => (8134, "Divide by zero error encountered."),
            "42601" => (102, "Incorrect syntax: " + pe.MessageText),
            _ => (50000, $"{pe.MessageText} (PostgreSQL {pe.SqlState})"),
        };
    }

    static string Short(string s) => s.Length > 100 ? s[..100] + "..." : s;
    public static void Log(string s) => Console.Error.WriteLine($"[{DateTime.Now:HH:mm:ss}] {s}");
}
