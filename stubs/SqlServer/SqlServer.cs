// Stand-in for SQL Server, which can't be had here: a TDS front end on 127.0.0.1 that hands the
// service's T-SQL to SQLite (Mono.Data.Sqlite), one SQLite file per database name. It speaks
// only the part of TDS that Mono's SqlClient uses for this service's SQL.
//   mono SqlServer.exe PORT DATAFOLDER [database=file.sql ...]
// Each database=file pair loads that T-SQL file into a new, empty copy of that database.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

static class SqlServer
{
    static string dataFolder;
    static readonly Dictionary<string, SqliteConnection> databases = new Dictionary<string, SqliteConnection>();
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    static void Main(string[] args)
    {
        dataFolder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(dataFolder);
        List<string> loaded = new List<string>();
        for (int i = 2; i < args.Length; i++)
        {
            string[] pair = args[i].Split(new[] { '=' }, 2);
            if (!loaded.Contains(pair[0]))
            {
                File.Delete(Path.Combine(dataFolder, pair[0] + ".db"));
                loaded.Add(pair[0]);
            }
            SqliteConnection db = Open(pair[0]);
            foreach (string stmt in Regex.Split(File.ReadAllText(pair[1]), @";\s*$|^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (stmt.Trim().Length == 0) continue;
                using (SqliteCommand cmd = db.CreateCommand())
                {
                    cmd.CommandText = Translate(stmt);
                    cmd.ExecuteNonQuery();
                }
            }
        }
        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static SqliteConnection Open(string name)
    {
        lock (databases)
        {
            SqliteConnection db;
            if (!databases.TryGetValue(name.ToLower(), out db))
            {
                db = new SqliteConnection("Data Source=" + Path.Combine(dataFolder, name + ".db"));
                db.Open();
                databases[name.ToLower()] = db;
            }
            return db;
        }
    }

    /// <summary>Turns the T-SQL that the service and the schema use into SQLite's.</summary>
    public static string Translate(string sql)
    {
        RegexOptions ic = RegexOptions.IgnoreCase;
        string now = "strftime('%Y-%m-%d %H:%M:%f','now','localtime'";
        sql = Regex.Replace(sql, @"\{ts\s*'([^']*)'\s*\}", "'$1'", ic);
        // Datetimes are stored as 'yyyy-MM-dd HH:mm:ss.fff', so a literal without milliseconds
        // finds the same row.
        sql = Regex.Replace(sql, @"'(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})'", "'$1.000'");
        sql = Regex.Replace(sql, @"\bwith\s*\(\s*(nolock|rowlock)\s*\)", "", ic);
        sql = Regex.Replace(sql, @"getdate\(\)\s*-\s*(\d+)", now + ",'-$1 days')", ic);
        sql = Regex.Replace(sql, @"getdate\(\)", now + ")", ic);
        sql = Regex.Replace(sql, @"\bLEN\(", "length(", ic);
        sql = Regex.Replace(sql, @"\bIsNull\(", "ifnull(", ic);
        sql = Regex.Replace(sql, @"IDENT_CURRENT\('(\w+)'\)", "(SELECT seq FROM sqlite_sequence WHERE name = '$1' COLLATE NOCASE)", ic);
        sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", ic);
        sql = Regex.Replace(sql, @"varbinary\s*\(\s*max\s*\)", "blob", ic);
        // SQL Server's datetime starts at 1753-01-01: an earlier value fails the statement.
        if (Regex.IsMatch(sql, @"\bCREATE\s+TABLE\b", ic))
            sql = Regex.Replace(sql, @"\b(\w+)\s+datetime\b", "$1 datetime CHECK (julianday($1) >= julianday('1753-01-01'))", ic);
        // SQLite ends the SQL text at a NUL, so a NUL inside a string literal is joined in as char(0).
        sql = sql.Replace("\0", "' || char(0) || '");
        // TOP is rewritten only at the very start of the text; a TOP anywhere else, such as in a
        // subquery, reaches SQLite unchanged, whereas SQL Server accepts it there.
        Match top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s+", ic);
        if (top.Success)
            sql = "SELECT " + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
        return sql;
    }

    static void Serve(TcpClient client)
    {
        NetworkStream net = client.GetStream();
        SqliteConnection db = null;
        try
        {
            while (true)
            {
                int type;
                byte[] msg = ReadMessage(net, out type);
                if (msg == null) break;
                MemoryStream reply = new MemoryStream();
                BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
                switch (type)
                {
                    case 0x12: // PRELOGIN: VERSION, then ENCRYPTION = not supported
                        w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 10, 0, 0, 0, 0, 0, 0x02 });
                        break;
                    // Any login is accepted without a check of user or password, unlike SQL
                    // Server. A database name not yet seen gets a new, empty SQLite file, where
                    // SQL Server would reject the login.
                    case 0x10: // LOGIN7: the database name is at the offset/length words of bytes 68/70
                        int off = BitConverter.ToUInt16(msg, 68), len = BitConverter.ToUInt16(msg, 70);
                        db = Open(len > 0 ? Encoding.Unicode.GetString(msg, off, len * 2) : "master");
                        byte[] prog = Encoding.Unicode.GetBytes("SqlServer");
                        w.Write((byte)0xAD);
                        w.Write((ushort)(10 + prog.Length));
                        w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(prog.Length / 2) });
                        w.Write(prog);
                        w.Write(new byte[] { 10, 0, 0, 0 });
                        w.Write(new byte[] { 0xE3, 8, 0, 7, 5 }); // ENVCHANGE: collation, which RPC needs
                        w.Write(Collation);
                        w.Write((byte)0);
                        Done(w, 0, 0);
                        break;
                    case 0x01: // SQLBatch: ALL_HEADERS, then the SQL
                        int skip = BitConverter.ToInt32(msg, 0);
                        Execute(w, db, Encoding.Unicode.GetString(msg, skip, msg.Length - skip), null);
                        break;
                    case 0x03: // RPC: sp_executesql(statement, declaration, parameters...)
                        Rpc(w, db, msg);
                        break;
                    // Nothing is cancelled: each batch has already run to its end before the next
                    // message is read, so only the acknowledging DONE goes back, while SQL Server
                    // stops the running batch.
                    case 0x06: // ATTENTION
                        Done(w, 0x20, 0);
                        break;
                    default:
                        throw new NotSupportedException("TDS packet type " + type);
                }
                Send(net, reply.ToArray());
            }
        }
        catch (Exception ex)
        {
            if (!(ex is IOException)) Console.Error.WriteLine("SqlServer: " + ex);
        }
        client.Close();
    }

    static byte[] ReadMessage(Stream net, out int type)
    {
        MemoryStream msg = new MemoryStream();
        byte[] head = new byte[8];
        type = 0;
        while (true)
        {
            if (!ReadFull(net, head, 8)) return null;
            type = head[0];
            byte[] body = new byte[((head[2] << 8) | head[3]) - 8];
            if (!ReadFull(net, body, body.Length)) return null;
            msg.Write(body, 0, body.Length);
            if ((head[1] & 0x01) != 0) return msg.ToArray();
        }
    }

    static bool ReadFull(Stream s, byte[] buf, int count)
    {
        for (int got = 0, n; got < count; got += n)
            if ((n = s.Read(buf, got, count - got)) <= 0) return false;
        return true;
    }

    static void Send(Stream net, byte[] data)
    {
        byte id = 1;
        int pos = 0;
        do
        {
            int len = Math.Min(8000 - 8, data.Length - pos);
            byte last = (byte)(pos + len == data.Length ? 1 : 0);
            net.Write(new byte[] { 0x04, last, (byte)((len + 8) >> 8), (byte)(len + 8), 0, 0, id++, 0 }, 0, 8);
            net.Write(data, pos, len);
            pos += len;
        } while (pos < data.Length);
    }

    static void Done(BinaryWriter w, ushort status, long count)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
    }

    static void Rpc(BinaryWriter w, SqliteConnection db, byte[] msg)
    {
        BinaryReader r = new BinaryReader(new MemoryStream(msg), Encoding.Unicode);
        // The procedure name or id is skipped without being read, so every RPC runs as
        // sp_executesql: its first parameter is the SQL, and the second, the declaration, is
        // dropped. SQL Server would run the named procedure.
        r.ReadBytes(r.ReadInt32() - 4);
        ushort nameLen = r.ReadUInt16();
        if (nameLen == 0xFFFF) r.ReadUInt16(); else r.ReadBytes(nameLen * 2);
        r.ReadUInt16();
        List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte();
            values.Add(new KeyValuePair<string, object>(name, ReadParam(r)));
        }
        Execute(w, db, (string)values[0].Value, values.GetRange(2, values.Count - 2));
    }

    static object ReadParam(BinaryReader r)
    {
        byte type = r.ReadByte();
        if (type == 0x26 || type == 0x6D || type == 0x68)
        {
            r.ReadByte();
            byte len = r.ReadByte();
            byte[] b = r.ReadBytes(len);
            if (len == 0) return DBNull.Value;
            if (type == 0x6D) return len == 8 ? BitConverter.ToDouble(b, 0) : BitConverter.ToSingle(b, 0);
            return len == 8 ? BitConverter.ToInt64(b, 0) : len == 4 ? BitConverter.ToInt32(b, 0) : (long)b[0];
        }
        if (type != 0xE7 && type != 0xA5)
            throw new NotSupportedException("parameter type " + type);
        ushort max = r.ReadUInt16();
        if (type == 0xE7) r.ReadBytes(5);
        byte[] data;
        if (max == 0xFFFF)
        {
            if (r.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
            MemoryStream plp = new MemoryStream();
            for (int chunk = r.ReadInt32(); chunk > 0; chunk = r.ReadInt32())
                plp.Write(r.ReadBytes(chunk), 0, chunk);
            data = plp.ToArray();
        }
        else
        {
            ushort len = r.ReadUInt16();
            if (len == 0xFFFF) return DBNull.Value;
            data = r.ReadBytes(len);
        }
        return type == 0xE7 ? (object)Encoding.Unicode.GetString(data) : data;
    }

    static void Execute(BinaryWriter w, SqliteConnection db, string sql, List<KeyValuePair<string, object>> prms)
    {
        // One lock over all clients and databases runs statements one at a time, and all clients
        // of a database share one SQLite connection, so there is no per-session transaction or
        // isolation as on SQL Server.
        lock (databases)
        {
            try
            {
                using (SqliteCommand cmd = db.CreateCommand())
                {
                    cmd.CommandText = Translate(sql);
                    if (prms != null)
                        foreach (KeyValuePair<string, object> p in prms)
                            cmd.Parameters.Add(new SqliteParameter(p.Key, p.Value));
                    using (SqliteDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.FieldCount == 0)
                        {
                            int count = rdr.RecordsAffected;
                            Done(w, (ushort)(count >= 0 ? 0x10 : 0), Math.Max(count, 0));
                            return;
                        }
                        List<object[]> rows = new List<object[]>();
                        while (rdr.Read())
                        {
                            object[] row = new object[rdr.FieldCount];
                            for (int i = 0; i < row.Length; i++)
                            {
                                try { row[i] = rdr.GetValue(i); }
                                catch { row[i] = rdr.IsDBNull(i) ? null : rdr.GetString(i); }
                            }
                            rows.Add(row);
                        }
                        WriteResult(w, rdr, rows);
                        Done(w, 0x10, rows.Count);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors carry only two numbers, 2627 with severity 14 when the message mentions
                // UNIQUE and 50000 with severity 16 otherwise, where SQL Server gives each error
                // its own number.
                bool unique = ex.Message.Contains("UNIQUE") || ex.Message.Contains("unique");
                byte[] text = Encoding.Unicode.GetBytes(ex.Message);
                w.Write((byte)0xAA);
                w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
                w.Write(unique ? 2627 : 50000);
                w.Write((byte)1);
                w.Write((byte)(unique ? 14 : 16));
                w.Write((ushort)(text.Length / 2));
                w.Write(text);
                w.Write((byte)0);
                w.Write((byte)0);
                w.Write(0);
                Done(w, 0x02, 0);
            }
        }
    }

    /// <summary>One TDS type a column: int, bigint (0x7F here), float, bit, datetime, binary, else nvarchar.</summary>
    static byte ColumnType(string decl, List<object[]> rows, int col)
    {
        decl = (decl ?? "").ToLower();
        object sample = null;
        foreach (object[] row in rows)
            if (row[col] != null && !(row[col] is DBNull)) { sample = row[col]; break; }
        if (decl.Contains("bigint")) return 0x7F;
        if (decl.Contains("int") || (decl.Length == 0 && (sample is long || sample is int))) return 0x26;
        if (decl.Contains("bit") || sample is bool) return 0x68;
        if (decl.Contains("float") || decl.Contains("real") || decl.Contains("double") || (decl.Length == 0 && sample is double)) return 0x6D;
        if (decl.Contains("date") || sample is DateTime) return 0x6F;
        if (decl.Contains("binary") || decl.Contains("blob") || sample is byte[]) return 0xA5;
        return 0xE7;
    }

    static void WriteResult(BinaryWriter w, SqliteDataReader rdr, List<object[]> rows)
    {
        byte[] types = new byte[rdr.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)types.Length);
        for (int i = 0; i < types.Length; i++)
        {
            string decl = null;
            try { decl = rdr.GetDataTypeName(i); } catch { }
            types[i] = ColumnType(decl, rows, i);
            w.Write(0);
            w.Write((ushort)0x0001);
            w.Write(types[i] == 0x7F ? (byte)0x26 : types[i]);
            switch (types[i])
            {
                case 0x26: w.Write((byte)4); break;
                case 0x7F: w.Write((byte)8); break;
                case 0x68: w.Write((byte)1); break;
                case 0x6D: case 0x6F: w.Write((byte)8); break;
                case 0xA5: w.Write((ushort)8000); break;
                default: w.Write((ushort)8000); w.Write(Collation); break;
            }
            byte[] name = Encoding.Unicode.GetBytes(rdr.GetName(i));
            w.Write((byte)(name.Length / 2));
            w.Write(name);
        }
        foreach (object[] row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < types.Length; i++)
                WriteValue(w, types[i], row[i]);
        }
    }

    static void WriteValue(BinaryWriter w, byte type, object v)
    {
        byte[] b = null;
        if (v != null && !(v is DBNull))
        {
            try { b = Encode(type, v); }
            catch { }
        }
        if (type == 0xA5 || type == 0xE7)
        {
            if (b == null) { w.Write((ushort)0xFFFF); return; }
            // Text and binary values longer than 8000 bytes are cut to 8000, whereas SQL Server
            // sends (max) values whole.
            int len = Math.Min(b.Length, 8000);
            w.Write((ushort)len);
            w.Write(b, 0, len);
        }
        else
        {
            w.Write((byte)(b == null ? 0 : b.Length));
            if (b != null) w.Write(b);
        }
    }

    /// <summary>A value's bytes in the column's TDS type; SQLite may hold it as text.</summary>
    static byte[] Encode(byte type, object v)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        switch (type)
        {
            case 0x26: return BitConverter.GetBytes(Convert.ToInt32(Number(v)));
            case 0x7F: return BitConverter.GetBytes(Convert.ToInt64(Number(v)));
            case 0x68: return new[] { Convert.ToBoolean(Number(v)) ? (byte)1 : (byte)0 };
            case 0x6D: return BitConverter.GetBytes(Convert.ToDouble(v, inv));
            case 0x6F:
                DateTime d = v is DateTime ? (DateTime)v : DateTime.Parse(v.ToString(), inv);
                MemoryStream m = new MemoryStream();
                BinaryWriter w = new BinaryWriter(m);
                w.Write((int)(d.Date - new DateTime(1900, 1, 1)).TotalDays);
                w.Write((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                return m.ToArray();
            case 0xA5: return v as byte[] ?? Encoding.UTF8.GetBytes(v.ToString());
            default: return Encoding.Unicode.GetBytes(v is double ? ((double)v).ToString("R", inv) : Convert.ToString(v, inv));
        }
    }

    static object Number(object v)
    {
        return v is string ? double.Parse((string)v, CultureInfo.InvariantCulture) : v;
    }
}
