// Part of the SQL Server stand-in: reads T-SQL into statements, runs the control flow itself
// (DECLARE, SET, SELECT @v =, IF/ELSE, BEGIN/END, EXEC, CREATE PROCEDURE) and translates each
// query to SQLite (Microsoft.Data.Sqlite), returning SQL Server types.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

class Tok
{
    public string T;   // text as written (strings: their value)
    public char K;     // w word, v variable, s string, n number, q quoted name, p punctuation
    public string U { get { return T.ToUpperInvariant(); } }
}

abstract class Stmt { }
class Simple : Stmt { public List<Tok> Toks; }
class Block : Stmt { public List<Stmt> Body = new List<Stmt>(); }
class IfStmt : Stmt { public List<Tok> Cond; public Stmt Then, Else; }
class Proc : Stmt { public string Name; public List<(string Name, string Type, List<Tok> Default)> Params = new(); public List<Stmt> Body; }
class ReturnSignal : Exception { }

class Scope
{
    public Dictionary<string, object> Vars = new Dictionary<string, object>();
    public Dictionary<string, string> Types = new Dictionary<string, string>();
}

class Engine
{
    readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");
    readonly object gate = new object();
    readonly Dictionary<string, Proc> procs = new Dictionary<string, Proc>(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> brokerObjects = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> bitColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // Service Broker for SqlDependency: the queue of each service, the messages on each queue, the queries subscribed to changes
    readonly Dictionary<string, string> serviceQueues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Queue<object[]>> queues = new Dictionary<string, Queue<object[]>>(StringComparer.OrdinalIgnoreCase);
    readonly List<(string Id, string Service, List<string> Tables)> subscriptions = new();
    static readonly HashSet<string> StatementWords = new HashSet<string> { "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "ELSE", "BEGIN", "END", "EXEC", "EXECUTE", "CREATE", "RETURN", "WAITFOR", "PRINT", "DROP", "ALTER", "TRUNCATE", "COMMIT", "ROLLBACK", "GRANT" };

    public Engine()
    {
        // The catalog holds a single database with Service Broker always marked enabled and an
        // empty principals table, whereas SQL Server lists every database and reports each one's
        // own broker setting.
        db.Open();
        // The catalog that SqlDependency.Start reads: Service Broker taken as enabled
        new SqliteCommand("ATTACH DATABASE ':memory:' AS sys; CREATE TABLE sys.databases (database_id INT, name NVARCHAR(100), is_broker_enabled BIT); INSERT INTO sys.databases VALUES (1, 'Program', 1); CREATE TABLE sys.services (name NVARCHAR(200)); CREATE TABLE sys.service_queues (name NVARCHAR(200)); CREATE TABLE sys.database_principals (name NVARCHAR(200), type NVARCHAR(2))", db).ExecuteNonQuery();
        // Always gives 1 and takes no argument, unlike SQL Server, where DB_ID returns the id of
        // the named or current database.
        db.CreateFunction("db_id", () => 1L);
        // Gives 1 for any name seen in CREATE PROCEDURE, SERVICE, QUEUE and the like, ignoring the
        // type argument, and null for tables. SQL Server instead returns a distinct id for every
        // object in the database.
        db.CreateFunction<string, string, object>("object_id", (name, type) => brokerObjects.Contains(name) ? 1L : null);
        db.CreateFunction("tsql_now", () => FormatDate(DateTime.Now));
        db.CreateFunction<string, object, object, object>("tsql_convert", Convert);
        db.CreateFunction<string, object, object, string>("tsql_dateadd", (part, n, date) =>
        {
            DateTime? d = ToDate(date);
            return d == null || n == null ? null : FormatDate(DateAdd(part, System.Convert.ToDouble(n, CultureInfo.InvariantCulture), d.Value));
        });
        db.CreateFunction<string, object, object, object>("tsql_datediff", (part, a, b) =>
        {
            DateTime? x = ToDate(a), y = ToDate(b);
            return x == null || y == null ? null : DateDiff(part, x.Value, y.Value);
        });
    }

    public void RunScript(string text)
    {
        foreach (string batch in Regex.Split(text, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            if (batch.Trim() != "")
                RunBatch(batch, new TokenWriter());
    }

    public void RunBatch(string sql, TokenWriter w)
    {
        // Every batch and procedure call runs under one lock, so requests run one at a time,
        // unlike SQL Server, which runs sessions concurrently.
        lock (gate)
            Run(Parse(Tokenize(sql)), new Scope(), w, true);
    }

    public Scope RunProcedure(string name, List<KeyValuePair<string, object>> parameters, TokenWriter w)
    {
        lock (gate)
        {
            if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                Scope scope = new Scope();
                // Values skip the SQL text and the definition string and are stored as given.
                // Unlike SQL Server, they are never converted to the types that the definition
                // declares.
                foreach (var p in parameters.Skip(2))
                    scope.Vars[p.Key.ToLowerInvariant()] = p.Value;
                Run(Parse(Tokenize((string)parameters[0].Value)), scope, w, false);
                return scope;
            }
            // The procedure's own scope is dropped and an empty one is returned, so OUTPUT
            // parameters never reach the caller, unlike in SQL Server.
            CallProc(name, parameters.Select(p => (p.Key == "" ? null : p.Key.ToLowerInvariant(), p.Value)).ToList(), w);
            return new Scope();
        }
    }

    // ---------- tokens and statements ----------

    public static List<Tok> Tokenize(string s)
    {
        List<Tok> list = new List<Tok>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? s.Length : e + 2; continue; }
            if ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\'') { i++; c = '\''; }
            int start = i;
            if (c == '\'')
            {
                StringBuilder sb = new StringBuilder();
                i++;
                while (i < s.Length)
                {
                    if (s[i] == '\'') { if (i + 1 < s.Length && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; }
                    sb.Append(s[i++]);
                }
                list.Add(new Tok { T = sb.ToString(), K = 's' });
            }
            else if (c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : '"';
                i++;
                while (i < s.Length && !(s[i] == close && (i + 1 >= s.Length || s[i + 1] != close))) i += s[i] == close ? 2 : 1;
                i++;
                list.Add(new Tok { T = "[" + s.Substring(start + 1, i - start - 2).Replace("]]", "]") + "]", K = 'q' });
            }
            else if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
            {
                i++;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '#' || s[i] == '$')) i++;
                string word = s.Substring(start, i - start);
                list.Add(c == '@' ? new Tok { T = word.ToLowerInvariant(), K = 'v' } : new Tok { T = word, K = 'w' });
            }
            else if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
            {
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                list.Add(new Tok { T = s.Substring(start, i - start), K = 'n' });
            }
            else
            {
                string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                if (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "||") { list.Add(new Tok { T = two, K = 'p' }); i += 2; }
                else { list.Add(new Tok { T = c.ToString(), K = 'p' }); i++; }
            }
        }
        return list;
    }

    class Parser
    {
        readonly List<Tok> t;
        int p;

        public Parser(List<Tok> t) { this.t = t; }

        bool Is(int i, string word) { return i < t.Count && t[i].K == 'w' && t[i].U == word; }

        public List<Stmt> All()
        {
            List<Stmt> list = new List<Stmt>();
            while (p < t.Count)
            {
                if (t[p].T == ";") { p++; continue; }
                list.Add(Statement());
            }
            return list;
        }

        Stmt Statement()
        {
            if (Is(p, "IF"))
            {
                p++;
                IfStmt s = new IfStmt { Cond = Collect(false) };
                s.Then = Statement();
                while (p < t.Count && t[p].T == ";") p++;
                if (Is(p, "ELSE")) { p++; s.Else = Statement(); }
                return s;
            }
            if (Is(p, "BEGIN") && !(Is(p + 1, "TRAN") || Is(p + 1, "TRANSACTION") || Is(p + 1, "CONVERSATION") || Is(p + 1, "DIALOG")))
            {
                p++;
                Block b = new Block();
                while (p < t.Count && !Is(p, "END"))
                {
                    if (t[p].T == ";") { p++; continue; }
                    b.Body.Add(Statement());
                }
                p++;
                return b;
            }
            if (Is(p, "CREATE") && (Is(p + 1, "PROC") || Is(p + 1, "PROCEDURE")))
                return ProcDefinition();
            return new Simple { Toks = Collect(true) };
        }

        // Tokens up to the next statement at depth 0 (for a statement, its first word is taken)
        List<Tok> Collect(bool statement)
        {
            int start = p, depth = 0, cases = 0;
            string first = statement ? t[p].U : "";
            bool setSeen = false, bodySeen = false;
            if (statement) p++;
            while (p < t.Count)
            {
                Tok k = t[p];
                if (k.T == "(") depth++;
                else if (k.T == ")") depth--;
                else if (k.T == ";" && depth == 0) break;
                else if (k.K == 'w' && k.U == "CASE") cases++;
                else if (k.K == 'w' && k.U == "END" && cases > 0) cases--;
                else if (k.K == 'w' && depth == 0 && cases == 0 && StatementWords.Contains(k.U))
                {
                    string prev = p > 0 ? t[p - 1].U : "";
                    bool part = false;
                    if (k.U == "SELECT" && (prev == "UNION" || prev == "ALL" || prev == "EXCEPT" || prev == "INTERSECT" || (first == "INSERT" && !bodySeen))) part = bodySeen = true;
                    if (k.U == "SET" && first == "UPDATE" && !setSeen) part = setSeen = true;
                    if (k.U == "END" && Is(p + 1, "CONVERSATION")) part = first == "END";
                    if (!part) break;
                }
                if (k.K == 'w' && k.U == "VALUES") bodySeen = true;
                p++;
            }
            return t.GetRange(start, p - start);
        }

        Proc ProcDefinition()
        {
            p += 2;
            Proc proc = new Proc();
            if ((t[p].U == "DBO" || t[p].U == "[DBO]") && t[p + 1].T == ".") p += 2;
            proc.Name = t[p++].T.Trim('[', ']');
            while (p < t.Count && !Is(p, "AS"))
            {
                if (t[p].K == 'v')
                {
                    string name = t[p++].T;
                    string type = t[p++].U;
                    if (p < t.Count && t[p].T == "(") { while (t[p].T != ")") type += t[p++].T; type += t[p++].T; }
                    List<Tok> def = null;
                    if (p < t.Count && t[p].T == "=")
                    {
                        p++;
                        def = new List<Tok>();
                        while (t[p].T != "," && t[p].T != ")" && !Is(p, "AS") && !Is(p, "OUTPUT") && !Is(p, "OUT")) def.Add(t[p++]);
                    }
                    proc.Params.Add((name, type, def));
                }
                else p++;
            }
            p++;
            proc.Body = All();
            return proc;
        }
    }

    static List<Stmt> Parse(List<Tok> toks) { return new Parser(toks).All(); }

    // ---------- running ----------

    void Run(List<Stmt> statements, Scope scope, TokenWriter w, bool batch)
    {
        for (int i = 0; i < statements.Count; i++)
            Run(statements[i], scope, w, batch && i == 0);
    }

    void Run(Stmt s, Scope scope, TokenWriter w, bool firstOfBatch)
    {
        if (s is Block b) { Run(b.Body, scope, w, false); return; }
        if (s is Proc proc) { procs[proc.Name] = proc; brokerObjects.Add(proc.Name); return; }
        if (s is IfStmt f)
        {
            if (System.Convert.ToInt64(Eval(new List<Tok>(), scope, "CASE WHEN " + Translate(f.Cond, 0, f.Cond.Count, null) + " THEN 1 ELSE 0 END")) == 1)
                Run(f.Then, scope, w, false);
            else if (f.Else != null)
                Run(f.Else, scope, w, false);
            return;
        }
        List<Tok> t = ((Simple)s).Toks;
        string first = t[0].K == 'w' ? t[0].U : "";
        switch (first)
        {
            case "SELECT":
                if (t.Count > 2 && t[1].K == 'v' && t[2].T == "=") AssignSelect(t, scope);
                else Query(t, scope, w);
                break;
            case "INSERT": case "UPDATE": case "DELETE":
                int changed = NonQuery(Translate(t, 0, t.Count, null), scope);
                if (changed > 0) Notify(t);
                w.Done(w.InProc ? (byte)0xFF : (byte)0xFD, 0x11, changed);
                break;
            case "CREATE":
                if (t[1].U == "TABLE") CreateTable(t, scope);
                else if (t[1].U == "INDEX" || t[1].U == "UNIQUE") NonQuery(Translate(t, 0, t.Count, null), scope);
                else
                {
                    brokerObjects.Add(t[2].T.Trim('[', ']'));
                    if (t[1].U == "SERVICE")
                        serviceQueues[t[2].T.Trim('[', ']')] = t[t.FindIndex(k => k.U == "QUEUE") + 1].T.Trim('[', ']');
                    if (t[1].U == "SERVICE" || t[1].U == "QUEUE")
                        NonQuery("INSERT INTO sys." + (t[1].U == "SERVICE" ? "services" : "service_queues") + " VALUES ('" + t[2].T.Trim('[', ']').Replace("'", "''") + "')", scope);
                }
                break;
            case "DECLARE": Declare(t, scope); break;
            case "SET":
                if (t.Count > 2 && t[1].K == 'v')
                    Assign(scope, t[1].T, Eval(t.GetRange(3, t.Count - 3), scope, null));
                break;
            case "EXEC": case "EXECUTE": Exec(t.GetRange(1, t.Count - 1), scope, w); break;
            // Caught only in CallProc, so RETURN outside a procedure escapes RunBatch rather than
            // quietly ending the batch as SQL Server does. Any return value is ignored.
            case "RETURN": throw new ReturnSignal();
            case "WAITFOR": WaitFor(t, scope, w); break;
            case "BEGIN":
                if (t[1].U == "DIALOG") // a conversation of Service Broker: only its handle
                    Assign(scope, t.First(k => k.K == 'v').T, Guid.NewGuid().ToString());
                break;
            // These are skipped, unlike in SQL Server. ROLLBACK undoes nothing and DROP leaves the
            // table in place.
            case "DROP": case "ALTER": case "PRINT": case "END": case "COMMIT": case "ROLLBACK": case "GRANT": break;
            default:
                if (firstOfBatch) Exec(t, scope, w);
                else throw new SqlError("Incorrect syntax near '" + t[0].T + "'.");
                break;
        }
    }

    void CreateTable(List<Tok> t, Scope scope)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < t.Count; i++)
        {
            string u = t[i].U;
            if (t[i].K == 'w' && (u == "INT" || u == "BIGINT") && i + 1 < t.Count && t[i + 1].U == "IDENTITY")
            {
                // IDENTITY always starts at 1 and steps by 1, ignoring the seed and increment in
                // its parentheses, and the column becomes the primary key even when it isn't
                // declared as one.
                sb.Append("INTEGER PRIMARY KEY AUTOINCREMENT ");
                i += 2;
                while (t[i].T != ")") i++;
                if (i + 2 < t.Count && t[i + 1].U == "PRIMARY") i += 2;
                continue;
            }
            if (t[i].K == 'w' && u == "BIT" && i > 0) bitColumns.Add(t[i - 1].T.Trim('[', ']'));
            if (t[i].K == 'w' && (u == "NVARCHAR" || u == "VARCHAR" || u == "CHAR" || u == "NCHAR" || u == "TEXT" || u == "NTEXT"))
            {
                sb.Append(u);
                // The length is copied, but SQLite doesn't enforce it. An over-long value is
                // stored whole, where SQL Server raises a truncation error.
                if (i + 1 < t.Count && t[i + 1].T == "(") { sb.Append(t[i + 2].U == "MAX" ? "" : "(" + t[i + 2].T + ")"); i += 3; }
                // SQLite's NOCASE folds only ASCII letters, while SQL Server's case-insensitive
                // collations also fold accented letters.
                sb.Append(" COLLATE NOCASE ");
                continue;
            }
            sb.Append(t[i].K == 's' ? "'" + t[i].T.Replace("'", "''") + "'" : t[i].T).Append(' ');
        }
        NonQuery(sb.ToString(), scope);
    }

    void Declare(List<Tok> t, Scope scope)
    {
        int i = 1;
        while (i < t.Count)
        {
            string name = t[i++].T;
            if (i < t.Count && t[i].U == "AS") i++;
            string type = t[i++].U;
            if (i < t.Count && t[i].T == "(") { while (t[i].T != ")") type += t[i++].T; type += t[i++].T; }
            scope.Types[name] = type;
            scope.Vars[name] = null;
            if (i < t.Count && t[i].T == "=")
            {
                int start = ++i, depth = 0;
                while (i < t.Count && !(t[i].T == "," && depth == 0)) { depth += t[i].T == "(" ? 1 : t[i].T == ")" ? -1 : 0; i++; }
                Assign(scope, name, Eval(t.GetRange(start, i - start), scope, null));
            }
            if (i < t.Count && t[i].T == ",") i++;
        }
    }

    void Assign(Scope scope, string name, object value)
    {
        string type;
        scope.Vars[name] = scope.Types.TryGetValue(name, out type) ? Convert(type, value, null) : value;
    }

    void AssignSelect(List<Tok> t, Scope scope)
    {
        List<string> names = new List<string>();
        List<List<Tok>> exprs = new List<List<Tok>>();
        int i = 1, depth = 0;
        while (i < t.Count)
        {
            names.Add(t[i].T);
            i += 2;
            List<Tok> e = new List<Tok>();
            while (i < t.Count && !(depth == 0 && (t[i].T == "," || t[i].U == "FROM")))
            {
                depth += t[i].T == "(" ? 1 : t[i].T == ")" ? -1 : 0;
                e.Add(t[i++]);
            }
            exprs.Add(e);
            if (i < t.Count && t[i].T == ",") { i++; continue; }
            break;
        }
        string sql = "SELECT " + string.Join(", ", exprs.Select(e => Translate(e, 0, e.Count, null))) + " " + Translate(t, i, t.Count, null);
        List<object[]> rows = Read(sql, scope, out _, out _);
        if (rows.Count > 0)
            for (int k = 0; k < names.Count; k++)
                Assign(scope, names[k], rows[rows.Count - 1][k]);
    }

    void Exec(List<Tok> t, Scope scope, TokenWriter w)
    {
        if (t[0].T == "(")
        {
            string sql = System.Convert.ToString(Eval(t.GetRange(1, t.Count - 2), scope, null));
            Run(Parse(Tokenize(sql)), new Scope(), w, false);
            return;
        }
        int i = 0;
        if (t[0].K == 'v' && t.Count > 1 && t[1].T == "=") i = 2;
        if ((t[i].U == "DBO" || t[i].U == "[DBO]") && t[i + 1].T == ".") i += 2;
        string name = t[i++].T.Trim('[', ']');
        List<(string, object)> args = new List<(string, object)>();
        while (i < t.Count)
        {
            string argName = null;
            if (t[i].K == 'v' && i + 1 < t.Count && t[i + 1].T == "=") { argName = t[i].T; i += 2; }
            List<Tok> e = new List<Tok>();
            int depth = 0;
            while (i < t.Count && !(t[i].T == "," && depth == 0))
            {
                depth += t[i].T == "(" ? 1 : t[i].T == ")" ? -1 : 0;
                // OUTPUT and OUT are dropped, and CallProc discards the procedure's scope
                // afterwards, so output values are never copied back into the caller's variables.
                if (!(t[i].K == 'w' && (t[i].U == "OUTPUT" || t[i].U == "OUT"))) e.Add(t[i]);
                i++;
            }
            i++;
            args.Add((argName, e.Count == 1 && e[0].K == 'w' ? e[0].T : Eval(e, scope, null)));
        }
        if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            Scope inner = new Scope();
            foreach (var a in args.Skip(2)) inner.Vars[a.Item1] = a.Item2;
            Run(Parse(Tokenize(System.Convert.ToString(args[0].Item2))), inner, w, false);
        }
        else
            CallProc(name, args, w);
    }

    void CallProc(string name, List<(string Name, object Value)> args, TokenWriter w)
    {
        Proc proc;
        if (!procs.TryGetValue(name, out proc))
            throw new SqlError("Could not find stored procedure '" + name + "'.");
        Scope scope = new Scope();
        for (int i = 0; i < proc.Params.Count; i++)
        {
            var p = proc.Params[i];
            scope.Types[p.Name] = p.Type;
            int named = args.FindIndex(a => a.Name == p.Name);
            // A named argument that matches no parameter is silently ignored, where SQL Server
            // reports that the procedure has no such parameter.
            object value = named >= 0 ? args[named].Value : i < args.Count && args[i].Name == null ? args[i].Value : p.Default != null ? Eval(p.Default, scope, null) : null;
            Assign(scope, p.Name, value);
        }
        try { Run(proc.Body, scope, w, false); }
        catch (ReturnSignal) { }
    }

    // WAITFOR(RECEIVE TOP (1) ... FROM queue), TIMEOUT n: the listener of SqlDependency takes the next message, waiting for one up to n ms
    void WaitFor(List<Tok> t, Scope scope, TokenWriter w)
    {
        int i = t.FindIndex(k => k.U == "TIMEOUT");
        // Without TIMEOUT the wait is 0 ms, so the RECEIVE returns at once. SQL Server would wait
        // until a message arrives.
        long ms = i < 0 ? 0 : System.Convert.ToInt64(Eval(t.GetRange(i + 1, 1), scope, null));
        string queue = t[t.FindIndex(k => k.U == "FROM") + 1].T.Trim('[', ']');
        // Waits are capped at 60 seconds, shorter than SQL Server allows.
        int wait = (int)Math.Min(ms, 60000);
        DateTime end = DateTime.Now.AddMilliseconds(wait);
        Queue<object[]> messages;
        for (int left = wait; !(queues.TryGetValue(queue, out messages) && messages.Count > 0) && left > 0; left = (int)(end - DateTime.Now).TotalMilliseconds)
            Monitor.Wait(gate, left);
        // At most one message is returned, whatever TOP asks for.
        List<object[]> rows = messages != null && messages.Count > 0 ? new List<object[]> { messages.Dequeue() } : new List<object[]>();
        w.ResultSet(new[] { "message_type_name", "conversation_handle", "message_body" }, new[] { "nvarchar", "guid", "xml" }, rows);
        w.Done(w.InProc ? (byte)0xFF : (byte)0xFD, 0x11, rows.Count);
    }

    // Changing rows of a table ends the subscriptions that read it, each with a query notification on its service's queue
    void Notify(List<Tok> t)
    {
        int i = t[1].U == "INTO" || t[1].U == "FROM" ? 2 : 1;
        if ((t[i].U == "DBO" || t[i].U == "[DBO]") && t[i + 1].T == ".") i += 2;
        string table = t[i].T.Trim('[', ']');
        foreach (var s in subscriptions.Where(s => s.Tables.Contains(table, StringComparer.OrdinalIgnoreCase)).ToList())
        {
            subscriptions.Remove(s);
            string queue = serviceQueues.TryGetValue(s.Service, out string q) ? q : s.Service;
            if (!queues.ContainsKey(queue)) queues[queue] = new Queue<object[]>();
            queues[queue].Enqueue(new object[] { "http://schemas.microsoft.com/SQL/Notifications/QueryNotification", Guid.NewGuid().ToString(),
                "<qn:QueryNotification xmlns:qn=\"http://schemas.microsoft.com/SQL/Notifications/QueryNotification\" type=\"change\" source=\"data\" info=\"" + t[0].U.ToLowerInvariant()
                + "\"><qn:Message>" + System.Security.SecurityElement.Escape(s.Id) + "</qn:Message></qn:QueryNotification>" });
        }
        Monitor.PulseAll(gate);
    }

    object Eval(List<Tok> expr, Scope scope, string translated)
    {
        List<object[]> rows = Read("SELECT " + (translated ?? Translate(expr, 0, expr.Count, null)), scope, out _, out _);
        return rows.Count == 0 ? null : rows[0][0];
    }

    SqliteCommand Command(string sql, Scope scope)
    {
        SqliteCommand cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (Match m in Regex.Matches(sql, @"@[\w@#$]+"))
            if (!cmd.Parameters.Contains(m.Value))
            {
                object v;
                scope.Vars.TryGetValue(m.Value, out v);
                // A variable that was never declared binds as NULL, where SQL Server fails with
                // "Must declare the scalar variable".
                cmd.Parameters.AddWithValue(m.Value, v ?? DBNull.Value);
            }
        return cmd;
    }

    int NonQuery(string sql, Scope scope)
    {
        try
        {
            using (SqliteCommand cmd = Command(sql, scope))
                return cmd.ExecuteNonQuery();
        }
        catch (SqliteException e) { throw new SqlError(e.Message + " in: " + sql); }
    }

    List<object[]> Read(string sql, Scope scope, out string[] names, out string[] declared)
    {
        try
        {
            using (SqliteCommand cmd = Command(sql, scope))
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                names = new string[r.FieldCount];
                declared = new string[r.FieldCount];
                for (int i = 0; i < r.FieldCount; i++)
                {
                    names[i] = Regex.IsMatch(r.GetName(i), @"^[\w#$]+$") ? r.GetName(i) : "";
                    try { declared[i] = r.GetDataTypeName(i).ToUpperInvariant(); } catch (Exception) { declared[i] = ""; }
                }
                List<object[]> rows = new List<object[]>();
                while (r.Read())
                {
                    object[] row = new object[r.FieldCount];
                    for (int i = 0; i < r.FieldCount; i++)
                        row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                    rows.Add(row);
                }
                return rows;
            }
        }
        catch (SqliteException e) { throw new SqlError(e.Message + " in: " + sql); }
    }

    void Query(List<Tok> t, Scope scope, TokenWriter w)
    {
        if (w.NotifyId != null)
        {
            List<string> tables = new List<string>();
            for (int i = 1; i < t.Count; i++)
                if (t[i - 1].U == "FROM" || t[i - 1].U == "JOIN")
                    tables.Add((t[i].U == "DBO" || t[i].U == "[DBO]") && i + 2 < t.Count ? t[i + 2].T.Trim('[', ']') : t[i].T.Trim('[', ']'));
            subscriptions.Add((w.NotifyId, w.NotifyService, tables));
        }
        HashSet<string> bitAliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string[] names, declared;
        List<object[]> rows = Read(Translate(t, 0, t.Count, bitAliases), scope, out names, out declared);
        string[] types = new string[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            List<object> values = rows.Select(r => r[i]).Where(v => v != null).ToList();
            string d = Regex.Replace(declared[i], @"\(.*", "");
            if (bitAliases.Contains(names[i]) || d == "BIT") types[i] = "bit";
            else if (d == "DATETIME" || d == "DATE" || d == "SMALLDATETIME" || d == "DATETIME2") types[i] = "datetime";
            else if (d.Contains("CHAR") || d == "NTEXT") types[i] = "nvarchar";
            else if ((d == "INT" || d == "SMALLINT" || d == "TINYINT" || d == "BIGINT") && values.All(v => v is long)) types[i] = d == "BIGINT" ? "bigint" : "int";
            else if ((d == "DECIMAL" || d == "NUMERIC" || d == "FLOAT" || d == "MONEY") && values.All(v => v is long || v is double)) types[i] = "float";
            else if (values.All(v => v is long)) types[i] = values.Count == 0 ? "nvarchar" : values.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) && d != "BIGINT" ? "int" : "bigint";
            else if (values.All(v => v is long || v is double)) types[i] = "float";
            else types[i] = "nvarchar";
            if (types[i] == "bit")
                foreach (object[] r in rows)
                    if (r[i] is string) r[i] = r[i].ToString() == "1" || r[i].ToString().Equals("true", StringComparison.OrdinalIgnoreCase) ? 1L : 0L;
        }
        w.ResultSet(names, types, rows);
        w.Done(w.InProc ? (byte)0xFF : (byte)0xFD, 0x11, rows.Count);
    }

    // ---------- T-SQL to SQLite ----------

    string Translate(List<Tok> t, int from, int to, HashSet<string> bitAliases)
    {
        StringBuilder sb = new StringBuilder();
        Dictionary<int, string> top = new Dictionary<int, string>();
        Stack<(bool Convert, bool Char, int Commas)> parens = new Stack<(bool, bool, int)>();
        bool lastClosedCharConvert = false;
        for (int i = from; i < to; i++)
        {
            Tok k = t[i];
            string u = k.U;
            bool call = k.K == 'w' && i + 1 < to && t[i + 1].T == "(";
            if ((u == "DBO" || u == "[DBO]") && i + 1 < to && t[i + 1].T == ".") { i++; continue; }
            if (k.K == 'w' && u == "TOP")
            {
                if (t[i + 1].T == "(") { top[parens.Count] = t[i + 2].T; i += 3; }
                else top[parens.Count] = Translate(t, i + 1, i + 2, null).Trim();
                i++;
                continue;
            }
            if (k.K == 'w' && u == "CASE" && bitAliases != null) FindBitAlias(t, i, to, bitAliases);
            string text = k.K == 'v' ? k.T : k.K == 's' ? Literal(k.T, i > from && t[i - 1].T == "=") : k.T;
            if (call && (u == "GETDATE" || u == "SCOPE_IDENTITY"))
            {
                text = u == "GETDATE" ? "tsql_now()" : "last_insert_rowid()";
                i += 2;
            }
            else if (call && (u == "CONVERT" || u == "DATEADD" || u == "DATEDIFF"))
            {
                int j = i + 2;
                string first = "";
                while (t[j].T != ",") first += t[j++].T;
                text = (u == "CONVERT" ? "tsql_convert" : "tsql_" + u.ToLowerInvariant()) + "('" + first + "',";
                bool isChar = u == "CONVERT" && first.ToUpperInvariant().Contains("CHAR");
                parens.Push((u == "CONVERT", isChar, 0));
                i = j;
            }
            else if (call && u == "CAST")
            {
                int depth = 0, j = i + 1, asAt = -1;
                for (; j < to; j++)
                {
                    depth += t[j].T == "(" ? 1 : t[j].T == ")" ? -1 : 0;
                    if (depth == 1 && t[j].U == "AS") asAt = j;
                    if (depth == 0) break;
                }
                string type = string.Concat(t.GetRange(asAt + 1, j - asAt - 1).Select(x => x.T));
                text = "tsql_convert('" + type + "'," + Translate(t, i + 2, asAt, bitAliases) + ",NULL)";
                lastClosedCharConvert = type.ToUpperInvariant().Contains("CHAR");
                i = j;
            }
            else if (call && (u == "ISNULL" || u == "LEN" || u == "SUBSTRING"))
                text = u == "ISNULL" ? "IFNULL" : u == "LEN" ? "LENGTH" : "substr";
            else if (k.T == "+")
            {
                bool nextChar = i + 3 < to && t[i + 1].U == "CONVERT" && t[i + 3].U.Contains("CHAR");
                if ((i > from && t[i - 1].K == 's') || (i + 1 < to && t[i + 1].K == 's') || nextChar || (t[i - 1].T == ")" && lastClosedCharConvert))
                    text = "||";
            }
            else if (k.T == "(")
                parens.Push((false, false, 0));
            else if (k.T == "," && parens.Count > 0 && parens.Peek().Convert)
            {
                var p = parens.Pop();
                parens.Push((p.Convert, p.Char, p.Commas + 1));
            }
            else if (k.T == ")" && parens.Count > 0)
            {
                var p = parens.Pop();
                lastClosedCharConvert = p.Char;
                text = (p.Convert && p.Commas == 0 ? ",NULL" : "") + (top.Remove(parens.Count + 1, out string n) ? " LIMIT " + n : "") + ")";
            }
            sb.Append(text).Append(' ');
        }
        if (top.TryGetValue(0, out string limit) && parens.Count == 0)
            sb.Append(" LIMIT " + limit);
        return sb.ToString();
    }

    // CASE WHEN ... THEN <bit column> ELSE <bit column> END <alias> comes back as bit, as in SQL Server
    void FindBitAlias(List<Tok> t, int at, int to, HashSet<string> aliases)
    {
        int depth = 0, e = at;
        for (; e < to; e++)
        {
            if (t[e].U == "CASE") depth++;
            if (t[e].U == "END" && --depth == 0) break;
        }
        if (e + 1 < to && e - 4 > at && t[e - 4].U == "THEN" && t[e - 2].U == "ELSE" && bitColumns.Contains(t[e - 3].T) && bitColumns.Contains(t[e - 1].T))
            aliases.Add(t[e + 1].U == "AS" && e + 2 < to ? t[e + 2].T.Trim('[', ']') : t[e + 1].T.Trim('[', ']'));
    }

    static string Literal(string value, bool afterEquals)
    {
        if (afterEquals && (value.Equals("True", StringComparison.OrdinalIgnoreCase) || value.Equals("False", StringComparison.OrdinalIgnoreCase)))
            return value.Equals("True", StringComparison.OrdinalIgnoreCase) ? "1" : "0";
        Match m = Regex.Match(value, @"^(\d{1,2})/(\d{1,2})/(\d{4})(.*)$");
        if (m.Success)
            value = m.Groups[3].Value + "-" + m.Groups[1].Value.PadLeft(2, '0') + "-" + m.Groups[2].Value.PadLeft(2, '0') + m.Groups[4].Value;
        return "'" + value.Replace("'", "''") + "'";
    }

    // ---------- functions ----------

    public static string FormatDate(DateTime t) { return t.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture); }

    static DateTime? ToDate(object v)
    {
        if (v == null || v is DBNull) return null;
        if (v is long || v is double) return new DateTime(1900, 1, 1).AddDays(System.Convert.ToDouble(v));
        DateTime d;
        return DateTime.TryParse(v.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : null;
    }

    static object Convert(string type, object value, object style)
    {
        if (value == null || value is DBNull) return null;
        string u = type.ToUpperInvariant();
        Match len = Regex.Match(u, @"\((\d+)\)");
        if (u.Contains("CHAR"))
        {
            string s = value is double dv ? dv.ToString(CultureInfo.InvariantCulture) : value.ToString();
            DateTime? d = style == null || style is DBNull ? null : ToDate(value);
            if (d != null)
            {
                int code = System.Convert.ToInt32(style);
                // Only styles 101, 108 and 114 are formatted. Any other style leaves the value's
                // plain text, unlike SQL Server, which supports many more styles and rejects
                // unknown ones.
                s = code == 101 ? d.Value.ToString("MM/dd/yyyy") : code == 108 ? d.Value.ToString("HH:mm:ss") : code == 114 ? d.Value.ToString("HH:mm:ss:fff") : s;
            }
            int max = len.Success ? int.Parse(len.Groups[1].Value) : u.Contains("MAX") ? int.MaxValue : 30;
            return s.Length > max ? s.Substring(0, max) : s;
        }
        if (u.StartsWith("INT") || u.StartsWith("BIGINT") || u.StartsWith("SMALLINT") || u.StartsWith("TINYINT") || u.StartsWith("BIT"))
        {
            // No range check: a value beyond the INT range comes back as a long, where SQL Server
            // raises an arithmetic overflow error.
            if (value is long || value is double) return u.StartsWith("BIT") ? (System.Convert.ToDouble(value) != 0 ? 1L : 0L) : (long)System.Convert.ToDouble(value);
            string s = value.ToString().Trim();
            if (u.StartsWith("BIT") && bool.TryParse(s, out bool b)) return b ? 1L : 0L;
            double n;
            // Text such as '1.5' is parsed as a double and truncated to 1, whereas SQL Server
            // fails to convert a decimal string to an integer type.
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out n)) return u.StartsWith("BIT") ? (n != 0 ? 1L : 0L) : (long)n;
            throw new SqlError("Conversion failed when converting the value '" + s + "' to data type " + type.ToLowerInvariant() + ".");
        }
        if (u.StartsWith("DECIMAL") || u.StartsWith("NUMERIC") || u.StartsWith("FLOAT") || u.StartsWith("MONEY") || u.StartsWith("REAL"))
            return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
        if (u.StartsWith("DATE") || u.StartsWith("SMALLDATETIME"))
        {
            DateTime? d = ToDate(value);
            return d == null ? null : u == "DATE" ? d.Value.ToString("yyyy-MM-dd") : FormatDate(d.Value);
        }
        // Any other target type, such as UNIQUEIDENTIFIER or VARBINARY, returns the value
        // unchanged rather than converting it.
        return value;
    }

    static DateTime DateAdd(string part, double n, DateTime d)
    {
        switch (part.ToUpperInvariant())
        {
            case "YEAR": case "YY": case "YYYY": return d.AddYears((int)n);
            case "MONTH": case "MM": case "M": return d.AddMonths((int)n);
            case "WEEK": case "WK": case "WW": return d.AddDays(7 * (int)n);
            case "HOUR": case "HH": return d.AddHours((int)n);
            case "MINUTE": case "MI": case "N": return d.AddMinutes((int)n);
            case "SECOND": case "SS": case "S": return d.AddSeconds((int)n);
            case "MILLISECOND": case "MS": return d.AddMilliseconds((int)n);
            // Any other datepart, including QUARTER, DAYOFYEAR and WEEKDAY, adds days here. SQL
            // Server adds three months per quarter and rejects unknown dateparts.
            default: return d.AddDays((int)n);
        }
    }

    static long DateDiff(string part, DateTime a, DateTime b)
    {
        switch (part.ToUpperInvariant())
        {
            case "YEAR": case "YY": case "YYYY": return b.Year - a.Year;
            case "MONTH": case "MM": case "M": return (b.Year - a.Year) * 12 + b.Month - a.Month;
            case "WEEK": case "WK": case "WW": return ((b.Date - a.Date).Days + (int)a.DayOfWeek - (int)b.DayOfWeek) / 7;
            case "HOUR": case "HH": return (long)Math.Floor((b - a.Date).TotalHours) - (long)Math.Floor((a - a.Date).TotalHours);
            case "MINUTE": case "MI": case "N": return (long)(Trim(b, TimeSpan.TicksPerMinute) - Trim(a, TimeSpan.TicksPerMinute)).TotalMinutes;
            case "SECOND": case "SS": case "S": return (long)(Trim(b, TimeSpan.TicksPerSecond) - Trim(a, TimeSpan.TicksPerSecond)).TotalSeconds;
            // MILLISECOND and QUARTER fall through to a day count here, while SQL Server counts
            // millisecond and quarter boundaries.
            default: return (b.Date - a.Date).Days;
        }
    }

    static DateTime Trim(DateTime d, long ticks) { return new DateTime(d.Ticks - d.Ticks % ticks); }
}
