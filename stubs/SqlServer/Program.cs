// Stand-in for SQL Server: speaks enough of TDS to FH_wsWMS's System.Data.SqlClient (PRELOGIN, LOGIN7 and
// SQL batches of the forms "use [db]" and "EXEC name args") and hands each batch on to PostgreSQL,
// where FH_ADS's tables and procedures live (db/FH_ADS.sql). Arguments: [port, 1433] [PostgreSQL host, localhost].
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;

namespace SqlServerStandIn
{
    class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            string pgHost = args.Length > 1 ? args[1] : "localhost";
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, pgHost).Run()) { IsBackground = true }.Start();
            }
        }
    }

    class Session
    {
        static readonly Regex Use = new Regex(@"^use\s+\[?([^\]]+)\]?$", RegexOptions.IgnoreCase);
        static readonly Regex Exec = new Regex(@"^exec(?:ute)?\s+([\w.]+)\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex Arg = new Regex(@"\G\s*(?:@(\w+)\s*=\s*)?(?:'((?:[^']|'')*)'|(-?\d+))\s*(?:,|$)");

        readonly TcpClient client;
        readonly Stream stream;
        readonly NpgsqlConnectionStringBuilder pgSettings;
        NpgsqlConnection pg;

        public Session(TcpClient client, string pgHost)
        {
            this.client = client;
            stream = client.GetStream();
            pgSettings = new NpgsqlConnectionStringBuilder { Host = pgHost };
        }

        public void Run()
        {
            try
            {
                byte[] message;
                while ((message = ReadMessage(out byte type)) != null)
                {
                    // Any message type other than prelogin, login or SQL batch, such as an RPC
                    // request or an attention signal, ends the session here, whereas SQL Server
                    // answers those.
                    if (type == 0x12) Reply(PreLoginAnswer());
                    else if (type == 0x10) { if (!Login(message)) return; }
                    else if (type == 0x01) Reply(Batch(message));
                    else return;
                }
            }
            catch (IOException) { }
            finally
            {
                pg?.Dispose();
                client.Dispose();
            }
        }

        // a message may span several packets; status bit 0x01 marks the last one
        byte[] ReadMessage(out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8) return null;
                type = header[0];
                var payload = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(payload);
                message.Write(payload);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        void Reply(MemoryStream body)
        {
            byte[] data = body.ToArray();
            byte packetId = 1;
            int offset = 0;
            do
            {
                // Replies are cut into packets of at most 4096 bytes counting the 8-byte header,
                // whatever packet size the client asked for in LOGIN7, whereas SQL Server uses the
                // size it agrees with the client.
                int length = Math.Min(4088, data.Length - offset);
                offset += length;
                byte status = (byte)(offset == data.Length ? 1 : 0);
                stream.Write(new byte[] { 0x04, status, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
                stream.Write(data, offset - length, length);
            } while (offset < data.Length);
        }

        static MemoryStream PreLoginAnswer()
        {
            // option table (token, offset, length; big-endian), 0xFF, then VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS
            var body = new MemoryStream();
            byte[][] options = { new byte[] { 15, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                body.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            body.WriteByte(0xFF);
            foreach (var option in options) body.Write(option);
            return body;
        }

        bool Login(byte[] login)
        {
            // offset/length pairs from byte 36: host, user, password, app, server, unused, library, language, database
            string Field(int index, Func<byte[], byte[]> decode = null)
            {
                int offset = BitConverter.ToUInt16(login, 36 + 4 * index), length = BitConverter.ToUInt16(login, 38 + 4 * index) * 2;
                byte[] bytes = login.AsSpan(offset, length).ToArray();
                return Encoding.Unicode.GetString(decode == null ? bytes : decode(bytes));
            }
            pgSettings.Username = Field(1);
            pgSettings.Password = Field(2, bytes => Array.ConvertAll(bytes, b => (byte)(((b ^ 0xA5) << 4 & 0xF0) | (b ^ 0xA5) >> 4)));
            var body = new MemoryStream();
            var writer = new BinaryWriter(body, Encoding.Unicode);
            try
            {
                Connect(Field(8));
            }
            catch (Exception e)
            {
                WriteError(writer, e.Message);
                Reply(body);
                return false;
            }
            string program = "FH_ADS stand-in";
            // The login answer carries no environment-change tokens for database, packet size or
            // collation, which SQL Server sends along with its login acknowledgement.
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
            writer.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            WriteName(writer, program);
            writer.Write(new byte[] { 15, 0, 0, 0 });
            WriteDone(writer, 0, 0);
            Reply(body);
            return true;
        }

        void Connect(string database)
        {
            pg?.Dispose();
            pgSettings.Database = database;
            pg = new NpgsqlConnection(pgSettings.ConnectionString);
            pg.Open();
        }

        MemoryStream Batch(byte[] batch)
        {
            int headers = BitConverter.ToInt32(batch, 0);
            string text = Encoding.Unicode.GetString(batch, headers, batch.Length - headers).Trim();
            var body = new MemoryStream();
            var writer = new BinaryWriter(body, Encoding.Unicode);
            try
            {
                var use = Use.Match(text);
                if (use.Success)
                {
                    Connect(use.Groups[1].Value);
                    WriteDone(writer, 0, 0);
                }
                else
                    Execute(text, writer);
            }
            catch (Exception e)
            {
                body = new MemoryStream();
                writer = new BinaryWriter(body, Encoding.Unicode);
                WriteError(writer, e.Message);
            }
            return body;
        }

        // EXEC name args -> SELECT * FROM name($1, param => $2, ...), the values passed as parameters
        void Execute(string text, BinaryWriter writer)
        {
            var exec = Exec.Match(text);
            if (!exec.Success) throw new NotSupportedException("The stand-in runs only EXEC and USE batches: " + text);
            using var command = new NpgsqlCommand { Connection = pg };
            var sql = new StringBuilder("SELECT * FROM " + exec.Groups[1].Value + "(");
            string args = exec.Groups[2].Value;
            for (int position = 0; position < args.Length;)
            {
                var arg = Arg.Match(args, position);
                if (!arg.Success) throw new NotSupportedException("Argument not understood: " + args.Substring(position));
                position = arg.Index + arg.Length;
                if (command.Parameters.Count > 0) sql.Append(", ");
                if (arg.Groups[1].Success) sql.Append(arg.Groups[1].Value).Append(" => ");
                sql.Append('$').Append(command.Parameters.Count + 1);
                command.Parameters.Add(new NpgsqlParameter { Value = arg.Groups[2].Success ? arg.Groups[2].Value.Replace("''", "'") : int.Parse(arg.Groups[3].Value) });
            }
            command.CommandText = sql.Append(')').ToString();
            using var reader = command.ExecuteReader();
            writer.Write((byte)0x81);
            writer.Write((ushort)reader.FieldCount);
            var isInt = new bool[reader.FieldCount];
            for (int i = 0; i < reader.FieldCount; i++)
            {
                writer.Write(0);
                writer.Write((ushort)0x0001);
                // Only int columns keep a numeric type. Every other column goes out as Unicode
                // text from Convert.ToString, so dates, decimals and booleans reach the client as
                // strings, whereas SQL Server sends each column in its own type.
                isInt[i] = reader.GetFieldType(i) == typeof(int);
                if (isInt[i]) writer.Write(new byte[] { 0x26, 4 });
                else writer.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                WriteName(writer, reader.GetName(i));
            }
            long rows = 0;
            for (; reader.Read(); rows++)
            {
                writer.Write((byte)0xD1);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (reader.IsDBNull(i)) writer.Write(isInt[i] ? new byte[] { 0 } : new byte[] { 0xFF, 0xFF });
                    else if (isInt[i]) { writer.Write((byte)4); writer.Write(reader.GetInt32(i)); }
                    else
                    {
                        byte[] value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i)));
                        writer.Write((ushort)value.Length);
                        writer.Write(value);
                    }
                }
            }
            WriteDone(writer, 0x0010, rows);
        }

        static void WriteName(BinaryWriter writer, string name)
        {
            writer.Write((byte)name.Length);
            writer.Write(Encoding.Unicode.GetBytes(name));
        }

        static void WriteDone(BinaryWriter writer, ushort status, long rows)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(rows);
        }

        // ERROR (class 16) then DONE with the error bit, so that SqlClient throws SqlException
        static void WriteError(BinaryWriter writer, string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
            // Every failure gets the same error number, state 1 and class 16, whereas SQL Server
            // reports the number and severity of the actual error.
            writer.Write(50000);
            writer.Write(new byte[] { 1, 16 });
            writer.Write((ushort)message.Length);
            writer.Write(text);
            writer.Write(new byte[] { 0, 0 });
            writer.Write(1);
            WriteDone(writer, 0x0002, 0);
        }
    }
}
