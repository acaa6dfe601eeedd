// Stand-in for SQL Server: a TDS 7.4 server on 127.0.0.1 that keeps each catalog in one SQLite file
// of the data folder and runs the program's T-SQL there (see SqlTranslator.cs). It serves only what
// src/Functions.cs and db/ use: login without TLS, SQL batches, sp_executesql and stored-procedure RPC
// calls, local transactions, result sets, row counts and errors.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Microsoft.Data.Sqlite;
using SQLitePCL;

class SqlResult
{
    public List<string> Names = new List<string>();
    public List<string> DeclTypes = new List<string>();
    public List<object[]> Rows = new List<object[]>();
    public bool IsQuery;
    public int RowsAffected;
    public ushort Command;
}

class SqlError : Exception
{
    public SqlError(string message) : base(message) { }
}

class TdsServer
{
    readonly string dataDir;
    readonly Dictionary<string, string> scripts;
    static readonly object createLock = new object();

    public TdsServer(string dataDir, Dictionary<string, string> scripts)
    {
        this.dataDir = dataDir;
        this.scripts = scripts;
    }

    public void Start(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new TdsSession(this, client).Run()) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    public SqliteConnection Open(string catalog)
    {
        // The lock means two logins that open a new catalog at the same time create and script it
        // only once, as the second finds the file already there.
        lock (createLock)
        {
            // SQL Server fails a login to a catalog it does not know; here any catalog name is
            // accepted, and on first use a new SQLite file is created and the schema script
            // registered for that name, if any, is run batch by batch, split on GO lines.
            string path = Path.Combine(dataDir, catalog + ".db");
            bool isNew = !File.Exists(path);
            var db = new SqliteConnection("Data Source=" + path + ";Pooling=False");
            db.Open();
            SqlTranslator.RegisterFunctions(db);
            Execute(db, "PRAGMA journal_mode=WAL", null, null);
            Execute(db, "PRAGMA busy_timeout=30000", null, null);
            if (isNew)
            {
                Execute(db, "CREATE TABLE __procs(name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT)", null, null);
                if (scripts.TryGetValue(catalog, out string script))
                {
                    foreach (string batch in System.Text.RegularExpressions.Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        RunBatch(db, batch, null, new List<SqlResult>());
                    }
                }
            }
            return db;
        }
    }

    // Runs one T-SQL batch: each statement's result is added to results; an error stops the batch.
    public static void RunBatch(SqliteConnection db, string batch, Dictionary<string, object> parameters, List<SqlResult> results)
    {
        foreach (string statement in SqlTranslator.Translate(batch))
        {
            if (statement.StartsWith("CREATE PROC", StringComparison.OrdinalIgnoreCase))
            {
                var (name, body) = SqlTranslator.ParseProcedure(statement);
                Execute(db, "INSERT OR REPLACE INTO __procs(name, body) VALUES (@name, @body)",
                    new Dictionary<string, object> { { "@name", name }, { "@body", body } }, null);
                continue;
            }
            Execute(db, statement, parameters, results);
        }
    }

    public static void RunProcedure(SqliteConnection db, string name, Dictionary<string, object> parameters, List<SqlResult> results)
    {
        var found = new List<SqlResult>();
        Execute(db, "SELECT body FROM __procs WHERE name = @name", new Dictionary<string, object> { { "@name", name } }, found);
        if (found[0].Rows.Count == 0)
        {
            throw new SqlError("Could not find stored procedure '" + name + "'.");
        }
        RunBatch(db, (string)found[0].Rows[0][0], parameters, results);
    }

    static void Execute(SqliteConnection db, string sql, Dictionary<string, object> parameters, List<SqlResult> results)
    {
        sqlite3 handle = db.Handle;
        if (raw.sqlite3_prepare_v2(handle, sql, out sqlite3_stmt stmt, out string _) != raw.SQLITE_OK)
        {
            throw new SqlError(raw.sqlite3_errmsg(handle).utf8_to_string());
        }
        using (stmt)
        {
            for (int i = 1; i <= raw.sqlite3_bind_parameter_count(stmt); i++)
            {
                string name = raw.sqlite3_bind_parameter_name(stmt, i).utf8_to_string();
                object value = null;
                if (parameters == null || !parameters.TryGetValue(name, out value))
                {
                    throw new SqlError("Must declare the scalar variable \"" + name + "\".");
                }
                switch (value)
                {
                    case null: raw.sqlite3_bind_null(stmt, i); break;
                    case string s: raw.sqlite3_bind_text(stmt, i, s); break;
                    case bool b: raw.sqlite3_bind_int64(stmt, i, b ? 1 : 0); break;
                    case double d: raw.sqlite3_bind_double(stmt, i, d); break;
                    case decimal m when m == decimal.Truncate(m): raw.sqlite3_bind_int64(stmt, i, (long)m); break;
                    // Unlike SQL Server, which keeps decimal parameters exact, a value with a
                    // fraction is bound as a double, so 0.1 is stored as the nearest binary
                    // double.
                    case decimal m: raw.sqlite3_bind_double(stmt, i, (double)m); break;
                    default: raw.sqlite3_bind_int64(stmt, i, Convert.ToInt64(value)); break;
                }
            }
            var result = new SqlResult();
            int columns = raw.sqlite3_column_count(stmt);
            for (int c = 0; c < columns; c++)
            {
                result.Names.Add(raw.sqlite3_column_name(stmt, c).utf8_to_string());
                result.DeclTypes.Add(raw.sqlite3_column_decltype(stmt, c).utf8_to_string());
            }
            int rc;
            while ((rc = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW)
            {
                var row = new object[columns];
                for (int c = 0; c < columns; c++)
                {
                    switch (raw.sqlite3_column_type(stmt, c))
                    {
                        case raw.SQLITE_INTEGER: row[c] = raw.sqlite3_column_int64(stmt, c); break;
                        case raw.SQLITE_FLOAT: row[c] = raw.sqlite3_column_double(stmt, c); break;
                        case raw.SQLITE_NULL: row[c] = null; break;
                        default: row[c] = raw.sqlite3_column_text(stmt, c).utf8_to_string(); break;
                    }
                }
                result.Rows.Add(row);
            }
            if (rc != raw.SQLITE_DONE)
            {
                throw new SqlError(raw.sqlite3_errmsg(handle).utf8_to_string());
            }
            // Only SELECT, INSERT, DELETE and UPDATE get a command code; a statement that starts
            // otherwise, such as a WITH query, reports -1 and so sends no row count where SQL
            // Server would give one.
            string verb = sql.TrimStart().Split(' ', '\n', '\t', '(')[0].ToUpperInvariant();
            result.IsQuery = columns > 0;
            result.Command = verb switch { "SELECT" => (ushort)0xC1, "INSERT" => (ushort)0xC3, "DELETE" => (ushort)0xC4, "UPDATE" => (ushort)0xC5, _ => (ushort)0 };
            result.RowsAffected = result.Command == 0xC1 ? result.Rows.Count
                : raw.sqlite3_stmt_readonly(stmt) == 0 && result.Command != 0 ? raw.sqlite3_changes(handle) : -1;
            results?.Add(result);
        }
    }
}

class TdsSession
{
    readonly TdsServer server;
    readonly TcpClient client;
    readonly NetworkStream stream;
    SqliteConnection db;
    int packetSize = 4096;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly byte[] TransactionId = { 1, 0, 0, 0, 0, 0, 0, 0 };

    public TdsSession(TdsServer server, TcpClient client)
    {
        this.server = server;
        this.client = client;
        stream = client.GetStream();
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, status, payload) = ReadMessage();
                if (payload == null) break;
                if ((status & 0x18) != 0 && db != null && raw.sqlite3_get_autocommit(db.Handle) == 0)
                {
                    // A pooled connection's reset rolls back what it left open.
                    ExecRaw("ROLLBACK");
                }
                switch (type)
                {
                    case 0x12: PreLogin(); break;
                    case 0x10: Login(payload); break;
                    case 0x01: Batch(payload); break;
                    case 0x03: Rpc(payload); break;
                    case 0x0E: Transaction(payload); break;
                    case 0x06: var w = new TdsWriter(); w.Done(0xFD, 0x20, 0, 0); Send(w); break;
                }
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        finally
        {
            db?.Dispose();
            client.Close();
        }
    }

    (byte, byte, byte[]) ReadMessage()
    {
        var payload = new MemoryStream();
        byte type = 0, status = 0, first = 0;
        bool started = false;
        while (true)
        {
            byte[] header = ReadExact(8);
            if (header == null) return (0, 0, null);
            if (!started) { first = header[1]; started = true; }
            type = header[0];
            status = header[1];
            int length = (header[2] << 8) | header[3];
            payload.Write(ReadExact(length - 8));
            if ((status & 0x01) != 0) return (type, first, payload.ToArray());
        }
    }

    byte[] ReadExact(int count)
    {
        var buffer = new byte[count];
        int read = 0;
        while (read < count)
        {
            int n = stream.Read(buffer, read, count - read);
            if (n == 0) return null;
            read += n;
        }
        return buffer;
    }

    void Send(TdsWriter w)
    {
        byte[] data = w.ToArray();
        int offset = 0;
        byte id = 1;
        do
        {
            int chunk = Math.Min(packetSize - 8, data.Length - offset);
            bool last = offset + chunk >= data.Length;
            var packet = new byte[chunk + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(last ? 1 : 0);
            packet[2] = (byte)((chunk + 8) >> 8);
            packet[3] = (byte)(chunk + 8);
            packet[6] = id++;
            Array.Copy(data, offset, packet, 8, chunk);
            stream.Write(packet);
            offset += chunk;
        } while (offset < data.Length);
    }

    void PreLogin()
    {
        // VERSION, ENCRYPTION (not supported, so the login is sent in clear), INSTOPT, THREADID, MARS
        var options = new (byte Type, byte[] Data)[]
        {
            (0, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, new byte[0]), (4, new byte[] { 0 })
        };
        var w = new TdsWriter();
        int offset = options.Length * 5 + 1;
        foreach (var o in options)
        {
            w.Byte(o.Type);
            w.Byte((byte)(offset >> 8)); w.Byte((byte)offset);
            w.Byte((byte)(o.Data.Length >> 8)); w.Byte((byte)o.Data.Length);
            offset += o.Data.Length;
        }
        w.Byte(0xFF);
        foreach (var o in options) w.Bytes(o.Data);
        Send(w);
    }

    void Login(byte[] p)
    {
        // No user name or password is read or checked, so every login succeeds whatever
        // credentials it carries, unlike SQL Server.
        uint version = BitConverter.ToUInt32(p, 4);
        packetSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(p, 8)));
        string catalog = Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, 68), BitConverter.ToUInt16(p, 70) * 2);
        db = server.Open(catalog);
        var w = new TdsWriter();
        w.EnvChange(1, TdsWriter.BVarChar(catalog), TdsWriter.BVarChar("master"));
        w.EnvChange(7, TdsWriter.BVarByte(Collation), TdsWriter.BVarByte(new byte[0]));
        byte[] name = TdsWriter.BVarChar("Microsoft SQL Server");
        w.Byte(0xAD);
        w.UShort((ushort)(1 + 4 + name.Length + 4));
        w.Byte(1);
        w.Byte((byte)(version >> 24)); w.Byte((byte)(version >> 16)); w.Byte((byte)(version >> 8)); w.Byte((byte)version);
        w.Bytes(name);
        w.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
        w.EnvChange(4, TdsWriter.BVarChar(packetSize.ToString()), TdsWriter.BVarChar(packetSize.ToString()));
        w.Done(0xFD, 0, 0, 0);
        Send(w);
    }

    static int SkipHeaders(byte[] p) => BitConverter.ToInt32(p, 0);

    void Batch(byte[] p)
    {
        int start = SkipHeaders(p);
        string sql = Encoding.Unicode.GetString(p, start, p.Length - start);
        Respond(results => TdsServer.RunBatch(db, sql, null, results), false);
    }

    void Rpc(byte[] p)
    {
        var r = new TdsReader(p, SkipHeaders(p));
        ushort nameLength = r.UShort();
        string proc = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "?") : r.Chars(nameLength);
        r.UShort();
        var values = new List<(string Name, object Value)>();
        while (r.Position < p.Length && p[r.Position] != 0xFF && p[r.Position] != 0x80)
        {
            string name = r.Chars(r.Byte()).Trim();
            // The status byte that marks an OUTPUT parameter is skipped, so unlike SQL Server no
            // parameter value is sent back to the caller after the call.
            r.Byte();
            values.Add((name, r.Value()));
        }
        if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            var parameters = values.Skip(2).ToDictionary(v => v.Name, v => v.Value, StringComparer.OrdinalIgnoreCase);
            Respond(results => TdsServer.RunBatch(db, (string)values[0].Value, parameters, results), true);
        }
        else
        {
            var parameters = values.ToDictionary(v => v.Name, v => v.Value, StringComparer.OrdinalIgnoreCase);
            Respond(results => TdsServer.RunProcedure(db, proc, parameters, results), true);
        }
    }

    void Transaction(byte[] p)
    {
        var r = new TdsReader(p, SkipHeaders(p));
        ushort request = r.UShort();
        var w = new TdsWriter();
        try
        {
            bool open = raw.sqlite3_get_autocommit(db.Handle) == 0;
            if (request == 5)
            {
                ExecRaw("BEGIN");
                w.EnvChange(8, TdsWriter.BVarByte(TransactionId), TdsWriter.BVarByte(new byte[0]));
            }
            else if ((request == 7 || request == 8) && open)
            {
                ExecRaw(request == 7 ? "COMMIT" : "ROLLBACK");
                w.EnvChange((byte)(request == 7 ? 9 : 10), TdsWriter.BVarByte(new byte[0]), TdsWriter.BVarByte(TransactionId));
            }
            w.Done(0xFD, 0, 0, 0);
        }
        catch (SqliteException e)
        {
            w.Error(e.Message);
            w.Done(0xFD, 0x02, 0, 0);
        }
        Send(w);
    }

    void ExecRaw(string sql)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    void Respond(Action<List<SqlResult>> run, bool rpc)
    {
        var results = new List<SqlResult>();
        string error = null;
        try
        {
            run(results);
        }
        catch (Exception e)
        {
            error = e.Message;
        }
        var w = new TdsWriter();
        byte statementDone = rpc ? (byte)0xFF : (byte)0xFD;
        for (int i = 0; i < results.Count; i++)
        {
            SqlResult result = results[i];
            if (result.IsQuery)
            {
                w.ResultSet(result);
            }
            bool more = rpc || i < results.Count - 1 || error != null;
            ushort status = (ushort)((more ? 0x01 : 0) | (result.RowsAffected >= 0 ? 0x10 : 0));
            w.Done(statementDone, status, result.Command, Math.Max(0, result.RowsAffected));
        }
        if (error != null)
        {
            w.Error(error);
            if (!rpc) w.Done(0xFD, 0x02, 0, 0);
        }
        if (rpc)
        {
            w.Byte(0x79);
            w.Int(error == null ? 0 : -6);
            w.Done(0xFE, (ushort)(error == null ? 0 : 0x02), 0xE0, 0);
        }
        else if (results.Count == 0 && error == null)
        {
            w.Done(0xFD, 0, 0, 0);
        }
        Send(w);
    }
}

class TdsReader
{
    readonly byte[] p;
    public int Position;

    public TdsReader(byte[] p, int position)
    {
        this.p = p;
        Position = position;
    }

    public byte Byte() => p[Position++];
    public ushort UShort() { ushort v = BitConverter.ToUInt16(p, Position); Position += 2; return v; }
    public int Int() { int v = BitConverter.ToInt32(p, Position); Position += 4; return v; }
    public string Chars(int count) { string s = Encoding.Unicode.GetString(p, Position, count * 2); Position += count * 2; return s; }
    byte[] Take(int count) { var b = p.AsSpan(Position, count).ToArray(); Position += count; return b; }

    // TYPE_INFO then the value of one RPC parameter, as the client sends it.
    public object Value()
    {
        byte type = Byte();
        switch (type)
        {
            case 0x26: // INTN
            {
                Byte();
                int len = Byte();
                return len switch { 0 => null, 1 => (object)(long)Byte(), 2 => (long)BitConverter.ToInt16(Take(2)), 4 => (long)BitConverter.ToInt32(Take(4)), _ => BitConverter.ToInt64(Take(8)) };
            }
            case 0x68: // BITN
                Byte();
                return Byte() == 0 ? null : (object)(Byte() != 0);
            case 0x6D: // FLTN
            {
                Byte();
                int len = Byte();
                return len == 0 ? null : len == 4 ? (double)BitConverter.ToSingle(Take(4)) : BitConverter.ToDouble(Take(8));
            }
            case 0x6A:
            case 0x6C: // DECIMALN, NUMERICN
            {
                Byte();
                Byte();
                byte scale = Byte();
                int len = Byte();
                if (len == 0) return null;
                bool positive = Byte() == 1;
                var mantissa = new BigInteger(Take(len - 1), isUnsigned: true);
                decimal value = (decimal)mantissa / (decimal)BigInteger.Pow(10, scale);
                return positive ? value : -value;
            }
            case 0xE7:
            case 0xA7:
            case 0xEF:
            case 0xAF: // NVARCHAR, VARCHAR, NCHAR, CHAR
            {
                ushort max = UShort();
                // The five collation bytes are skipped: VARCHAR and CHAR text is always read as
                // Latin-1, whatever code page the client's collation names, unlike SQL Server.
                Take(5);
                Encoding enc = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.Latin1;
                if (max != 0xFFFF)
                {
                    ushort len = UShort();
                    return len == 0xFFFF ? null : enc.GetString(Take(len));
                }
                ulong total = BitConverter.ToUInt64(Take(8));
                if (total == ulong.MaxValue) return null;
                var data = new MemoryStream();
                int chunk;
                while ((chunk = Int()) != 0) data.Write(Take(chunk));
                return enc.GetString(data.ToArray());
            }
            case 0x63:
            case 0x23: // NTEXT, TEXT
            {
                Int();
                Take(5);
                int len = Int();
                return len < 0 ? null : (type == 0x63 ? Encoding.Unicode : Encoding.Latin1).GetString(Take(len));
            }
            default:
                // SQL Server accepts many more parameter types, such as dates, GUIDs and binary;
                // here any type not listed fails the whole call with this error.
                throw new SqlError("Parameter type 0x" + type.ToString("X2") + " is not served by this stand-in.");
        }
    }
}

class TdsWriter
{
    readonly MemoryStream m = new MemoryStream();

    public byte[] ToArray() => m.ToArray();
    public void Byte(byte b) => m.WriteByte(b);
    public void Bytes(byte[] b) => m.Write(b);
    public void UShort(ushort v) => m.Write(BitConverter.GetBytes(v));
    public void Int(int v) => m.Write(BitConverter.GetBytes(v));
    public void Long(long v) => m.Write(BitConverter.GetBytes(v));

    public static byte[] BVarChar(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();
    public static byte[] BVarByte(byte[] b) => new[] { (byte)b.Length }.Concat(b).ToArray();

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        Byte(0xE3);
        UShort((ushort)(1 + newValue.Length + oldValue.Length));
        Byte(type);
        Bytes(newValue);
        Bytes(oldValue);
    }

    public void Done(byte token, ushort status, ushort command, long count)
    {
        Byte(token);
        UShort(status);
        UShort(command);
        Long(count);
    }

    public void Error(string message)
    {
        byte[] text = Encoding.Unicode.GetBytes(message);
        byte[] server = BVarChar("stubs");
        Byte(0xAA);
        UShort((ushort)(4 + 1 + 1 + 2 + text.Length + server.Length + 1 + 4));
        // Every error is sent with the fixed values 50000, 1 and 16, whatever went wrong, unlike
        // SQL Server, whose error number and severity depend on the failure.
        Int(50000);
        Byte(1);
        Byte(16);
        UShort((ushort)message.Length);
        Bytes(text);
        Bytes(server);
        Byte(0);
        Int(1);
    }

    // Column types follow the declared types; an expression without one is typed by its values.
    static (char Kind, byte Precision, byte Scale) ColumnType(string declared, IEnumerable<object> values)
    {
        // SQL Server sends datetime, date and similar columns as date types; there is no such case
        // here, so they fall through to the string kind and come back as nvarchar text.
        string d = (declared ?? "").ToLowerInvariant().Replace(" ", "");
        if (d.StartsWith("bit")) return ('b', 0, 0);
        if (d.StartsWith("tinyint")) return ('1', 0, 0);
        if (d.StartsWith("smallint")) return ('2', 0, 0);
        if (d.StartsWith("bigint")) return ('8', 0, 0);
        if (d == "int") return ('4', 0, 0);
        if (d.StartsWith("decimal") || d.StartsWith("numeric") || d.StartsWith("money"))
        {
            var ps = d.Contains('(') ? d[(d.IndexOf('(') + 1)..d.IndexOf(')')].Split(',') : new[] { "18" };
            return ('d', byte.Parse(ps[0]), ps.Length > 1 ? byte.Parse(ps[1]) : (byte)0);
        }
        if (d.StartsWith("float") || d.StartsWith("real")) return ('f', 0, 0);
        // Unlike SQL Server, which types an expression from the query alone, a column with no
        // declared type or declared INTEGER is typed from the rows sent: text if any value is a
        // string, float if any is a double, int if all fit in 32 bits, else bigint, and nvarchar
        // when there are no rows or only nulls.
        if (d.Length > 0 && d != "integer") return ('s', 0, 0);
        var present = values.Where(v => v != null).ToList();
        if (present.Count == 0 || present.Any(v => v is string)) return ('s', 0, 0);
        if (present.Any(v => v is double)) return ('f', 0, 0);
        return present.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? ('4', (byte)0, (byte)0) : ('8', (byte)0, (byte)0);
    }

    public void ResultSet(SqlResult result)
    {
        var types = result.DeclTypes.Select((d, c) => ColumnType(d, result.Rows.Select(r => r[c]))).ToList();
        Byte(0x81);
        UShort((ushort)result.Names.Count);
        for (int c = 0; c < types.Count; c++)
        {
            Int(0);
            UShort(0x0001);
            var t = types[c];
            switch (t.Kind)
            {
                case 'b': Byte(0x68); Byte(1); break;
                case 'f': Byte(0x6D); Byte(8); break;
                case 'd': Byte(0x6A); Byte(17); Byte(t.Precision); Byte(t.Scale); break;
                case 's': Byte(0xE7); UShort(0xFFFF); Bytes(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
                default: Byte(0x26); Byte((byte)(t.Kind - '0')); break;
            }
            Bytes(BVarChar(result.Names[c]));
        }
        foreach (object[] row in result.Rows)
        {
            Byte(0xD1);
            for (int c = 0; c < types.Count; c++)
            {
                Value(types[c], row[c]);
            }
        }
    }

    void Value((char Kind, byte Precision, byte Scale) t, object v)
    {
        if (v == null)
        {
            if (t.Kind == 's') Long(-1);
            else Byte(0);
            return;
        }
        var inv = CultureInfo.InvariantCulture;
        switch (t.Kind)
        {
            case 'b': Byte(1); Byte((byte)(Convert.ToDouble(v, inv) != 0 ? 1 : 0)); break;
            case 'f': Byte(8); m.Write(BitConverter.GetBytes(Convert.ToDouble(v, inv))); break;
            case 'd':
            {
                decimal value = Math.Round(Convert.ToDecimal(v, inv), t.Scale);
                var mantissa = new BigInteger(decimal.Truncate(Math.Abs(value) * (decimal)BigInteger.Pow(10, t.Scale)));
                byte[] bytes = new byte[16];
                mantissa.TryWriteBytes(bytes, out _, isUnsigned: true);
                Byte(17);
                Byte((byte)(value < 0 ? 0 : 1));
                Bytes(bytes);
                break;
            }
            case 's':
            {
                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(v, inv));
                Long(text.Length);
                if (text.Length > 0)
                {
                    Int(text.Length);
                    Bytes(text);
                }
                Int(0);
                break;
            }
            default:
            {
                int size = t.Kind - '0';
                long l = Convert.ToInt64(v, inv);
                Byte((byte)size);
                m.Write(BitConverter.GetBytes(l), 0, size);
                break;
            }
        }
    }
}
