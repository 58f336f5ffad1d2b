// Stand-in for SQL Server: a TDS server on 127.0.0.1:1433 (no TLS, any login) that hands the
// T-SQL of SQL batches and RPC requests to Engine, which runs it on SQLite. Usage:
//   SqlServer <script.sql>...   loads each script (batches split on GO) into a fresh database.
using System.Net;
using System.Net.Sockets;
using System.Text;

class Tds
{
    static void Main(string[] args)
    {
        Engine engine = new Engine();
        foreach (string file in args)
            engine.RunScript(File.ReadAllText(file));
        TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:1433");
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client, engine)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client, Engine engine)
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    TokenWriter w = new TokenWriter();
                    if (type == 0x12)
                        Send(stream, 0x04, PreloginAnswer());
                    else if (type == 0x10)
                    {
                        w.LoginAck();
                        w.Done(0xFD, 0, 0);
                        Send(stream, 0x04, w.ToArray());
                    }
                    else if (type == 0x0E)
                    {
                        w.Transaction(BitConverter.ToUInt16(message, BitConverter.ToInt32(message, 0)));
                        w.Done(0xFD, 0, 0);
                        Send(stream, 0x04, w.ToArray());
                    }
                    else if (type == 0x06)
                    {
                        w.Done(0xFD, 0x20, 0);
                        Send(stream, 0x04, w.ToArray());
                    }
                    else if (type == 0x01 || type == 0x03)
                    {
                        int pos = BitConverter.ToInt32(message, 0); // ALL_HEADERS length
                        for (int h = 4; h < pos; h += BitConverter.ToInt32(message, h))
                            if (BitConverter.ToUInt16(message, h + 4) == 1) // query notification: notify id, then Service="...";...
                            {
                                TdsReader r = new TdsReader(message, h + 6);
                                w.NotifyId = r.Unicode(r.UShort() / 2);
                                w.NotifyService = System.Text.RegularExpressions.Regex.Match(r.Unicode(r.UShort() / 2), "service=\"?([^\";]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups[1].Value;
                            }
                        try
                        {
                            if (type == 0x01)
                                engine.RunBatch(Encoding.Unicode.GetString(message, pos, message.Length - pos), w);
                            else
                                RunRpc(engine, message, pos, w);
                            w.Done(type == 0x01 ? (byte)0xFD : (byte)0xFE, 0, 0);
                        }
                        catch (Exception e) when (e is not IOException)
                        {
                            w.Error(e.Message);
                            w.Done(type == 0x01 ? (byte)0xFD : (byte)0xFE, 0x02, 0);
                        }
                        Send(stream, 0x04, w.ToArray());
                    }
                }
            }
            catch (IOException)
            {
            }
        }
    }

    static byte[] ReadMessage(Stream s, out byte type)
    {
        MemoryStream body = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        while (true)
        {
            if (!ReadExact(s, header, 8))
                return null;
            type = header[0];
            int length = (header[2] << 8) | header[3];
            byte[] data = new byte[length - 8];
            if (!ReadExact(s, data, data.Length))
                return null;
            body.Write(data, 0, data.Length);
            if ((header[1] & 0x01) != 0)
                return body.ToArray();
        }
    }

    static bool ReadExact(Stream s, byte[] buffer, int count)
    {
        int read = 0;
        while (read < count)
        {
            int n = s.Read(buffer, read, count - read);
            if (n <= 0)
                return false;
            read += n;
        }
        return true;
    }

    static void Send(Stream s, byte type, byte[] data)
    {
        const int max = 4096 - 8;
        int offset = 0;
        byte packetId = 1;
        do
        {
            int n = Math.Min(max, data.Length - offset);
            bool last = offset + n >= data.Length;
            byte[] packet = new byte[n + 8];
            packet[0] = type;
            packet[1] = (byte)(last ? 1 : 0);
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            packet[6] = packetId++;
            Array.Copy(data, offset, packet, 8, n);
            s.Write(packet, 0, packet.Length);
            offset += n;
        } while (offset < data.Length);
        s.Flush();
    }

    // VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS
    static byte[] PreloginAnswer()
    {
        byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        MemoryStream m = new MemoryStream();
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            m.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
            offset += options[i].Length;
        }
        m.WriteByte(0xFF);
        foreach (byte[] o in options)
            m.Write(o);
        return m.ToArray();
    }

    static void RunRpc(Engine engine, byte[] m, int pos, TokenWriter w)
    {
        w.InProc = true;
        TdsReader r = new TdsReader(m, pos);
        while (r.Pos < m.Length)
        {
            ushort nameLength = r.UShort();
            string proc;
            if (nameLength == 0xFFFF)
            {
                ushort id = r.UShort();
                // Only id 10 is given its name, sp_executesql. SQL Server also takes other
                // well-known ids, such as 13 for sp_prepexec, which here reach Engine as the name
                // proc13.
                proc = id == 10 ? "sp_executesql" : "proc" + id;
            }
            else
                proc = r.Unicode(nameLength);
            r.UShort(); // option flags
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            List<int> outputs = new List<int>();
            while (r.Pos < m.Length && m[r.Pos] != 0x80 && m[r.Pos] != 0xFF && m[r.Pos] != 0xFE)
            {
                string name = r.Unicode(r.Byte());
                if ((r.Byte() & 1) != 0)
                    outputs.Add(parameters.Count);
                parameters.Add(new KeyValuePair<string, object>(name, r.TypedValue()));
            }
            Scope scope = engine.RunProcedure(proc, parameters, w);
            foreach (int i in outputs)
            {
                object value;
                scope.Vars.TryGetValue(parameters[i].Key.ToLowerInvariant(), out value);
                // SQL Server returns each output parameter in the type it was declared with. Here
                // the type is guessed instead: guid only when the second parameter text declares
                // it uniqueidentifier, otherwise bigint, float or nvarchar from the value Engine
                // left. The type the client sees can therefore differ from the declared one.
                bool guid = parameters.Count > 1 && System.Text.RegularExpressions.Regex.IsMatch(Convert.ToString(parameters[1].Value) ?? "", parameters[i].Key + @"\s+uniqueidentifier", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                w.ReturnValue(i, parameters[i].Key, guid ? "guid" : value is long ? "bigint" : value is double ? "float" : "nvarchar", value);
            }
            if (r.Pos < m.Length)
                r.Byte(); // batch separator
        }
    }
}

class TdsReader
{
    readonly byte[] m;
    public int Pos;

    public TdsReader(byte[] m, int pos)
    {
        this.m = m;
        Pos = pos;
    }

    public byte Byte() { return m[Pos++]; }
    public ushort UShort() { Pos += 2; return BitConverter.ToUInt16(m, Pos - 2); }
    public int Int() { Pos += 4; return BitConverter.ToInt32(m, Pos - 4); }
    public long Long() { Pos += 8; return BitConverter.ToInt64(m, Pos - 8); }
    public string Unicode(int chars) { Pos += chars * 2; return Encoding.Unicode.GetString(m, Pos - chars * 2, chars * 2); }
    byte[] Bytes(int n) { Pos += n; return m[(Pos - n)..Pos]; }

    // TYPE_INFO followed by the value, for the types SqlClient sends as parameters
    public object TypedValue()
    {
        byte type = Byte();
        switch (type)
        {
            case 0x26: // INTN
            {
                Byte();
                int len = Byte();
                return len == 0 ? null : len == 1 ? Byte() : len == 2 ? BitConverter.ToInt16(Bytes(2)) : len == 4 ? Int() : Long();
            }
            case 0x24: // GUIDN
            {
                Byte();
                int len = Byte();
                return len == 0 ? null : new Guid(Bytes(16)).ToString();
            }
            case 0x68: // BITN
                Byte();
                return Byte() == 0 ? null : (object)(Byte() != 0 ? 1L : 0L);
            case 0x6D: // FLTN
            {
                Byte();
                int len = Byte();
                return len == 0 ? null : len == 4 ? BitConverter.ToSingle(Bytes(4)) : BitConverter.ToDouble(Bytes(8));
            }
            case 0x6A: case 0x6C: // DECIMALN, NUMERICN
            {
                Byte();
                Byte();
                int scale = Byte();
                int len = Byte();
                if (len == 0)
                    return null;
                bool positive = Byte() == 1;
                byte[] digits = Bytes(len - 1);
                System.Numerics.BigInteger value = new System.Numerics.BigInteger(digits.Concat(new byte[] { 0 }).ToArray());
                // SQL Server keeps decimal and numeric values exact, but here they become a
                // double. Digits beyond about 15 significant places are lost, so a decimal(38,0)
                // made of 38 nines does not come through exact.
                double d = (double)value / Math.Pow(10, scale);
                return positive ? d : -d;
            }
            case 0x6F: // DATETIMN
            {
                Byte();
                int len = Byte();
                if (len == 0)
                    return null;
                DateTime t = len == 4 ? new DateTime(1900, 1, 1).AddDays(UShort()).AddMinutes(UShort()) : new DateTime(1900, 1, 1).AddDays(Int()).AddMilliseconds((uint)Int() * 10 / 3.0);
                return Engine.FormatDate(t);
            }
            case 0x2A: // DATETIME2N
            {
                int scale = Byte();
                int len = Byte();
                if (len == 0)
                    return null;
                byte[] b = Bytes(len);
                long ticks = 0;
                for (int i = len - 4; i >= 0; i--)
                    ticks = ticks * 256 + b[i];
                int days = b[len - 3] | b[len - 2] << 8 | b[len - 1] << 16;
                return Engine.FormatDate(new DateTime(1, 1, 1).AddDays(days).AddTicks(ticks * (long)Math.Pow(10, 7 - scale)));
            }
            case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5: // NVARCHAR, VARCHAR, NCHAR, CHAR, VARBINARY
            {
                ushort max = UShort();
                if (type != 0xA5)
                    Bytes(5); // collation
                byte[] data;
                if (max == 0xFFFF)
                {
                    long total = Long();
                    if (total == -1)
                        return null;
                    MemoryStream ms = new MemoryStream();
                    int chunk;
                    while ((chunk = Int()) != 0)
                        ms.Write(Bytes(chunk));
                    data = ms.ToArray();
                }
                else
                {
                    ushort len = UShort();
                    if (len == 0xFFFF)
                        return null;
                    data = Bytes(len);
                }
                if (type == 0xA5)
                    return data;
                // SQL Server reads varchar and char bytes in the code page of the collation that
                // is sent with them. Here they are always decoded as Latin-1, whatever that
                // collation says.
                return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
            }
            default:
                // SQL Server accepts every parameter type, such as money or date. Here any type
                // not handled above fails the whole request with this message, which Serve sends
                // back as an error token.
                throw new SqlError("Parameter type 0x" + type.ToString("X2") + " is not supported by the stand-in");
        }
    }
}

class TokenWriter
{
    readonly MemoryStream m = new MemoryStream();
    public bool InProc;
    public string NotifyId, NotifyService; // the query notification that a request's queries subscribe to

    public byte[] ToArray() { return m.ToArray(); }
    void B(int b) { m.WriteByte((byte)b); }
    void U16(int v) { m.Write(BitConverter.GetBytes((ushort)v)); }
    void I32(int v) { m.Write(BitConverter.GetBytes(v)); }
    void I64(long v) { m.Write(BitConverter.GetBytes(v)); }
    void BVarchar(string s) { B(s.Length); m.Write(Encoding.Unicode.GetBytes(s)); }
    void UsVarchar(string s) { U16(s.Length); m.Write(Encoding.Unicode.GetBytes(s)); }

    public void LoginAck()
    {
        byte[] db = EnvChange(1, "master", "master");
        m.Write(db);
        byte[] size = EnvChange(4, "4096", "4096");
        m.Write(size);
        m.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }); // collation
        MemoryStream t = new MemoryStream();
        t.WriteByte(1);
        t.Write(new byte[] { 0x74, 0, 0, 4 });
        string name = "SQL Server stand-in";
        t.WriteByte((byte)name.Length);
        t.Write(Encoding.Unicode.GetBytes(name));
        t.Write(new byte[] { 16, 0, 0, 0 });
        B(0xAD);
        U16((int)t.Length);
        m.Write(t.ToArray());
    }

    static byte[] EnvChange(int type, string newValue, string oldValue)
    {
        MemoryStream t = new MemoryStream();
        t.WriteByte((byte)type);
        t.WriteByte((byte)newValue.Length);
        t.Write(Encoding.Unicode.GetBytes(newValue));
        t.WriteByte((byte)oldValue.Length);
        t.Write(Encoding.Unicode.GetBytes(oldValue));
        byte[] body = t.ToArray();
        return new byte[] { 0xE3, (byte)body.Length, (byte)(body.Length >> 8) }.Concat(body).ToArray();
    }

    // Transaction manager requests: begin (5) gets a descriptor, commit (7) and rollback (8) end it; nothing is undone
    public void Transaction(int request)
    {
        if (request == 5)
            m.Write(new byte[] { 0xE3, 11, 0, 8, 8, 1, 0, 0, 0, 0, 0, 0, 0, 0 });
        else if (request == 7 || request == 8)
            m.Write(new byte[] { 0xE3, 11, 0, (byte)(request == 7 ? 9 : 10), 0, 8, 1, 0, 0, 0, 0, 0, 0, 0 });
    }

    public void Done(byte token, int status, long rows)
    {
        B(token);
        U16(status);
        U16(0xC1);
        I64(rows);
    }

    public void Error(string message)
    {
        MemoryStream t = new MemoryStream();
        TokenWriter inner = new TokenWriter();
        inner.I32(50000);
        inner.B(1);
        inner.B(16);
        inner.UsVarchar(message.Length > 4000 ? message.Substring(0, 4000) : message);
        inner.BVarchar("sqlserver-stand-in");
        inner.BVarchar("");
        inner.I32(1);
        byte[] body = inner.ToArray();
        B(0xAA);
        U16(body.Length);
        m.Write(body);
    }

    // COLMETADATA and ROW tokens for one result set; types: int, bigint, bit, float, datetime, guid, nvarchar, xml
    public void ResultSet(string[] names, string[] types, List<object[]> rows)
    {
        B(0x81);
        U16(names.Length);
        for (int i = 0; i < names.Length; i++)
        {
            I32(0);
            U16(0x09); // nullable, updateable unknown
            TypeInfo(types[i]);
            BVarchar(names[i]);
        }
        foreach (object[] row in rows)
        {
            B(0xD1);
            for (int i = 0; i < names.Length; i++)
                Value(types[i], row[i]);
        }
    }

    // An output parameter of an RPC request
    public void ReturnValue(int ordinal, string name, string type, object value)
    {
        B(0xAC);
        U16(ordinal);
        BVarchar(name);
        B(1);
        I32(0);
        U16(0x09);
        TypeInfo(type);
        Value(type, value);
    }

    void TypeInfo(string type)
    {
        switch (type)
        {
            case "int": B(0x26); B(4); break;
            case "bigint": B(0x26); B(8); break;
            case "bit": B(0x68); B(1); break;
            case "float": B(0x6D); B(8); break;
            case "datetime": B(0x6F); B(8); break;
            case "guid": B(0x24); B(16); break;
            case "xml": B(0xF1); B(0); break;
            default: B(0xE7); U16(0xFFFF); m.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
        }
    }

    void Value(string type, object v)
    {
        switch (type)
        {
            case "int": if (v == null) B(0); else { B(4); I32((int)Convert.ToInt64(v)); } break;
            case "bigint": if (v == null) B(0); else { B(8); I64(Convert.ToInt64(v)); } break;
            case "bit": if (v == null) B(0); else { B(1); B(Convert.ToInt64(v) != 0 ? 1 : 0); } break;
            case "float": if (v == null) B(0); else { B(8); m.Write(BitConverter.GetBytes(Convert.ToDouble(v))); } break;
            case "guid": if (v == null) B(0); else { B(16); m.Write(Guid.Parse(v.ToString()).ToByteArray()); } break;
            case "datetime":
                DateTime t;
                if (v == null || !DateTime.TryParse(v.ToString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out t))
                    B(0);
                else
                {
                    B(8);
                    I32((int)Math.Floor((t - new DateTime(1900, 1, 1)).TotalDays));
                    I32((int)Math.Round((t - t.Date).TotalMilliseconds * 0.3));
                }
                break;
            default:
                if (v == null)
                    I64(-1);
                else
                {
                    byte[] data = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                    I64(data.Length);
                    if (data.Length > 0)
                    {
                        I32(data.Length);
                        m.Write(data);
                    }
                    I32(0);
                }
                break;
        }
    }
}

class SqlError : Exception
{
    public SqlError(string message) : base(message) { }
}
