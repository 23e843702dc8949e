// Stand-in for SQL Server, for this project's development and tests only (not a real SQL Server):
// the TDS 7.4 server side of one client connection, written from the MS-TDS specification.
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

/// <summary>Builds a token stream (little-endian, as TDS tokens are).</summary>
class W {
  readonly MemoryStream ms = new MemoryStream();
  public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1 (1252), case-insensitive
  public byte[] ToArray() => ms.ToArray();
  public void B(byte b) => ms.WriteByte(b);
  public void Raw(byte[] b) => ms.Write(b, 0, b.Length);
  public void U16(int v) => Raw(BitConverter.GetBytes((ushort)v));
  public void I32(int v) => Raw(BitConverter.GetBytes(v));
  public void I64(long v) => Raw(BitConverter.GetBytes(v));
  public void BStr(string s) { B((byte)s.Length); Raw(Encoding.Unicode.GetBytes(s)); }
  void Sized(byte token, Action<W> body) { var w = new W(); body(w); var b = w.ToArray(); B(token); U16(b.Length); Raw(b); }

  public void Done(byte token, int status, int cmd, long count) { B(token); U16(status); U16(cmd); I64(count); }
  public void Env(byte type, string newV, string oldV) => Sized(0xE3, w => { w.B(type); w.BStr(newV); w.BStr(oldV); });
  public void EnvBytes(byte type, byte[] newV) => Sized(0xE3, w => { w.B(type); w.B((byte)newV.Length); w.Raw(newV); w.B(0); });
  public void LoginAck() => Sized(0xAD, w => { // interface SQL, TDS 7.4, program name, version 15.0.2000
    w.B(1); w.Raw(new byte[] { 0x74, 0, 0, 0x04 }); w.BStr("SQL Server stand-in"); w.Raw(new byte[] { 15, 0, 0x07, 0xD0 });
  });
  public void Error(TsqlError e) => Sized(0xAA, w => {
    w.I32(e.Number); w.B(1); w.B(e.Class); w.U16(e.Message.Length); w.Raw(Encoding.Unicode.GetBytes(e.Message));
    // The server name is fixed, the procedure name empty and the line number always 1, whereas SQL
    // Server reports the actual server, procedure and line.
    w.BStr("standin"); w.BStr(""); w.I32(1);
  });

  /// <summary>COLMETADATA + ROWs (when a result set), then the DONE-type token with the row count.</summary>
  public void Outcome(Outcome o, byte doneToken, bool more) {
    if (o.Rows != null) {
      B(0x81); U16(o.Names.Length);
      for (int c = 0; c < o.Names.Length; c++) {
        // Every column is declared nullable with user type 0, whereas SQL Server reports each
        // column's actual nullability.
        I32(0); U16(0x0001); // user type; flags: nullable
        switch (o.Types[c]) {
          case 'i': B(0x26); B(4); break; // INTN
          case 'b': B(0x26); B(8); break;
          case 'x': B(0x68); B(1); break; // BITN
          case 'f': B(0x6D); B(8); break; // FLTN
          case 'd': B(0x6F); B(8); break; // DATETIMN
          default: B(0xE7); U16(o.Types[c] == 'm' ? 0xFFFF : 8000); Raw(Collation); break; // NVARCHAR(4000 | max)
        }
        BStr(o.Names[c]);
      }
      foreach (var row in o.Rows) {
        B(0xD1);
        for (int c = 0; c < row.Length; c++) Value(o.Types[c], row[c]);
      }
    }
    Done(doneToken, (more ? 0x01 : 0) | (o.Count >= 0 ? 0x10 : 0), o.Cmd, Math.Max(0, o.Count));
  }

  void Value(char t, object v) {
    if (t != 'n' && t != 'm') {
      var data = v switch {
        null => new byte[0], int i => BitConverter.GetBytes(i), long l => BitConverter.GetBytes(l), bool b => new[] { (byte)(b ? 1 : 0) },
        double f => BitConverter.GetBytes(f), _ => DateTimeBytes((DateTime)v)
      };
      B((byte)data.Length); Raw(data);
    } else if (t == 'm') { // PLP: total length, one chunk, terminator
      if (v == null) { I64(-1); return; }
      var data = Encoding.Unicode.GetBytes((string)v);
      I64(data.Length); if (data.Length > 0) { I32(data.Length); Raw(data); } I32(0);
    } else if (v == null) U16(0xFFFF);
    else { var data = Encoding.Unicode.GetBytes((string)v); U16(data.Length); Raw(data); }
  }

  static byte[] DateTimeBytes(DateTime d) { // days since 1900-01-01, then 1/300 s since midnight
    var day = d.Date; long ticks = (long)Math.Round((d - day).TotalMilliseconds * 0.3);
    if (ticks >= 300L * 86400) { day = day.AddDays(1); ticks = 0; }
    return BitConverter.GetBytes((int)(day - new DateTime(1900, 1, 1)).TotalDays).Concat(BitConverter.GetBytes((uint)ticks)).ToArray();
  }
}

/// <summary>Reads RPC request fields and parameter values (TYPE_INFO + data).</summary>
class R {
  readonly byte[] m; int pos;
  public R(byte[] msg, int p) { m = msg; pos = p; }
  public bool More => pos < m.Length && m[pos] != 0x80 && m[pos] != 0xFF; // 0x80/0xFF: a further batched RPC (unsupported)
  public byte U8() => m[pos++];
  public ushort U16() { pos += 2; return BitConverter.ToUInt16(m, pos - 2); }
  public byte[] Bytes(int n) { var b = m[pos..(pos + n)]; pos += n; return b; }
  public string Str(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

  public (object, bool) Value() {
    byte t = U8();
    switch (t) {
      case 0x26: case 0x68: case 0x6D: case 0x6F: { // INTN BITN FLTN DATETIMN
        U8(); int l = U8();
        if (l == 0) return (null, false);
        var b = Bytes(l);
        return (t switch {
          0x26 => l == 1 ? b[0] : l == 2 ? BitConverter.ToInt16(b) : l == 4 ? BitConverter.ToInt32(b) : BitConverter.ToInt64(b),
          0x68 => b[0] != 0,
          0x6D => l == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
          _ => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3))
        }, false);
      }
      case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD: { // NVARCHAR NCHAR VARCHAR CHAR VARBINARY BINARY
        ushort max = U16(); bool chr = t != 0xA5 && t != 0xAD;
        if (chr) pos += 5; // collation
        byte[] data = null;
        if (max != 0xFFFF) { int l = U16(); if (l != 0xFFFF) data = Bytes(l); }
        else if (BitConverter.ToUInt64(Bytes(8)) != ulong.MaxValue) { // PLP: chunks until a zero length
          var ms = new MemoryStream();
          for (int n; (n = BitConverter.ToInt32(Bytes(4))) != 0;) ms.Write(Bytes(n));
          data = ms.ToArray();
        }
        object v = data == null ? null : t is 0xE7 or 0xEF ? Encoding.Unicode.GetString(data) : chr ? Encoding.Latin1.GetString(data) : data;
        return (v, chr);
      }
      // SQL Server also accepts other parameter types, such as decimal or uniqueidentifier; here
      // any type not listed ends the call with error 8016.
      default: throw new TsqlError(8016, $"SQL Server stand-in: parameter data type 0x{t:X2} is not supported.");
    }
  }
}

class Session {
  readonly TcpClient client; readonly NetworkStream ns; readonly Engine eng; readonly int spid;
  byte packetId; Ctx ctx = new Ctx(); string loginDb = "EDTV2";

  public Session(TcpClient c, Engine e, int id) { client = c; ns = c.GetStream(); eng = e; spid = id; }

  public void Run() {
    try { while (Read(out byte type, out byte status, out byte[] msg)) Handle(type, status, msg); }
    catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
    catch (Exception e) { Console.Error.WriteLine($"connection {spid}: {e}"); }
    finally { client.Close(); }
  }

  /// <summary>Reads one message: packets up to the one marked end-of-message.</summary>
  bool Read(out byte type, out byte status, out byte[] msg) {
    var ms = new MemoryStream(); var h = new byte[8]; type = status = 0; msg = null;
    for (bool first = true; ; first = false) {
      try { ns.ReadExactly(h); var body = new byte[(h[2] << 8 | h[3]) - 8]; ns.ReadExactly(body); ms.Write(body); }
      catch (EndOfStreamException) { return false; }
      if (first) (type, status) = (h[0], h[1]);
      if ((h[1] & 0x01) != 0) { msg = ms.ToArray(); return true; }
    }
  }

  void Send(byte[] data) { // as tabular-result packets of at most 4096 bytes
    int off = 0;
    do {
      // SQL Server fills packets up to the packet size agreed at login; here each packet carries
      // at most 4088 data bytes whatever size was agreed.
      int n = Math.Min(4088, data.Length - off);
      var p = new byte[n + 8];
      p[0] = 0x04; p[1] = (byte)(off + n >= data.Length ? 1 : 0); p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
      p[4] = (byte)(spid >> 8); p[5] = (byte)spid; p[6] = ++packetId;
      Buffer.BlockCopy(data, off, p, 8, n); ns.Write(p, 0, p.Length); off += n;
    } while (off < data.Length);
  }

  void Handle(byte type, byte status, byte[] m) {
    var w = new W();
    switch (type) {
      case 0x12: Send(Prelogin); return;
      case 0x10: Login(m, w); break;
      case 0x06: w.Done(0xFD, 0x0020, 0, 0); break; // attention: acknowledge (requests are answered whole before)
      case 0x01: case 0x03:
        if ((status & 0x18) != 0) { ctx = new Ctx { Database = loginDb }; w.EnvBytes(18, new byte[0]); } // pooled reset
        if (type == 0x01) Batch(m, w); else Rpc(m, w);
        break;
      // SQL Server also answers other message types, such as the transaction manager requests
      // SqlClient sends for BeginTransaction; here each gets error 50000.
      default:
        w.Error(new TsqlError(50000, $"SQL Server stand-in: TDS message type 0x{type:X2} is not supported."));
        w.Done(0xFD, 0x0002, 0, 0); break;
    }
    Send(w.ToArray());
  }

  // PRELOGIN reply: option table (token, offset, length), then VERSION 15.0.2000, ENCRYPTION = NOT_SUP (so no TLS
  // at all, not even for the login), INSTOPT 0 (ok), MARS 0 (off).
  static readonly byte[] Prelogin = { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2, 0, 0 };

  /// <summary>LOGIN7: any user and password; the database named in the login, else EDTV2.</summary>
  void Login(byte[] m, W w) {
    int size = BitConverter.ToInt32(m, 8), ib = BitConverter.ToUInt16(m, 68), cch = BitConverter.ToUInt16(m, 70);
    if (size < 512 || size > 32767) size = 4096;
    loginDb = cch > 0 ? Encoding.Unicode.GetString(m, ib, cch * 2) : "EDTV2";
    ctx = new Ctx { Database = loginDb };
    w.Env(1, loginDb, "master");
    w.EnvBytes(7, W.Collation);
    w.Env(2, "us_english", "");
    w.LoginAck();
    w.Env(4, size.ToString(), "4096");
    w.Done(0xFD, 0, 0, 0);
  }

  static int SkipHeaders(byte[] m) { int n = m.Length >= 4 ? BitConverter.ToInt32(m, 0) : 0; return n >= 4 && n <= m.Length ? n : 0; }

  void Batch(byte[] m, W w) {
    int p = SkipHeaders(m);
    var outp = new List<Outcome>(); TsqlError err = null;
    try { eng.ExecBatch(Encoding.Unicode.GetString(m, p, m.Length - p), new Dictionary<string, Param>(), ctx, outp); }
    catch (Exception e) { err = Engine.Wrap(e); }
    for (int i = 0; i < outp.Count; i++) w.Outcome(outp[i], 0xFD, i < outp.Count - 1 || err != null);
    if (err != null) { w.Error(err); w.Done(0xFD, 0x0002, 0, 0); }
    else if (outp.Count == 0) w.Done(0xFD, 0, 0, 0);
  }

  /// <summary>RPC: a stored procedure by name, or sp_executesql (by name or as procedure id 10).</summary>
  void Rpc(byte[] m, W w) {
    var outp = new List<Outcome>(); TsqlError err = null; int ret = 0;
    try {
      var r = new R(m, SkipHeaders(m));
      int nl = r.U16(), id = nl == 0xFFFF ? r.U16() : 0;
      string name = nl != 0xFFFF ? r.Str(nl) : id == 10 ? "sp_executesql" : $"(procedure id {id})";
      r.U16(); // option flags
      var args = new List<(string, Param)>();
      while (r.More) {
        string pn = r.Str(r.U8()); byte st = r.U8(); var (v, text) = r.Value();
        args.Add((pn, new Param(v, text) { Default = (st & 0x02) != 0 }));
      }
      if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) {
        if (args.Count == 0 || args[0].Item2.Value is not string sql) throw new TsqlError(214, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.");
        var prms = new Dictionary<string, Param>(StringComparer.OrdinalIgnoreCase);
        foreach (var (n, p) in args.Skip(2)) prms[n] = p; // [1] is the declaration list; values come typed
        eng.ExecBatch(sql, prms, ctx, outp);
      } else ret = eng.CallProc(name, args, ctx, outp);
    } catch (Exception e) { err = Engine.Wrap(e); }
    foreach (var o in outp) w.Outcome(o, 0xFE, true); // DONEINPROC
    if (err != null) { w.Error(err); w.Done(0xFF, 0x0002, 0, 0); }
    else { w.B(0x79); w.I32(ret); w.Done(0xFF, 0, 0, 0); } // RETURNSTATUS, DONEPROC
  }
}
