// Stand-in for SQL Server, for this project's development and tests only (not a real SQL Server):
// runs the small T-SQL subset the project uses against a SQLite file.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

class TsqlError : Exception {
  public int Number; public byte Class;
  public TsqlError(int number, string msg, byte cls = 16) : base(msg) { Number = number; Class = cls; }
}

class Param {
  public object Value; public bool Text, Default;
  public Param(object v, bool text) { Value = v; Text = text; }
}

/// <summary>One statement's answer: a result set (Rows != null) and/or a row count (Count >= 0).</summary>
class Outcome { public string[] Names; public char[] Types; public List<object[]> Rows; public long Count = -1; public ushort Cmd; }

class Ctx { public bool NoCount; public string Database = "EDTV2"; public int Return; }

/// <summary>Token kinds: w word, q [quoted] name, s 'string', n number, p @param, o operator.</summary>
class Tok {
  public char K; public string T;
  public Tok(char k, string t) { K = k; T = t; }
  public string U => T.ToUpperInvariant();
}

class Engine {
  const StringComparison OIC = StringComparison.OrdinalIgnoreCase;
  static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
  /// <summary>
  /// GETDATE() and GETUTCDATE() turn into SQLite text such as yyyy-MM-dd HH:mm:ss.fff, so
  /// expressions treat them as strings, whereas SQL Server returns datetime values.
  /// </summary>
  const string Now = "(strftime('%Y-%m-%d %H:%M:%f','now','localtime'))", UtcNow = "(strftime('%Y-%m-%d %H:%M:%f','now'))";
  readonly SqliteConnection db; readonly string path; readonly object gate = new object();

  public Engine(string file) {
    path = Path.GetFullPath(file);
    db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, ForeignKeys = true, Pooling = false }.ToString());
    db.Open();
    Raw("CREATE TABLE IF NOT EXISTS __standin_procs(name TEXT PRIMARY KEY COLLATE NOCASE, definition TEXT NOT NULL)");
    Raw("CREATE TABLE IF NOT EXISTS __standin_scripts(hash TEXT PRIMARY KEY, file TEXT, applied TEXT)");
  }

  object Raw(string sql, params object[] args) {
    using var c = db.CreateCommand(); c.CommandText = sql;
    for (int i = 0; i < args.Length; i++) c.Parameters.AddWithValue("@" + i, args[i] ?? DBNull.Value);
    return c.ExecuteScalar();
  }

  /// <summary>Runs a script batch by batch (split on GO lines) as sqlcmd would; one already applied to this file
  /// (same content) is skipped, so a restart on the same file neither fails nor duplicates rows.</summary>
  public void RunScript(string file) {
    string text = File.ReadAllText(file), hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    lock (gate) {
      if (Raw("SELECT 1 FROM __standin_scripts WHERE hash = @0", hash) != null) {
        Console.Error.WriteLine($"{file}: already applied to this database file, skipped"); return;
      }
      var batch = new StringBuilder(); int line = 0, start = 1;
      foreach (var l in text.Split('\n').Append("GO")) {
        line++;
        // A count after GO is accepted, but the batch still runs only once; sqlcmd would repeat it
        // that many times.
        if (!Regex.IsMatch(l, @"^\s*GO\s*(\d+\s*)?(--.*)?$", RegexOptions.IgnoreCase)) { batch.Append(l).Append('\n'); continue; }
        try { ExecBatch(batch.ToString(), new Dictionary<string, Param>(), new Ctx(), new List<Outcome>()); }
        catch (Exception e) { var t = Wrap(e); Console.Error.WriteLine($"{file}: Msg {t.Number}, Level {t.Class}, Line {start}\n{t.Message}"); }
        batch.Clear(); start = line + 1;
      }
      Raw("INSERT INTO __standin_scripts VALUES(@0, @1, @2)", hash, Path.GetFullPath(file), DateTime.Now.ToString("s"));
      Console.Error.WriteLine($"{file}: applied");
    }
  }

  public static TsqlError Wrap(Exception e) {
    if (e is TsqlError t) return t;
    string m = e.Message;
    // Only missing tables (208), missing columns (207) and syntax errors (102) get SQL Server's
    // numbers. Every other failure, a constraint violation included, gets 50000 at level 16, where
    // SQL Server reports that error's own number.
    int n = m.Contains("no such table") ? 208 : m.Contains("no such column") ? 207 : m.Contains("syntax error") ? 102 : 50000;
    return new TsqlError(n, (e is SqliteException ? "SQLite: " : "SQL Server stand-in: ") + m);
  }

  public void ExecBatch(string sql, Dictionary<string, Param> prms, Ctx ctx, List<Outcome> outp) {
    lock (gate) {
      var toks = Lex(sql);
      if (IsProcDef(toks)) { DefineProc(toks, sql); return; }
      foreach (var st in Split(toks)) if (ExecStmt(st, prms, ctx, outp)) break;
    }
  }

  static bool IsProcDef(List<Tok> t) {
    if (t.Count < 3 || t[0].U != "CREATE" && t[0].U != "ALTER") return false;
    int k = t[1].U == "OR" ? 3 : 1;
    return k < t.Count && (t[k].U == "PROC" || t[k].U == "PROCEDURE");
  }

  void DefineProc(List<Tok> toks, string sql) {
    // SQL Server rejects CREATE PROCEDURE for a name that already exists. Here the text is stored
    // without its statements being checked, so errors in the body show up only when CallProc runs
    // it.
    Raw("INSERT OR REPLACE INTO __standin_procs VALUES(@0, @1)", ParseProc(toks).Item1, sql); // CREATE replaces too
  }

  record PDecl(string Name, string Type, bool HasDef, object Def);

  /// <summary>CREATE PROC name [(] @p type [= default] [OUTPUT], ... [)] AS [BEGIN] body [END]</summary>
  static (string, List<PDecl>, List<Tok>) ParseProc(List<Tok> t) {
    int i = t.FindIndex(x => x.U == "PROC" || x.U == "PROCEDURE") + 1, asAt = -1, depth = 0;
    while (i + 2 < t.Count && t[i + 1].T == ".") i += 2;
    string name = Unq(t[i]);
    for (int j = i + 1; j < t.Count && asAt < 0; j++)
      if (t[j].T == "(") depth++; else if (t[j].T == ")") depth--; else if (depth == 0 && t[j].U == "AS") asAt = j;
    if (asAt < 0) throw new TsqlError(102, "Incorrect syntax: AS expected in procedure definition.");
    var head = t.GetRange(i + 1, asAt - i - 1);
    if (head.Count > 1 && head[0].T == "(" && head[^1].T == ")") head = head.GetRange(1, head.Count - 2);
    var decls = new List<PDecl>();
    foreach (var p in SplitTop(head).Where(x => x.Count > 0)) {
      if (p.Count < 2 || p[0].K != 'p') throw new TsqlError(102, "Incorrect syntax in procedure parameters.");
      int eq = p.FindIndex(x => x.T == "=");
      decls.Add(new PDecl(p[0].T, p[p[1].U == "AS" ? 2 : 1].T, eq > 0, eq > 0 ? Literal(p, eq + 1) : null));
    }
    var body = t.GetRange(asAt + 1, t.Count - asAt - 1);
    while (body.Count > 0 && body[^1].T == ";") body.RemoveAt(body.Count - 1);
    if (body.Count > 1 && body[0].U == "BEGIN" && body[1].U != "TRAN" && body[1].U != "TRANSACTION" && body[^1].U == "END")
      body = body.GetRange(1, body.Count - 2);
    return (name, decls, body);
  }

  static bool IsText(string type) => Regex.IsMatch(type, "CHAR|TEXT|SYSNAME", RegexOptions.IgnoreCase);

  public int CallProc(string name, List<(string Name, Param P)> args, Ctx ctx, List<Outcome> outp) {
    lock (gate) {
      var def = Raw("SELECT definition FROM __standin_procs WHERE name = @0", name) as string
        ?? throw new TsqlError(2812, $"Could not find stored procedure '{name}'.");
      var (pname, decls, body) = ParseProc(Lex(def));
      var prms = new Dictionary<string, Param>(StringComparer.OrdinalIgnoreCase);
      for (int i = 0; i < args.Count; i++) {
        var (n, p) = args[i];
        var d = string.IsNullOrEmpty(n) ? decls.ElementAtOrDefault(i) : decls.Find(x => x.Name.Equals(n, OIC));
        if (d == null) throw new TsqlError(8145, $"{n} is not a parameter for procedure {pname} (or too many arguments).");
        object v = p.Value;
        // Only text passed to an INT-typed parameter is converted, and only when it parses. Other
        // values pass through unchanged, where SQL Server would convert them to the declared type
        // or raise a conversion error.
        if (v is string s && d.Type.ToUpperInvariant().Contains("INT") && long.TryParse(s, out var l)) v = l;
        if (!p.Default) prms[d.Name] = new Param(v, IsText(d.Type)); // Default: sent as "use the default"
      }
      foreach (var d in decls.Where(d => !prms.ContainsKey(d.Name))) {
        if (!d.HasDef) throw new TsqlError(201, $"Procedure or function '{pname}' expects parameter '{d.Name}', which was not supplied.");
        prms[d.Name] = new Param(d.Def, IsText(d.Type));
      }
      var pctx = new Ctx { NoCount = ctx.NoCount, Database = ctx.Database };
      foreach (var st in Split(body)) if (ExecStmt(st, prms, pctx, outp)) break;
      return pctx.Return;
    }
  }

  /// <summary>Runs one statement; true when it was RETURN.</summary>
  bool ExecStmt(List<Tok> st, Dictionary<string, Param> prms, Ctx ctx, List<Outcome> outp) {
    string k = st[0].U, k2 = st.Count > 1 ? st[1].U : "";
    switch (k) {
      case "SET" when st.Count >= 3 && st[1].K != 'p':
        if (k2 == "NOCOUNT") ctx.NoCount = st[2].U == "ON";
        return false; // other SET options are accepted and ignored
      // PRINT sends no message to the client, and USE leaves the current database as it is, unlike
      // SQL Server.
      case "USE": case "PRINT": return false;
      case "CREATE" when k2 == "DATABASE": return false; // the SQLite file is the one database
      case "RETURN": ctx.Return = st.Count > 1 ? Convert.ToInt32(Literal(st, 1), Inv) : 0; return true;
      // Variables, SET @variable, control flow, explicit transactions, error raising, EXEC inside
      // a batch and MERGE all fail here, though SQL Server runs them.
      case "EXEC" or "EXECUTE" or "DECLARE" or "IF" or "WHILE" or "BEGIN" or "END" or "COMMIT" or "ROLLBACK" or "RAISERROR" or "THROW" or "SET" or "MERGE":
        throw new TsqlError(50000, $"SQL Server stand-in: '{k}' statements are not supported.");
    }
    RunSqlite(st, prms, ctx, outp);
    return false;
  }

  static object Literal(List<Tok> t, int i) {
    var x = t[i];
    if (x.K == 's') return x.T[1..^1].Replace("''", "'");
    if (x.U == "NULL") return null;
    bool neg = x.T == "-"; if (neg || x.T == "+") x = t[i + 1];
    if (x.K != 'n') throw new TsqlError(102, $"Incorrect syntax near '{x.T}'.");
    return long.TryParse(x.T, NumberStyles.Integer, Inv, out var l) ? (object)(neg ? -l : l) : (neg ? -1 : 1) * double.Parse(x.T, Inv);
  }

  void RunSqlite(List<Tok> st, Dictionary<string, Param> prms, Ctx ctx, List<Outcome> outp) {
    var extra = new Dictionary<string, object>(); var used = new List<string>();
    using var cmd = db.CreateCommand();
    cmd.CommandText = Translate(st, prms, extra, used, ctx);
    foreach (var n in used)
      cmd.Parameters.AddWithValue(n, extra.TryGetValue(n, out var ev) ? ev : prms.TryGetValue(n, out var p) ? ToSqlite(p.Value)
        : throw new TsqlError(137, $"Must declare the scalar variable \"{n}\"."));
    var o = new Outcome();
    using (var r = cmd.ExecuteReader()) {
      int n = r.FieldCount;
      if (n > 0) {
        var decl = new string[n]; var seen = new bool[n]; o.Names = new string[n]; o.Rows = new List<object[]>();
        for (int i = 0; i < n; i++) { o.Names[i] = r.GetName(i); try { decl[i] = r.GetDataTypeName(i); } catch { } }
        while (r.Read()) {
          var row = new object[n];
          for (int i = 0; i < n; i++) {
            row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
            if (row[i] != null && !seen[i]) { seen[i] = true; decl[i] = r.GetDataTypeName(i); } // declared type, else the value's
          }
          o.Rows.Add(row);
        }
        for (int i = 0; i < n; i++) if (!seen[i] && decl[i] == "BLOB") decl[i] = "INT"; // only NULLs: int, as for SELECT NULL
        o.Types = Enumerable.Range(0, n).Select(i => Infer(decl[i], o.Rows, i)).ToArray();
        o.Cmd = 0xC1; if (!ctx.NoCount) o.Count = o.Rows.Count;
      }
      var verb = st[0].U == "WITH" ? st.Find(x => x.U is "INSERT" or "DELETE" or "UPDATE")?.U : st[0].U;
      int code = verb switch { "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
      if (code != 0 && n == 0) { o.Cmd = (ushort)code; if (!ctx.NoCount) o.Count = Math.Max(0, r.RecordsAffected); }
    }
    if (o.Rows != null || o.Count >= 0) outp.Add(o);
  }

  /// <summary>
  /// Decimals are stored as double, so digits beyond a double's precision are lost. Guids are
  /// stored as upper-case text rather than uniqueidentifier.
  /// </summary>
  static object ToSqlite(object v) => v switch {
    null => DBNull.Value, bool b => b ? 1L : 0L, DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv),
    decimal m => (double)m, Guid g => g.ToString().ToUpperInvariant(), float f => (double)f, int or short or byte => Convert.ToInt64(v), _ => v
  };

  /// <summary>Picks the TDS type of a column from its declared type and values ('i' int, 'b' bigint, 'x' bit,
  /// 'f' float, 'd' datetime, 'n' nvarchar(4000), 'm' nvarchar(max)) and converts the values to it.</summary>
  static char Infer(string decl, List<object[]> rows, int c) {
    string u = (decl ?? "").ToUpperInvariant().Replace("[", "").Replace("]", "");
    // decimal, numeric and money columns come back as float, and varchar columns as nvarchar,
    // whereas SQL Server keeps the declared type.
    char t = u.Contains("BIGINT") ? 'b' : u.Contains("INT") ? 'i' : u == "BIT" ? 'x' : u.Contains("CHAR") || u.Contains("TEXT") ? 'n'
      : u.Contains("REAL") || u.Contains("FLOA") || u.Contains("DOUB") || u.Contains("DEC") || u.Contains("NUM") || u.Contains("MONEY") ? 'f'
      : u.Contains("DATE") || u.Contains("TIME") ? 'd' : 'n';
    while (true) {
      try {
        var conv = rows.Select(r => r[c] == null ? null : Conv(t, r[c])).ToList();
        for (int i = 0; i < rows.Count; i++) rows[i][c] = conv[i];
        return t == 'n' && conv.Any(v => ((string)v)?.Length > 4000) ? 'm' : t;
      } catch (Exception) when (t != 'n') { t = t == 'i' ? 'b' : 'n'; }
    }
  }

  static object Conv(char t, object v) {
    long L() => v is long l ? l : v is double d && d == Math.Floor(d) ? checked((long)d) : long.Parse((string)v, Inv);
    // Binary values come back as a 0x-prefixed hex string rather than as bytes.
    return t switch {
      'i' => checked((int)L()), 'b' => L(), 'x' => L() != 0, 'f' => Convert.ToDouble((IConvertible)v, Inv), 'd' => DateTime.Parse((string)v, Inv),
      _ => v is byte[] b ? "0x" + Convert.ToHexString(b) : v is double d ? d.ToString("R", Inv) : Convert.ToString(v, Inv)
    };
  }

  string Translate(List<Tok> st, Dictionary<string, Param> prms, Dictionary<string, object> extra, List<string> used, Ctx ctx) {
    var t = new List<Tok>();
    bool Dot(int j) => j < st.Count && st[j].T == ".";
    bool Name(int j) => j < st.Count && (st[j].K == 'w' || st[j].K == 'q');
    bool Dbo(int j) => Name(j) && Unq(st[j]).Equals("dbo", OIC);
    for (int i = 0; i < st.Count; i++) {
      var a = st[i]; string u = a.U;
      if (i == 1 && (st[0].U == "INSERT" && u != "INTO" || st[0].U == "DELETE" && u != "FROM")) t.Add(new Tok('w', st[0].U == "INSERT" ? "INTO" : "FROM"));
      bool w = a.K == 'w', call = i + 1 < st.Count && st[i + 1].T == "(", empty = call && i + 2 < st.Count && st[i + 2].T == ")";
      // COLLATE becomes NOCASE for any collation name containing _CI and BINARY otherwise.
      // SQLite's NOCASE folds only ASCII letters, so accented letters still compare by case,
      // unlike SQL Server's case-insensitive collations.
      if (Name(i) && Dot(i + 1) && Dbo(i + 2) && Dot(i + 3)) i += 3;                         // db.dbo.X
      else if (Name(i) && Dot(i + 1) && Dot(i + 2)) i += 2;                                   // db..X
      else if (Dbo(i) && Dot(i + 1) && !(i > 0 && Dot(i - 1))) i += 1;                        // dbo.X
      else if (u == "SYS" && Dot(i + 1) && i + 2 < st.Count && Unq(st[i + 2]).Equals("database_files", OIC)) { t.Add(new Tok('w', FilesQuery(extra, used, ctx))); i += 2; }
      else if (w && empty && u is "GETDATE" or "GETUTCDATE") { t.Add(new Tok('w', u == "GETDATE" ? Now : UtcNow)); i += 2; }
      else if (w && call && u == "ISNULL") t.Add(new Tok('w', "IFNULL"));
      else if (a.T == "(" && i + 2 < st.Count && st[i + 1].U == "MAX" && st[i + 2].T == ")") i += 2; // nvarchar(max)
      else if (w && u is "CLUSTERED" or "NONCLUSTERED") { }
      else if (u == "COLLATE" && i + 1 < st.Count) { t.Add(a); t.Add(new Tok('w', st[++i].U.Contains("_CI") ? "NOCASE" : "BINARY")); }
      else {
        if (a.K == 'p' && !a.T.StartsWith("@@") && !used.Contains(a.T)) used.Add(a.T);
        t.Add(a);
      }
    }
    // '+' between strings is concatenation: next to a string literal or a string parameter
    bool TextAt(int j) => j >= 0 && j < t.Count && (t[j].K == 's' || t[j].K == 'p' && prms.TryGetValue(t[j].T, out var p) && p.Text);
    // A '+' between two text columns stays numeric addition in SQLite, whereas SQL Server would
    // concatenate them.
    for (int i = 0; i < t.Count; i++) if (t[i].T == "+" && (TextAt(i - 1) || TextAt(i + 1))) t[i] = new Tok('o', "||");
    int sel = t.FindIndex(x => x.U == "SELECT"), j = sel + 1; // SELECT [DISTINCT] TOP n / TOP (n) → LIMIT n
    if (sel >= 0 && j < t.Count && t[j].U is "DISTINCT" or "ALL") j++;
    if (sel >= 0 && j + 1 < t.Count && t[j].U == "TOP") {
      int len = t[j + 1].T == "(" ? 4 : 2; string n = t[j + len / 2].T;
      t.RemoveRange(j, len); t.Add(new Tok('w', "LIMIT " + n));
    }
    if (t.Count > 3 && t[0].U == "CREATE" && t[1].U == "TABLE") t = CreateTable(t);
    return string.Join(" ", t.Select(x => x.T));
  }

  /// <summary>sys.database_files: one row describing the real SQLite file, measured now.</summary>
  string FilesQuery(Dictionary<string, object> extra, List<string> used, Ctx ctx) {
    var fi = new FileInfo(path);
    extra["@__standin_name"] = ctx.Database; extra["@__standin_path"] = path;
    extra["@__standin_size"] = ((fi.Exists ? fi.Length : 0) + 8191) / 8192; // 8 KB pages, rounded up
    used.AddRange(extra.Keys.Where(k => !used.Contains(k)));
    // SQL Server also lists a log file; here there is only this one data-file row.
    return "(SELECT 1 AS file_id, 0 AS type, @__standin_name AS name, 'ROWS' AS type_desc, @__standin_path AS physical_name, "
      + "'ONLINE' AS state_desc, @__standin_size AS size, -1 AS max_size)";
  }

  /// <summary>IDENTITY column → INTEGER PRIMARY KEY AUTOINCREMENT; text columns COLLATE NOCASE (case-insensitive,
  /// as under SQL Server's default collation); anything after the closing parenthesis (ON [PRIMARY]) is dropped.</summary>
  static List<Tok> CreateTable(List<Tok> t) {
    int open = t.FindIndex(x => x.T == "("), depth = 0, close = t.Count;
    for (int i = open; i < t.Count && close == t.Count; i++)
      if (t[i].T == "(") depth++; else if (t[i].T == ")" && --depth == 0) close = i;
    var items = SplitTop(t.GetRange(open + 1, close - open - 1));
    bool ident = items.Any(it => it.Any(x => x.U == "IDENTITY"));
    var res = t.GetRange(0, open + 1);
    foreach (var it in items.Where(x => x.Count > 0)) {
      bool constraint = it[0].U is "CONSTRAINT" or "PRIMARY" or "UNIQUE" or "FOREIGN" or "CHECK" or "INDEX";
      if (constraint && ident && it.Any(x => x.U == "PRIMARY")) continue;
      var c = new List<Tok>(it);
      int id = c.FindIndex(x => x.U == "IDENTITY");
      if (id >= 0) {
        c.RemoveRange(id, id + 1 < c.Count && c[id + 1].T == "(" ? c.FindIndex(id, x => x.T == ")") + 1 - id : 1);
        for (int j = c.Count - 1; j >= 2; j--) if (c[j].U is "PRIMARY" or "KEY") c.RemoveAt(j);
        // IDENTITY's seed and increment are dropped, so numbering starts at 1 and steps by 1
        // whatever IDENTITY(seed, increment) said.
        c[1] = new Tok('w', "INTEGER PRIMARY KEY AUTOINCREMENT");
      } else if (!constraint && c.Count > 1 && IsText(c[1].T) && !c.Any(x => x.U == "COLLATE"))
        c.Insert(c.Count > 2 && c[2].T == "(" ? c.FindIndex(2, x => x.T == ")") + 1 : 2, new Tok('w', "COLLATE NOCASE"));
      if (res.Count > open + 1) res.Add(new Tok('o', ","));
      res.AddRange(c);
    }
    res.Add(new Tok('o', ")"));
    return res;
  }

  static string Unq(Tok t) => t.K == 'q' ? t.T[1..^1] : t.T;

  static List<Tok> Lex(string s) {
    var l = new List<Tok>(); int i = 0;
    char At(int j) => j < s.Length ? s[j] : '\0';
    bool W(char c) => char.IsLetterOrDigit(c) || c is '_' or '@' or '#' or '$';
    while (i < s.Length) {
      char c = s[i], k; int st = i;
      if (char.IsWhiteSpace(c)) { i++; continue; }
      if (c == '-' && At(i + 1) == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
      if (c == '/' && At(i + 1) == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? s.Length : e + 2; continue; }
      if (c == '\'' || c is 'N' or 'n' && At(i + 1) == '\'') { // N'...' is just '...' here
        if (c != '\'') st = ++i;
        for (i++; i < s.Length; i++) if (s[i] == '\'') { if (At(i + 1) == '\'') i++; else { i++; break; } }
        k = 's';
      } else if (c is '[' or '"') { int e = s.IndexOf(c == '[' ? ']' : '"', i + 1); i = e < 0 ? s.Length : e + 1; k = 'q'; }
      else if (char.IsDigit(c) || c == '.' && char.IsDigit(At(i + 1))) {
        while (char.IsDigit(At(i)) || At(i) == '.') i++;
        if (At(i) is 'e' or 'E' && (char.IsDigit(At(i + 1)) || At(i + 1) is '-' or '+' && char.IsDigit(At(i + 2)))) { i += 2; while (char.IsDigit(At(i))) i++; }
        k = 'n';
      } else if (W(c)) { while (i < s.Length && W(s[i])) i++; k = c == '@' ? 'p' : 'w'; }
      else { i += (i + 1 < s.Length ? s.Substring(i, 2) : "") is "<=" or ">=" or "<>" or "!=" or "||" or "!<" or "!>" ? 2 : 1; k = 'o'; }
      l.Add(new Tok(k, s[st..i]));
    }
    return l;
  }

  static List<List<Tok>> SplitTop(List<Tok> t) {
    var res = new List<List<Tok>> { new List<Tok>() }; int depth = 0;
    foreach (var x in t) {
      if (x.T == "(") depth++; else if (x.T == ")") depth--;
      if (depth == 0 && x.T == ",") res.Add(new List<Tok>()); else res[^1].Add(x);
    }
    return res;
  }

  /// <summary>Splits on ';' and, as T-SQL allows, where a new statement's keyword starts without one.</summary>
  static List<List<Tok>> Split(List<Tok> toks) {
    var res = new List<List<Tok>>(); var cur = new List<Tok>(); int depth = 0; bool cte = false, ins = false;
    foreach (var x in toks) {
      if (x.T == "(") depth++; else if (x.T == ")") depth--;
      bool top = depth == 0 && x.K == 'w';
      if (cte && top && x.U is "SELECT" or "INSERT" or "UPDATE" or "DELETE") cte = false; // WITH c AS (...) SELECT
      else if (ins && top && x.U is "SELECT" or "VALUES") ins = false;                       // INSERT ... SELECT
      else if (depth == 0 && (x.T == ";" || cur.Count > 0 && x.K == 'w' && Starts(cur, x.U))) {
        if (cur.Count > 0) res.Add(cur);
        cur = new List<Tok>();
        if (x.T == ";") continue;
      }
      if (cur.Count == 0) cte = x.U == "WITH";
      if (top && x.U == "INSERT") ins = true;
      cur.Add(x);
    }
    if (cur.Count > 0) res.Add(cur);
    return res;
  }

  static bool Starts(List<Tok> cur, string u) {
    string first = cur[0].U, prev = cur[^1].U;
    if (prev is "ON" or "GRANT" or "DENY" or "REVOKE" or "AS" or "FOR" or "=") return false;
    return u switch {
      "INSERT" or "DELETE" or "CREATE" or "EXEC" or "EXECUTE" or "USE" or "PRINT" or "RETURN" or "TRUNCATE" or "DECLARE" or "UPDATE"
        or "ALTER" or "IF" or "BEGIN" or "COMMIT" or "ROLLBACK" => true,
      "DROP" => first != "ALTER",
      "SET" => first != "UPDATE",
      "SELECT" => prev is not ("UNION" or "ALL" or "EXCEPT" or "INTERSECT"),
      _ => false
    };
  }
}
