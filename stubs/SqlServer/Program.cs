// Stand-in for an external Microsoft SQL Server, which can't be had here. It listens on
// 127.0.0.1 and speaks the part of TDS 7.4 that System.Data.SqlClient uses for the tool's
// calls: PRELOGIN (no encryption), LOGIN7 checked against one user and password, and RPC
// sp_executesql with nvarchar parameters. It holds one table, loaded from a text file named after
// it (TBL_MISC.txt): a tab-separated header of column names, then one row a line, \N for NULL.
// It runs SELECT COUNT(*) | column FROM table [WHERE a=@p AND ...] and
// UPDATE table SET column=@p [WHERE ...] against those rows, read afresh for each statement,
// names and values compared without regard to case as SQL Server's default collation does, and
// writes updates back to the file.
//
//     mono SqlServer.exe <port> <user> <password> <path to TBL_MISC.txt>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General_CI_AS
        private static readonly StringComparison NoCase = StringComparison.OrdinalIgnoreCase;
        private static string user, password, tableFile, tableName;
        private static string[] columns;
        private static List<string[]> rows;

        public static void Main(string[] args)
        {
            user = args[1];
            password = args[2];
            tableFile = args[3];
            tableName = Path.GetFileNameWithoutExtension(tableFile);

            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:{0}", args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = Receive(stream, out type)) != null)
                    {
                        // A message of any other type gets no reply at all, so the client keeps
                        // waiting, where SQL Server answers every request it gets.
                        if (type == 0x12)
                            Send(stream, PreLoginResponse());
                        else if (type == 0x10)
                            Send(stream, Login(message));
                        else if (type == 0x03)
                            Send(stream, Rpc(message));
                        else if (type == 0x06)
                            Send(stream, Done(0x20, 0, 0));
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        // A message: the payloads of its packets up to the one marked end of message.
        private static byte[] Receive(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null)
                    return null;
                type = header[0];
                message.Write(ReadExactly(stream, (header[2] << 8 | header[3]) - 8), 0, (header[2] << 8 | header[3]) - 8);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                    return null;
            }
            return buffer;
        }

        // Replies as tabular result packets of at most PacketSize bytes.
        private static void Send(Stream stream, byte[] payload)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + length == payload.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(payload, offset, length);
                offset += length;
            }
            while (offset < payload.Length);
        }

        private static byte[] PreLoginResponse()
        {
            // Options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS; then their data.
            return new byte[]
            {
                0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 0, 0x04, 0, 34, 0, 1, 0xFF,
                16, 0, 0, 0, 0, 0, 0x02, 0x00, 0x00,
            };
        }

        private static byte[] Login(byte[] login)
        {
            string loginUser = LoginString(login, 40, false);
            var reply = new MemoryStream();
            // The user name is matched case for case here, where SQL Server under its default
            // case-insensitive collation accepts a login name in any case.
            if (loginUser != user || LoginString(login, 44, true) != password)
            {
                Error(reply, 18456, string.Format("Login failed for user '{0}'.", loginUser));
                reply.Write(Done(0x02, 0, 0), 0, 13);
                return reply.ToArray();
            }
            string database = LoginString(login, 68, false);
            // The database named at login is reported as the current one without any check, where
            // SQL Server refuses a login to a database it does not have.
            EnvChange(reply, 1, Utf16(database), Utf16("master"), true);
            EnvChange(reply, 7, Collation, new byte[0], false);
            EnvChange(reply, 4, Utf16(PacketSize.ToString()), Utf16(PacketSize.ToString()), true);
            byte[] program = Utf16("SqlServerStandIn");
            var ack = new MemoryStream();
            ack.WriteByte(1);
            ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04, (byte)(program.Length / 2) }, 0, 5);
            ack.Write(program, 0, program.Length);
            ack.Write(new byte[] { 11, 0, 0, 0 }, 0, 4);
            Token(reply, 0xAD, ack.ToArray());
            reply.Write(Done(0, 0, 0), 0, 13);
            return reply.ToArray();
        }

        // A LOGIN7 string from its offset and length (in characters) at the given place.
        private static string LoginString(byte[] login, int place, bool obfuscated)
        {
            int offset = BitConverter.ToUInt16(login, place), length = BitConverter.ToUInt16(login, place + 2) * 2;
            byte[] text = login.Skip(offset).Take(length).ToArray();
            if (obfuscated)
                text = text.Select(b => (byte)(((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4) & 0xFF)).ToArray();
            return Encoding.Unicode.GetString(text);
        }

        private static byte[] Rpc(byte[] rpc)
        {
            var reader = new BinaryReader(new MemoryStream(rpc), Encoding.Unicode);
            reader.ReadBytes(reader.ReadInt32() - 4); // ALL_HEADERS
            // A procedure named in the request, or any other given by number, is refused here,
            // while SQL Server would run it.
            if (reader.ReadUInt16() != 0xFFFF || reader.ReadUInt16() != 10)
                return Failure(2812, "Only sp_executesql is known to this stand-in.");
            reader.ReadUInt16(); // option flags
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string statement = null;
            for (int index = 0; reader.BaseStream.Position < rpc.Length; index++)
            {
                string name = new string(reader.ReadChars(reader.ReadByte()));
                reader.ReadByte(); // status flags
                if (reader.ReadByte() != 0xE7)
                    return Failure(8009, "Only nvarchar parameters are known to this stand-in.");
                string value = reader.ReadUInt16() == 0xFFFF ? ReadPlp(reader) : ReadVarChar(reader);
                // The second parameter, the list of parameter declarations, is never read, so
                // names and types are not checked against it as SQL Server would check them.
                if (index == 0)
                    statement = value;
                else if (index > 1)
                    parameters[name] = value;
            }
            return Execute(statement.Trim(), parameters);
        }

        private static string ReadVarChar(BinaryReader reader)
        {
            reader.ReadBytes(5); // collation
            int length = reader.ReadUInt16();
            return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
        }

        private static string ReadPlp(BinaryReader reader)
        {
            reader.ReadBytes(5); // collation
            if (reader.ReadUInt64() == ulong.MaxValue)
                return null;
            var text = new MemoryStream();
            for (int chunk; (chunk = reader.ReadInt32()) != 0; )
                text.Write(reader.ReadBytes(chunk), 0, chunk);
            return Encoding.Unicode.GetString(text.ToArray());
        }

        private static byte[] Execute(string statement, Dictionary<string, string> parameters)
        {
            // A trailing semicolon, brackets around a name or a schema prefix keep these patterns
            // from matching, where SQL Server takes all three.
            Match select = Regex.Match(statement, @"^SELECT\s+(COUNT\(\*\)|\w+)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Match update = Regex.Match(statement, @"^UPDATE\s+(\w+)\s+SET\s+(\w+)\s*=\s*(@\w+)(?:\s+WHERE\s+(.+))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string table = select.Success ? select.Groups[2].Value : update.Groups[1].Value;
            if (!select.Success && !update.Success)
                return Failure(102, "Incorrect syntax: the stand-in runs only SELECT and UPDATE of one table.");
            if (!string.Equals(table, tableName, NoCase))
                return Failure(208, string.Format("Invalid object name '{0}'.", table));
            // Statements run one at a time under this lock and each stands alone: there are no
            // transactions to group or roll back several of them.
            lock (tableFile)
            {
                try
                {
                    string[] lines = File.ReadAllLines(tableFile);
                    columns = lines[0].Split('\t');
                    rows = lines.Skip(1).Where(l => l.Length > 0)
                        .Select(l => l.Split('\t').Select(v => v == @"\N" ? null : v).ToArray()).ToList();
                    List<string[]> matching = rows.Where(Where((select.Success ? select : update).Groups[select.Success ? 3 : 4].Value, parameters)).ToList();
                    var reply = new MemoryStream();
                    if (update.Success)
                    {
                        int column = Column(update.Groups[2].Value);
                        string value = Parameter(parameters, update.Groups[3].Value);
                        matching.ForEach(row => row[column] = value);
                        File.WriteAllLines(tableFile, new[] { string.Join("\t", columns) }
                            .Concat(rows.Select(row => string.Join("\t", row.Select(v => v ?? @"\N")))));
                        reply.Write(Done(0x10, 0xC5, matching.Count), 0, 13);
                        return reply.ToArray();
                    }
                    if (select.Groups[1].Value.StartsWith("COUNT", StringComparison.OrdinalIgnoreCase))
                    {
                        // One int column without a name, one row.
                        Token(reply, 0x81, new byte[] { 1, 0, 0, 0, 0, 0, 0x01, 0x00, 0x26, 4, 0 }, false);
                        Token(reply, 0xD1, new byte[] { 4 }.Concat(BitConverter.GetBytes(matching.Count)).ToArray(), false);
                    }
                    else
                    {
                        int column = Column(select.Groups[1].Value);
                        byte[] name = Utf16(columns[column]);
                        Token(reply, 0x81, new byte[] { 1, 0, 0, 0, 0, 0, 0x01, 0x00, 0xE7, 0x40, 0x1F }
                            .Concat(Collation).Concat(new[] { (byte)(name.Length / 2) }).Concat(name).ToArray(), false);
                        foreach (string[] row in matching)
                        {
                            byte[] value = row[column] == null ? null : Utf16(row[column]);
                            Token(reply, 0xD1, value == null ? new byte[] { 0xFF, 0xFF }
                                : BitConverter.GetBytes((ushort)value.Length).Concat(value).ToArray(), false);
                        }
                    }
                    reply.Write(Done(0x10, 0xC1, matching.Count), 0, 13);
                    return reply.ToArray();
                }
                catch (ArgumentException e)
                {
                    // Each ArgumentException comes back as error 207, even the syntax and
                    // undeclared-variable ones, which SQL Server numbers 102 and 137.
                    return Failure(207, e.Message);
                }
            }
        }

        // The rows that meet every "column = @parameter" condition joined by AND.
        private static Func<string[], bool> Where(string condition, Dictionary<string, string> parameters)
        {
            var tests = new List<Func<string[], bool>>();
            foreach (string part in condition.Length == 0 ? new string[0] : Regex.Split(condition, @"\s+AND\s+", RegexOptions.IgnoreCase))
            {
                Match equals = Regex.Match(part.Trim(), @"^(\w+)\s*=\s*(@\w+)$");
                if (!equals.Success)
                    throw new ArgumentException(string.Format("Incorrect syntax near '{0}'.", part));
                int column = Column(equals.Groups[1].Value);
                string value = Parameter(parameters, equals.Groups[2].Value);
                tests.Add(row => row[column] != null && value != null && string.Equals(row[column], value, NoCase));
            }
            return row => tests.All(test => test(row));
        }

        private static int Column(string name)
        {
            int column = Array.FindIndex(columns, c => string.Equals(c, name, NoCase));
            if (column < 0)
                throw new ArgumentException(string.Format("Invalid column name '{0}'.", name));
            return column;
        }

        private static string Parameter(Dictionary<string, string> parameters, string name)
        {
            string value;
            if (!parameters.TryGetValue(name, out value))
                throw new ArgumentException(string.Format("Must declare the scalar variable \"{0}\".", name));
            return value;
        }

        private static byte[] Failure(int number, string message)
        {
            var reply = new MemoryStream();
            Error(reply, number, message);
            reply.Write(Done(0x02, 0, 0), 0, 13);
            return reply.ToArray();
        }

        private static void Error(Stream reply, int number, string message)
        {
            byte[] text = Utf16(message);
            var error = new MemoryStream();
            error.Write(BitConverter.GetBytes(number), 0, 4);
            // Every error goes out with state 1 and severity 16 whatever its number, where SQL
            // Server sends login failure 18456 with severity 14.
            error.Write(new byte[] { 1, 16 }, 0, 2);
            error.Write(BitConverter.GetBytes((ushort)(text.Length / 2)), 0, 2);
            error.Write(text, 0, text.Length);
            error.Write(new byte[] { 0, 0, 1, 0, 0, 0 }, 0, 6); // no server or procedure name, line 1
            Token(reply, 0xAA, error.ToArray());
        }

        private static void EnvChange(Stream reply, byte type, byte[] newValue, byte[] oldValue, bool text)
        {
            byte divisor = (byte)(text ? 2 : 1);
            Token(reply, 0xE3, new[] { type, (byte)(newValue.Length / divisor) }.Concat(newValue)
                .Concat(new[] { (byte)(oldValue.Length / divisor) }).Concat(oldValue).ToArray());
        }

        // A token; with its length first unless the token type has none.
        private static void Token(Stream reply, byte type, byte[] data, bool withLength = true)
        {
            reply.WriteByte(type);
            if (withLength)
                reply.Write(BitConverter.GetBytes((ushort)data.Length), 0, 2);
            reply.Write(data, 0, data.Length);
        }

        private static byte[] Done(ushort status, ushort command, long count)
        {
            return new byte[] { 0xFD }.Concat(BitConverter.GetBytes(status)).Concat(BitConverter.GetBytes(command))
                .Concat(BitConverter.GetBytes(count)).ToArray();
        }

        private static byte[] Utf16(string text)
        {
            return Encoding.Unicode.GetBytes(text);
        }
    }
}
