/*
 * Turns a T-SQL batch into PostgreSQL statements. Rewrite masks literals, comments and bracketed
 * identifiers, then splits the batch on ';' and GO. RewriteOne applies a fixed sequence of regex
 * passes and numbers the known @parameters as $1..$n in ParamOrder.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

enum StmtKind { Normal, Ignore, CreateDatabase, DropDatabase, Use }

sealed class Statement
{
    public StmtKind Kind;
    public string Sql;          // PostgreSQL text
    public string Arg;          // database name for CreateDatabase/DropDatabase/Use
    public List<string> ParamOrder = new(); // T-SQL parameter names (with @) in $1..$n order
}

/// <summary>
/// Rewrites a T-SQL batch into PostgreSQL statements. String literals and comments are masked first,
/// so that the ordered list of passes below never touches text inside '...'. Extend by adding a pass.
/// </summary>
sealed class Rewriter
{
    const RegexOptions IC = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    /// <summary>lower-case identifier → spelling seen in T-SQL, used to give result columns their case back.</summary>
    public static readonly ConcurrentDictionary<string, string> KnownNames = new();

    readonly List<string> lits = new();
    readonly ISet<string> stringParams, knownParams;
    readonly Func<string, List<string>> nonIdentityColumns;

    /// <param name="knownParams">parameter names (with @) supplied by the RPC; others are left alone (null: all are parameters)</param>
    /// <param name="stringParams">those of them that are strings (so '+' next to them means '||')</param>
    /// <param name="nonIdentityColumns">table → its columns without the identity one, or null when it has none</param>
    public Rewriter(ISet<string> knownParams, ISet<string> stringParams, Func<string, List<string>> nonIdentityColumns)
    {
        this.knownParams = knownParams; this.stringParams = stringParams; this.nonIdentityColumns = nonIdentityColumns;
    }

    public List<Statement> Rewrite(string tsql)
    {
        var masked = Mask(tsql);
        // EF: "insert ... values (...) select [ID] from [t] where @@ROWCOUNT > 0 and [ID] = scope_identity()"
        masked = Regex.Replace(masked, @"\s+select\s+([^;]+?)\s+from\s+\S+\s+where\s+@@ROWCOUNT\s*>\s*0\s+and\s+[^;]+", " RETURNING $1", IC | RegexOptions.Singleline);
        var list = new List<Statement>();
        foreach (var part in Split(masked))
        {
            if (part.Trim().Length == 0) continue;
            var st = new Statement();
            st.Sql = Unmask(RewriteOne(part.Trim(), st));
            list.Add(st);
        }
        return list;
    }

    // ---------- masking: literals → \u0001n\u0002, comments → ' ', [x] / "x" → "x" lower-cased ----------
    string Mask(string s)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\'' && (i == 0 || !IsIdent(s[i - 1]))))
            {
                if (c != '\'') i++;
                int j = i + 1; var lit = new StringBuilder();
                while (j < s.Length) { if (s[j] == '\'') { if (j + 1 < s.Length && s[j + 1] == '\'') { lit.Append("''"); j += 2; continue; } break; } lit.Append(s[j++]); }
                sb.Append('\u0001').Append(lits.Count).Append('\u0002'); lits.Add(lit.ToString()); i = j;
            }
            else if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; sb.Append(' '); }
            else if (c == '/' && i + 1 < s.Length && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? s.Length : e + 1; sb.Append(' '); }
            else if (c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : '"'; int j = i + 1; var id = new StringBuilder();
                while (j < s.Length) { if (s[j] == close) { if (j + 1 < s.Length && s[j + 1] == close) { id.Append(close); j += 2; continue; } break; } id.Append(s[j++]); }
                var name = id.ToString(); i = j;
                if (name.Any(char.IsUpper)) KnownNames[name.ToLowerInvariant()] = name;
                var prev = sb.ToString().TrimEnd();
                bool typePos = TypeNames.Contains(name.ToLowerInvariant()) && (prev.EndsWith('"') || Regex.IsMatch(prev, @"\bAS$", IC));
                sb.Append(typePos ? name.ToLowerInvariant() : "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\"");
            }
            else sb.Append(c);
        }
        foreach (Match m in Regex.Matches(sb.ToString(), @"(?<![""@$\w])[A-Za-z_]\w*")) Learn(m.Value);
        return sb.ToString();
    }

    static readonly HashSet<string> TypeNames = new(StringComparer.Ordinal) { "bigint", "int", "smallint", "tinyint", "bit", "decimal", "numeric", "money", "float", "real",
        "datetime", "datetime2", "smalldatetime", "date", "time", "nvarchar", "varchar", "nchar", "char", "ntext", "text", "varbinary", "binary", "uniqueidentifier", "xml" };

    static void Learn(string name)
    {
        if (name.Any(char.IsLower) && name.Any(char.IsUpper)) KnownNames.TryAdd(name.ToLowerInvariant(), name); // not all-caps keywords
    }

    static bool IsIdent(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '$' || c == '#';

    string Unmask(string s) => Regex.Replace(s, "\u0001(\\d+)\u0002", m => "'" + lits[int.Parse(m.Groups[1].Value)] + "'");
    string PartText(string arg) => arg.Trim().StartsWith('\u0001') ? Lit(arg) : arg;
    string Lit(string s) => lits[int.Parse(Regex.Match(s, "\u0001(\\d+)\u0002").Groups[1].Value)];

    /// <summary>
    /// GO is split on here as a batch separator; SQL Server itself does not accept GO, which only
    /// client tools treat as a separator.
    /// </summary>
    static IEnumerable<string> Split(string s)
    {
        int depth = 0, start = 0;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '(') depth++;
            else if (s[i] == ')') depth--;
            else if (s[i] == ';' && depth <= 0) { yield return s[start..i]; start = i + 1; depth = 0; }
            else if ((s[i] == 'G' || s[i] == 'g') && (i == 0 || s[i - 1] == '\n') && Regex.IsMatch(s[i..Math.Min(s.Length, i + 4)], @"^GO\s*($|\r?\n)", IC))
            { yield return s[start..i]; start = i + 2; depth = 0; }
        }
        yield return s[start..];
    }

    // ---------- the passes, in order ----------
    string RewriteOne(string s, Statement st)
    {
        Match m;
        if ((m = Regex.Match(s, @"^CREATE\s+DATABASE\s+(""[^""]+""|\w+)", IC)).Success)
        { st.Kind = StmtKind.CreateDatabase; st.Arg = m.Groups[1].Value.Trim('"').ToLowerInvariant(); return $"CREATE DATABASE \"{st.Arg}\""; }
        // DROP DATABASE gets IF EXISTS and WITH (FORCE), so a missing or in-use database is
        // skipped or dropped silently, where SQL Server raises an error.
        if ((m = Regex.Match(s, @"^DROP\s+DATABASE\s+(""[^""]+""|\w+)", IC)).Success)
        { st.Kind = StmtKind.DropDatabase; st.Arg = m.Groups[1].Value.Trim('"').ToLowerInvariant(); return $"DROP DATABASE IF EXISTS \"{st.Arg}\" WITH (FORCE)"; }
        if ((m = Regex.Match(s, @"^USE\s+(""[^""]+""|\w+)\s*$", IC)).Success)
        { st.Kind = StmtKind.Use; st.Arg = m.Groups[1].Value.Trim('"'); return s; }
        if ((m = Regex.Match(s, @"^SET\s+IDENTITY_INSERT\s+(\S+)\s+OFF\s*$", IC)).Success)
        {   // explicit ids were inserted: move the identity sequence past them
            var t = m.Groups[1].Value.Replace("dbo.", "").Replace("\"dbo\".", "").Trim('"').ToLowerInvariant();
            return "DO $$ DECLARE c text; BEGIN FOR c IN SELECT column_name FROM information_schema.columns WHERE table_schema = current_schema() " +
                   $"AND table_name = '{t}' AND is_identity = 'YES' LOOP EXECUTE format('SELECT setval(pg_get_serial_sequence(%L, %L), GREATEST((SELECT max(%I) FROM %I), 1))', " +
                   $"'{t}', c, c, '{t}'); END LOOP; END $$";
        }
        // SET statements other than IDENTITY_INSERT ... OFF are dropped, so NOCOUNT, DATEFIRST,
        // XACT_ABORT and IDENTITY_INSERT ON have no effect, unlike in SQL Server. Explicit ids
        // still insert because identity columns become GENERATED BY DEFAULT.
        if (Regex.IsMatch(s, @"^(SET|PRINT|DBCC)\b", IC) || Regex.IsMatch(s, @"^\s*$")) { st.Kind = StmtKind.Ignore; return s; }

        s = Regex.Replace(s, @"(""dbo""|\bdbo)\s*\.\s*", "", IC);
        s = Regex.Replace(s, @"\bWITH\s*\(\s*(NOLOCK|READUNCOMMITTED|ROWLOCK|UPDLOCK|HOLDLOCK|READPAST|PAGLOCK|TABLOCK)(\s*,\s*\w+)*\s*\)", "", IC);
        s = Regex.Replace(s, @"((?:""[^""]+""|\w+)(?:\.(?:""[^""]+""|\w+))?)\s*([-+*/])=\s*", "$1 = $1 $2 ", IC);
        s = Regex.Replace(s, @"^INSERT\s+(?!INTO\b)", "INSERT INTO ", IC);
        s = Regex.Replace(s, @"^DELETE\s+(?!FROM\b)", "DELETE FROM ", IC);
        s = PositionalInsert(s);

        // DDL
        s = Regex.Replace(s, @"\bIDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "GENERATED BY DEFAULT AS IDENTITY", IC);
        s = Regex.Replace(s, @"\b(NON)?CLUSTERED\b", "", IC);
        s = Regex.Replace(s, @"\bWITH\s*\(\s*(PAD_INDEX|STATISTICS_NORECOMPUTE|IGNORE_DUP_KEY|ALLOW_ROW_LOCKS|ALLOW_PAGE_LOCKS|FILLFACTOR)[^)]*\)", "", IC);
        s = Regex.Replace(s, @"\b(TEXTIMAGE_ON|ON)\s+""primary""", "", IC);
        s = Regex.Replace(s, @"(PRIMARY\s+KEY|UNIQUE)\s*\(([^)]*)\)", m2 => m2.Groups[1].Value + " (" + Regex.Replace(m2.Groups[2].Value, @"\s+(ASC|DESC)\b", "", IC) + ")", IC);
        s = Regex.Replace(s, @"^ALTER\s+TABLE\s+(\S+)\s+ADD\s+CONSTRAINT\s+\S+\s+DEFAULT\s+(.+?)\s+FOR\s+(\S+)\s*$", "ALTER TABLE $1 ALTER COLUMN $3 SET DEFAULT $2", IC | RegexOptions.Singleline);

        // types (CREATE TABLE, CAST, CONVERT)
        s = Regex.Replace(s, @"(?<![""\w])n?varchar\s*\(\s*max\s*\)", "text", IC);
        s = Regex.Replace(s, @"(?<![""\w])varbinary\s*\(\s*(max|\d+)\s*\)", "bytea", IC);
        s = Regex.Replace(s, @"(?<![""\w])(ntext)\b", "text", IC);
        s = Regex.Replace(s, @"(?<![""\w])nvarchar\b", "varchar", IC);
        s = Regex.Replace(s, @"(?<![""\w])nchar\b", "char", IC);
        s = Regex.Replace(s, @"(?<![""\w])(datetime2|smalldatetime|datetime)\b(\s*\(\s*\d\s*\))?", "timestamp", IC);
        s = Regex.Replace(s, @"(?<![""\w])bit\b", "boolean", IC);
        s = Regex.Replace(s, @"(?<![""\w])tinyint\b", "smallint", IC);
        s = Regex.Replace(s, @"(?<![""\w])uniqueidentifier\b", "uuid", IC);
        s = Regex.Replace(s, @"(?<![""\w])money\b", "numeric(19,4)", IC);

        // functions
        s = Regex.Replace(s, @"\b(GETDATE|SYSDATETIME)\s*\(\s*\)", "LOCALTIMESTAMP", IC);
        s = Regex.Replace(s, @"\b(GETUTCDATE|SYSUTCDATETIME)\s*\(\s*\)", "(now() AT TIME ZONE 'utc')", IC);
        s = Regex.Replace(s, @"\bNEWID\s*\(\s*\)", "gen_random_uuid()", IC);
        // Both SCOPE_IDENTITY() and @@IDENTITY become lastval(), the session's latest sequence
        // value from any table or scope. SQL Server's SCOPE_IDENTITY() stays within the current
        // scope.
        s = Regex.Replace(s, @"\bSCOPE_IDENTITY\s*\(\s*\)|@@IDENTITY\b", "lastval()", IC);
        // @@VERSION and SERVERPROPERTY give fixed strings whatever property is asked for, unlike
        // SQL Server, which answers each property separately.
        s = Regex.Replace(s, @"@@VERSION\b", "'Microsoft SQL Server 2012 - 11.0.2100.60 (cyvaRa stand-in on PostgreSQL)'", IC);
        s = Regex.Replace(s, @"\bSERVERPROPERTY\s*\(\s*\u0001\d+\u0002\s*\)", "'11.0.2100.60'", IC);
        s = Calls(s, "count", a => "CAST(count(" + a[0] + ") AS int)", skipWindow: true);
        s = Calls(s, "count_big", a => "count(" + a[0] + ")");
        s = Calls(s, "isnull", a => "COALESCE(" + string.Join(", ", a) + ")");
        s = Calls(s, "len", a => "length(rtrim(" + a[0] + "))");
        s = Calls(s, "datalength", a => "octet_length(" + a[0] + ")");
        // The search always ignores case through lower(), whatever collation SQL Server would have
        // applied.
        s = Calls(s, "charindex", a => a.Length > 2
            ? $"(CASE WHEN strpos(lower(substr({a[1]}, {a[2]})), lower({a[0]})) > 0 THEN strpos(lower(substr({a[1]}, {a[2]})), lower({a[0]})) + ({a[2]}) - 1 ELSE 0 END)"
            : $"strpos(lower({a[1]}), lower({a[0]}))");
        s = Calls(s, "convert", a => $"CAST({a[1]} AS {a[0]})");
        s = Calls(s, "datediff", a => DateDiff(PartText(a[0]), a[1], a[2]));
        s = Calls(s, "dateadd", a => $"(CAST({a[2]} AS timestamp) + ({a[1]}) * interval '{Part(PartText(a[0]), true)}')");
        s = Calls(s, "datepart", a => DatePart(PartText(a[0]), a[1]));
        s = Calls(s, "year", a => DatePart("year", a[0]));
        s = Calls(s, "month", a => DatePart("month", a[0]));
        s = Calls(s, "day", a => DatePart("day", a[0]));

        // query shape
        s = Top(s);
        s = Regex.Replace(s, @"\bCROSS\s+APPLY\b", "CROSS JOIN LATERAL", IC);
        s = OuterApply(s);
        s = Regex.Replace(s, @"\bLIKE\b", "ILIKE", IC); // SQL Server's default collation is case-insensitive

        // '+' on strings → '||' (next to a string literal or a string parameter)
        const string str = @"(\u0001\d+\u0002|@\w+)";
        s = Regex.Replace(s, str + @"\s*\+(?!\s*\d)", m2 => IsStr(m2.Groups[1].Value) ? m2.Groups[1].Value + " || " : m2.Value);
        s = Regex.Replace(s, @"(?<=[\w""')\u0002]\s*)\+\s*" + str, m2 => IsStr(m2.Groups[1].Value) ? "|| " + m2.Groups[1].Value : m2.Value);

        // parameters → $n
        s = Regex.Replace(s, @"(?<![@\w])@(\w+)", m2 =>
        {
            var name = "@" + m2.Groups[1].Value;
            if (knownParams != null && !knownParams.Contains(name)) return m2.Value;
            int k = st.ParamOrder.FindIndex(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase));
            if (k < 0) { st.ParamOrder.Add(name); k = st.ParamOrder.Count - 1; }
            return "$" + (k + 1);
        });
        return s;
    }

    bool IsStr(string operand) => operand.StartsWith('\u0001') || stringParams.Contains(operand);

    string PositionalInsert(string s)
    {
        var m = Regex.Match(s, @"^INSERT\s+INTO\s+(""[^""]+""|\w+)\s*VALUES\b", IC);
        if (!m.Success) return s;
        var cols = nonIdentityColumns(m.Groups[1].Value.Trim('"').ToLowerInvariant());
        if (cols == null) return s;
        return s[..m.Groups[1].Index] + m.Groups[1].Value + " (" + string.Join(", ", cols.Select(c => "\"" + c + "\"")) + ") " + s[(m.Groups[1].Index + m.Groups[1].Length)..].TrimStart();
    }

    static string DateDiff(string part, string a, string b)
    {
        string A = $"CAST({a} AS timestamp)", B = $"CAST({b} AS timestamp)";
        string years = $"(extract(year from {B}) - extract(year from {A}))";
        string days = $"(CAST({B} AS date) - CAST({A} AS date))";
        string Trunc(string unit, int secs) => $"CAST(floor(extract(epoch from date_trunc('{unit}', {B}) - date_trunc('{unit}', {A})) / {secs}) AS int)";
        // An unrecognised date part falls back to a day count here, where SQL Server rejects it as
        // an invalid DATEDIFF option.
        return Part(part, false) switch
        {
            "year" => $"CAST({years} AS int)",
            "quarter" => $"CAST({years} * 4 + extract(quarter from {B}) - extract(quarter from {A}) AS int)",
            "month" => $"CAST({years} * 12 + extract(month from {B}) - extract(month from {A}) AS int)",
            "week" => $"(((CAST({B} AS date) - CAST(extract(dow from {B}) AS int)) - (CAST({A} AS date) - CAST(extract(dow from {A}) AS int))) / 7)",
            "hour" => Trunc("hour", 3600),
            "minute" => Trunc("minute", 60),
            "second" => Trunc("second", 1),
            "millisecond" => $"CAST(floor(extract(epoch from date_trunc('milliseconds', {B}) - date_trunc('milliseconds', {A})) * 1000) AS int)",
            _ => days,
        };
    }

    static string DatePart(string part, string d)
    {
        var p = Part(part, false);
        if (p == "weekday") return $"(CAST(extract(dow from CAST({d} AS timestamp)) AS int) + 1)";
        if (p == "dayofyear") p = "doy";
        return $"CAST(extract({p} from CAST({d} AS timestamp)) AS int)";
    }

    static string Part(string part, bool forInterval)
    {
        var p = part.Trim().Trim('"').ToLowerInvariant();
        p = p switch
        {
            "yy" or "yyyy" => "year", "qq" or "q" => "quarter", "mm" or "m" => "month", "dd" or "d" => "day",
            "dy" or "y" => "dayofyear", "wk" or "ww" => "week", "dw" or "w" => "weekday", "hh" => "hour",
            "mi" or "n" => "minute", "ss" or "s" => "second", "ms" => "millisecond", _ => p
        };
        if (forInterval) p = p switch { "quarter" => "3 month", "dayofyear" or "weekday" => "1 day", _ => "1 " + p };
        return p;
    }

    /// <summary>Replaces each call name(args) (outside-in, args rewritten first) by f(args).</summary>
    static string Calls(string s, string name, Func<string[], string> f, bool skipWindow = false)
    {
        var rx = new Regex(@"(?<![\w.""$@])" + name + @"\s*\(", IC);
        var sb = new StringBuilder(); int pos = 0;
        while (true)
        {
            var m = rx.Match(s, pos);
            if (!m.Success) break;
            int close = MatchParen(s, m.Index + m.Length - 1);
            if (close < 0) break;
            if (skipWindow && Regex.IsMatch(s[(close + 1)..], @"^\s*OVER\b", IC)) { sb.Append(s, pos, close + 1 - pos); pos = close + 1; continue; }
            var args = SplitArgs(s[(m.Index + m.Length)..close]).Select(a => Calls(a.Trim(), name, f, skipWindow)).ToArray();
            sb.Append(s, pos, m.Index - pos).Append(f(args));
            pos = close + 1;
        }
        return sb.Append(s, pos, s.Length - pos).ToString();
    }

    static int MatchParen(string s, int open)
    {
        int depth = 0;
        for (int i = open; i < s.Length; i++)
        {
            if (s[i] == '(') depth++;
            else if (s[i] == ')' && --depth == 0) return i;
        }
        return -1;
    }

    static List<string> SplitArgs(string s)
    {
        var list = new List<string>(); int depth = 0, start = 0;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '(') depth++; else if (s[i] == ')') depth--;
            else if (s[i] == ',' && depth == 0) { list.Add(s[start..i]); start = i + 1; }
        }
        list.Add(s[start..]);
        return list;
    }

    /// <summary>SELECT [DISTINCT] TOP (n) ... → SELECT [DISTINCT] ... LIMIT n, at the end of that query's parenthesis level.</summary>
    static string Top(string s)
    {
        // The PERCENT keyword is matched but dropped, so TOP (n) PERCENT returns at most n rows
        // rather than n percent of them.
        var rx = new Regex(@"\bSELECT(\s+DISTINCT)?\s+TOP\s*(?:\(\s*([^)]+?)\s*\)|(\d+|@\w+))(\s+PERCENT)?", IC);
        while (true)
        {
            var ms = rx.Matches(s);
            if (ms.Count == 0) return s;
            var m = ms[^1];
            var n = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            int end = m.Index + m.Length, depth = 0, i = end;
            for (; i < s.Length; i++)
            {
                if (s[i] == '(') depth++;
                else if (s[i] == ')') { if (depth == 0) break; depth--; }
            }
            s = s[..m.Index] + "SELECT" + m.Groups[1].Value + s[end..i].TrimEnd() + " LIMIT " + n + (i < s.Length ? " " : "") + s[i..];
        }
    }

    /// <summary>OUTER APPLY (q) AS x → LEFT JOIN LATERAL (q) AS x ON true</summary>
    static string OuterApply(string s)
    {
        var rx = new Regex(@"\bOUTER\s+APPLY\s*\(", IC);
        while (true)
        {
            var m = rx.Match(s);
            if (!m.Success) return s;
            int close = MatchParen(s, m.Index + m.Length - 1);
            if (close < 0) return s;
            var alias = Regex.Match(s[(close + 1)..], @"^\s*(AS\s+)?(""[^""]+""|\w+)", IC);
            int after = close + 1 + (alias.Success && !Regex.IsMatch(alias.Groups[2].Value, @"^(WHERE|ON|LEFT|INNER|CROSS|OUTER|ORDER|GROUP|JOIN)$", IC) ? alias.Length : 0);
            s = s[..m.Index] + "LEFT JOIN LATERAL (" + s[(m.Index + m.Length)..after] + " ON true" + s[after..];
        }
    }
}
