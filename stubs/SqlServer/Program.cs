// Stand-in for SQL Server, which can't be had here. It speaks TDS on 127.0.0.1 to the project's own
// SqlClient, accepts any login, runs the T-SQL schema file named on its command line into an
// in-memory SQLite database, then runs each SQL batch and sp_executesql call on SQLite and sends the
// rows, counts and errors back as TDS. Usage: SqlServer <schema.sql> [port, default 1433]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

/// <summary>
/// Main loads the schema into a discarded buffer through the same Execute path as any query, then
/// serves each accepted client on a background thread. Serve reads whole TDS messages and hands
/// each one by packet type to PreLogin, Login, a SQL batch or an sp_executesql call. It buffers the
/// reply tokens before Send splits them into packets. When a query fails, its partial reply is cut
/// and replaced by an ERROR token and a DONE with the error bit.
/// </summary>
static class Program
{
    const string ServerName = "SqlServer stand-in";
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly SqliteConnection Db = new SqliteConnection("Data Source=:memory:");

    static void Main(string[] args)
    {
        Db.Open();
        Execute(new BinaryWriter(new MemoryStream()), File.ReadAllText(args[0]), new List<SqliteParameter>(), false);
        var listener = new TcpListener(IPAddress.Loopback, args.Length > 1 ? int.Parse(args[1]) : 1433);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on " + listener.LocalEndpoint);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            try
            {
                int type;
                byte[] payload;
                while ((payload = Receive(stream, out type)) != null)
                {
                    var reply = new MemoryStream();
                    var w = new BinaryWriter(reply);
                    switch (type)
                    {
                        case 0x12: PreLogin(w); break;
                        case 0x10: Login(w, payload); break;
                        case 0x01:
                        case 0x03:
                            try
                            {
                                if (type == 0x01)
                                {
                                    int headers = BitConverter.ToInt32(payload, 0);
                                    Execute(w, Encoding.Unicode.GetString(payload, headers, payload.Length - headers), new List<SqliteParameter>(), false);
                                }
                                else
                                {
                                    Rpc(w, payload);
                                }
                            }
                            catch (Exception e)
                            {
                                reply.SetLength(0);
                                // The error number is SQLite's code or the exception's HResult,
                                // not the SQL Server message number a client would get for the
                                // same fault.
                                Error(w, e is SqliteException sqlite ? sqlite.SqliteErrorCode : e.HResult, e.Message);
                                End(w, type == 0x03, 0x02, 0, 0);
                            }
                            break;
                        // Any other packet type, such as an attention (cancel) or a
                        // transaction-manager request, closes the connection, where SQL Server
                        // would handle it.
                        default: return;
                    }
                    Send(stream, reply.ToArray());
                }
            }
            catch (IOException)
            {
            }
        }
    }

    // Reads packets until one has the end-of-message status bit; returns their joined data.
    static byte[] Receive(Stream stream, out int type)
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        type = 0;
        do
        {
            if (!Fill(stream, header))
            {
                return null;
            }
            type = header[0];
            var data = new byte[(header[2] << 8 | header[3]) - 8];
            if (!Fill(stream, data))
            {
                return null;
            }
            payload.Write(data, 0, data.Length);
        } while ((header[1] & 0x01) == 0);
        return payload.ToArray();
    }

    static bool Fill(Stream stream, byte[] buffer)
    {
        for (int done = 0, n; done < buffer.Length; done += n)
        {
            if ((n = stream.Read(buffer, done, buffer.Length - done)) == 0)
            {
                return false;
            }
        }
        return true;
    }

    // Sends a reply message in packets of at most 4096 bytes.
    static void Send(Stream stream, byte[] data)
    {
        int position = 0;
        for (byte id = 1; ; id++)
        {
            int length = Math.Min(4096 - 8, data.Length - position);
            bool last = position + length == data.Length;
            var packet = new byte[length + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((length + 8) >> 8);
            packet[3] = (byte)(length + 8);
            packet[6] = id;
            Array.Copy(data, position, packet, 8, length);
            stream.Write(packet, 0, packet.Length);
            position += length;
            if (last)
            {
                return;
            }
        }
    }

    static void PreLogin(BinaryWriter w)
    {
        // Options VERSION, ENCRYPTION (0x02: not supported), INSTOPT, THREADID, MARS, then their data.
        w.Write(new byte[] {
            0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 0, 0x04, 0, 34, 0, 1, 0xFF,
            16, 0, 0, 0, 0, 0, 0x02, 0, 0 });
    }

    static void Login(BinaryWriter w, byte[] login)
    {
        // LOGIN7 names the database to use at offset 68 (character offset and count).
        string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), 2 * BitConverter.ToUInt16(login, 70));
        Token(w, 0xE3, b => { b.Write((byte)1); BVarChar(b, database); BVarChar(b, "master"); });
        Token(w, 0xE3, b => { b.Write((byte)7); b.Write((byte)Collation.Length); b.Write(Collation); b.Write((byte)0); });
        Token(w, 0xAD, b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(b, ServerName); b.Write(new byte[] { 16, 0, 0, 0 }); });
        Token(w, 0xE3, b => { b.Write((byte)4); BVarChar(b, "4096"); BVarChar(b, "4096"); });
        Done(w, 0xFD, 0, 0, 0);
    }

    // An sp_executesql call: the statement, the declarations, then one value a parameter.
    static void Rpc(BinaryWriter w, byte[] p)
    {
        int pos = BitConverter.ToInt32(p, 0);
        if (BitConverter.ToUInt16(p, pos) != 0xFFFF || BitConverter.ToUInt16(p, pos + 2) != 10)
        {
            throw new NotSupportedException("Only sp_executesql is served.");
        }
        pos += 6;
        var values = new List<SqliteParameter>();
        while (pos < p.Length)
        {
            string name = Encoding.Unicode.GetString(p, pos + 1, 2 * p[pos]);
            pos += 1 + 2 * p[pos];
            byte status = p[pos++];
            object value = ReadValue(p, ref pos);
            if ((status & 0x02) != 0)
            {
                throw new Exception("The parameterized query '(" + values[1].Value + ")' expects the parameter '" + name + "', which was not supplied.") { HResult = 8178 };
            }
            values.Add(new SqliteParameter(name, value));
        }
        Execute(w, (string)values[0].Value, values.GetRange(2, values.Count - 2), true);
    }

    static object ReadValue(byte[] p, ref int pos)
    {
        byte type = p[pos++];
        if (type == 0xE7)   // NVARCHAR: max length, collation, then a byte length (0xFFFF: NULL) and the text
        {
            pos += 7;
            int length = BitConverter.ToUInt16(p, pos);
            pos += 2;
            if (length == 0xFFFF)
            {
                return DBNull.Value;
            }
            pos += length;
            return Encoding.Unicode.GetString(p, pos - length, length);
        }
        if (type == 0x26 || type == 0x68)   // INTN, BITN: max length, then a length byte and the value
        {
            int size = p[pos + 1];
            pos += 2 + size;
            if (size == 0)
            {
                return DBNull.Value;
            }
            long value = size == 1 ? p[pos - 1] : size == 2 ? BitConverter.ToInt16(p, pos - 2) : size == 4 ? BitConverter.ToInt32(p, pos - 4) : BitConverter.ToInt64(p, pos - 8);
            return type == 0x68 ? (object)(value != 0) : value;
        }
        throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not served.");
    }

    static void Execute(BinaryWriter w, string sql, List<SqliteParameter> parameters, bool rpc)
    {
        // Only what the project's T-SQL needs: [Database].[dbo]. qualifiers, IDENTITY(1,1) and GETDATE().
        sql = Regex.Replace(sql, @"(\[?\w+\]?\.)?\[?\bdbo\]?\.", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"IDENTITY\s*\(\s*1\s*,\s*1\s*\)", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"GETDATE\s*\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')", RegexOptions.IgnoreCase);
        var rows = new List<object[]>();
        var kinds = new List<char>();
        var names = new List<string>();
        int affected;
        // Every connection shares this one SQLite connection, so a transaction begun by one client
        // is seen by all, unlike SQL Server's per-session transactions.
        lock (Db)
        {
            using (var command = new SqliteCommand(sql, Db))
            {
                command.Parameters.AddRange(parameters);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                        if (rows.Count == 1)
                        {
                            AddColumns(reader, kinds, names);
                        }
                    }
                    // Only the first result set is read and sent, with one DONE for the whole
                    // batch; SQL Server returns each statement's results and counts separately.
                    if (rows.Count == 0 && reader.FieldCount > 0)
                    {
                        AddColumns(reader, kinds, names);
                    }
                    affected = reader.RecordsAffected;
                }
            }
        }
        if (names.Count == 0)
        {
            End(w, rpc, (ushort)(affected >= 0 ? 0x10 : 0), 0xC3, Math.Max(affected, 0));
            return;
        }
        w.Write((byte)0x81);
        w.Write((ushort)names.Count);
        for (int i = 0; i < names.Count; i++)
        {
            w.Write(0);
            w.Write((ushort)0x01);
            switch (kinds[i])
            {
                case 'i': w.Write(new byte[] { 0x26, 4 }); break;
                case 'b': w.Write(new byte[] { 0x68, 1 }); break;
                case 'd': w.Write(new byte[] { 0x6F, 8 }); break;
                // Columns other than int, bit and datetime all go out as nvarchar(4000) with one
                // fixed collation, whatever their real type.
                default: w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); break;
            }
            BVarChar(w, names[i]);
        }
        foreach (object[] row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                object value = row[i];
                if (value == DBNull.Value)
                {
                    w.Write(kinds[i] == 's' ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
                }
                else if (kinds[i] == 'i')
                {
                    w.Write((byte)4);
                    w.Write(Convert.ToInt32(value));
                }
                else if (kinds[i] == 'b')
                {
                    w.Write((byte)1);
                    w.Write((byte)(Convert.ToInt64(value) != 0 ? 1 : 0));
                }
                else if (kinds[i] == 'd')
                {
                    // Days since 1900-01-01, then 1/300 seconds since midnight.
                    DateTime time = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                    w.Write((byte)8);
                    w.Write((time.Date - new DateTime(1900, 1, 1)).Days);
                    w.Write((int)(time.TimeOfDay.Ticks * 3 / 100000));
                }
                else
                {
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    w.Write((ushort)text.Length);
                    w.Write(text);
                }
            }
        }
        End(w, rpc, 0x10, 0xC1, rows.Count);
    }

    // Column kinds by declared type (by the first value's where none is declared): int, bit, datetime, else string.
    static void AddColumns(SqliteDataReader reader, List<char> kinds, List<string> names)
    {
        for (int i = 0; i < reader.FieldCount; i++)
        {
            string type = reader.GetDataTypeName(i).ToUpperInvariant();
            kinds.Add(type.StartsWith("INT") ? 'i' : type == "BIT" ? 'b' : type == "DATETIME" ? 'd' : 's');
            names.Add(reader.GetName(i));
        }
    }

    static void End(BinaryWriter w, bool rpc, ushort status, ushort command, long count)
    {
        if (rpc)
        {
            w.Write((byte)0x79);
            w.Write(0);
        }
        Done(w, (byte)(rpc ? 0xFE : 0xFD), status, command, count);
    }

    static void Done(BinaryWriter w, byte token, ushort status, ushort command, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write(command);
        w.Write(count);
    }

    static void Error(BinaryWriter w, int number, string message)
    {
        Token(w, 0xAA, b =>
        {
            b.Write(number);
            b.Write((byte)1);
            b.Write((byte)16);
            b.Write((ushort)message.Length);
            b.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(b, ServerName);
            BVarChar(b, "");
            // The line number is always 1 and the severity always 16, while SQL Server reports the
            // statement's own line and severity.
            b.Write(1);
        });
    }

    // A token with a 2-byte length before its body.
    static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
    {
        var data = new MemoryStream();
        body(new BinaryWriter(data));
        w.Write(token);
        w.Write((ushort)data.Length);
        w.Write(data.ToArray());
    }

    static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }
}
