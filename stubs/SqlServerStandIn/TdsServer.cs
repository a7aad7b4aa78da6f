// Stand-in for SQL Server, for the tests and for trying MsSqlQuery and Query by hand. It is not SQL
// Server: a small TDS server, written from what SqlClient sends, that runs each statement in one
// in-memory SQLite database, so the SQL is SQLite's. No TLS and no login check. Procedures are kept
// from "CREATE PROCEDURE name @p TYPE, ... AS body" and their body is run with the RPC's parameters.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer : IDisposable
    {
        private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, case-insensitive, sort id 52.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
        private static readonly Regex CreateProcedure = new Regex(@"^\s*CREATE\s+PROC(?:EDURE)?\s+(\S+).*?\bAS\b(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        // Option table (token, offset and length, big-endian), then version 16.0, encryption not
        // supported, instance matched, no MARS.
        private static readonly byte[] PreLoginReply =
        {
            0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
            16, 0, 0, 0, 0, 0, 0x02, 0x00, 0x00
        };

        private readonly TcpListener _listener;
        /// <summary>
        /// All connections share this one in-memory SQLite database, so its tables last only until
        /// Dispose, unlike the stored databases of SQL Server.
        /// </summary>
        private readonly SQLiteConnection _database = new SQLiteConnection("Data Source=:memory:");
        private readonly Dictionary<string, string> _procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Listens on 127.0.0.1; port 0 takes any free port, which Port then gives.
        /// </summary>
        public TdsServer(int port)
        {
            _database.Open();
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            var server = new TdsServer(args.Length > 0 ? int.Parse(args[0]) : 0);
            Console.WriteLine(server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_database) _database.Dispose();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            var packetSize = 4096;
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        byte type;
                        var message = ReadMessage(stream, out type);
                        var reply = new BinaryWriter(new MemoryStream());
                        try
                        {
                            switch (type)
                            {
                                case 0x12:
                                    reply.Write(PreLoginReply);
                                    break;
                                case 0x10:
                                    packetSize = BitConverter.ToInt32(message, 8);
                                    Login(reply, packetSize);
                                    break;
                                case 0x01:
                                    var headersLength = BitConverter.ToInt32(message, 0);
                                    Batch(reply, Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength));
                                    break;
                                case 0x03:
                                    Rpc(reply, message);
                                    break;
                                case 0x06:
                                    // An attention only gets its acknowledgement here: each
                                    // message is answered in full before the next is read, so
                                    // nothing is cancelled, whereas SQL Server stops the request
                                    // still running.
                                    WriteDone(reply, Done, DoneAttention, 0);
                                    break;
                                default:
                                    throw new NotSupportedException("Message type " + type + " is not supported.");
                            }
                        }
                        catch (Exception ex)
                        {
                            reply = new BinaryWriter(new MemoryStream());
                            WriteError(reply, ex.Message);
                            WriteDone(reply, type == 0x03 ? DoneProc : Done, DoneError, 0);
                        }
                        WriteMessage(stream, ((MemoryStream)reply.BaseStream).ToArray(), packetSize);
                    }
                }
                catch (IOException)
                {
                    // The client closed the connection.
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        /// <summary>
        /// Splits the reply into packets of the negotiated size; the last one carries end of message.
        /// </summary>
        private static void WriteMessage(Stream stream, byte[] payload, int packetSize)
        {
            var offset = 0;
            byte packetId = 1;
            do
            {
                var length = Math.Min(packetSize - 8, payload.Length - offset);
                var last = offset + length == payload.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 51, packetId++, 0 }, 0, 8);
                stream.Write(payload, offset, length);
                offset += length;
            } while (offset < payload.Length);
        }

        private static void Login(BinaryWriter reply, int packetSize)
        {
            // The database is always reported as master and the one named in the login is ignored,
            // whereas SQL Server switches to the requested initial catalog.
            WriteEnvChange(reply, 1, "master", "master");
            WriteToken(reply, 0xE3, token =>
            {
                token.Write((byte)7);
                token.Write((byte)Collation.Length);
                token.Write(Collation);
                token.Write((byte)0);
            });
            WriteToken(reply, 0xAD, token =>
            {
                token.Write((byte)1);
                token.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                WriteBVarchar(token, "SqlServerStandIn");
                token.Write(new byte[] { 16, 0, 0, 0 });
            });
            WriteEnvChange(reply, 4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");
            WriteDone(reply, Done, 0, 0);
        }

        private void Batch(BinaryWriter reply, string sql)
        {
            var procedure = CreateProcedure.Match(sql);
            if (procedure.Success)
            {
                // A procedure whose name is already kept is silently replaced, whereas SQL Server
                // rejects CREATE PROCEDURE for an existing name. The name is kept exactly as
                // written, so "dbo.P" and "P" are different procedures here.
                lock (_procedures) _procedures[procedure.Groups[1].Value] = procedure.Groups[2].Value;
                WriteDone(reply, Done, 0, 0);
                return;
            }
            Execute(reply, sql, new List<KeyValuePair<string, object>>(), Done);
        }

        /// <summary>
        /// sp_executesql (proc id 10) takes the statement and its declarations first, then the
        /// parameters; any other name runs the body of a procedure made earlier.
        /// </summary>
        private void Rpc(BinaryWriter reply, byte[] message)
        {
            var reader = new BinaryReader(new MemoryStream(message));
            reader.BaseStream.Position = reader.ReadInt32();
            var nameLength = reader.ReadUInt16();
            // Only the special procedure id 10, sp_executesql, is recognised; any other id gives
            // an empty name and a stored procedure not found error, whereas SQL Server also
            // accepts the others, such as sp_prepare.
            var name = nameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "") : ReadChars(reader, nameLength);
            reader.ReadUInt16();

            var parameters = new List<KeyValuePair<string, object>>();
            while (reader.BaseStream.Position < message.Length && message[reader.BaseStream.Position] < 0x80)
            {
                var parameterName = ReadChars(reader, reader.ReadByte());
                // The parameter's status flags are skipped, so OUTPUT parameters are passed in as
                // inputs and no RETURNVALUE token is ever sent back, unlike SQL Server.
                reader.ReadByte();
                parameters.Add(new KeyValuePair<string, object>(parameterName, ReadValue(reader)));
            }

            string sql;
            if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                sql = (string)parameters[0].Value;
                parameters.RemoveRange(0, 2);
            }
            else
            {
                lock (_procedures)
                    if (!_procedures.TryGetValue(name, out sql))
                        throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
            }
            Execute(reply, sql, parameters, DoneInProc);
            reply.Write((byte)0x79);
            // The return status is always 0, whereas SQL Server sends the value given by the
            // procedure's RETURN statement.
            reply.Write(0);
            WriteDone(reply, DoneProc, 0, 0);
        }

        /// <summary>
        /// Each result set is read whole first, since an expression column's type comes from its
        /// values; a statement without rows gives DONE with its count.
        /// </summary>
        private void Execute(BinaryWriter reply, string sql, List<KeyValuePair<string, object>> parameters, byte doneToken)
        {
            lock (_database)
            using (var command = new SQLiteCommand(sql, _database))
            {
                foreach (var parameter in parameters)
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                using (var reader = command.ExecuteReader())
                {
                    bool more;
                    do
                    {
                        var select = reader.FieldCount > 0;
                        var count = select ? WriteResult(reply, reader) : Math.Max(reader.RecordsAffected, 0);
                        more = reader.NextResult();
                        WriteDone(reply, doneToken, (ushort)(DoneCount | (more ? DoneMore : 0)), count, (ushort)(select ? 0xC1 : 0));
                    } while (more);
                }
            }
        }

        private static int WriteResult(BinaryWriter reply, SQLiteDataReader reader)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }

            var types = new string[reader.FieldCount];
            var scales = new byte[reader.FieldCount];
            reply.Write((byte)0x81);
            reply.Write((ushort)reader.FieldCount);
            for (var column = 0; column < reader.FieldCount; column++)
            {
                var declared = reader.GetDataTypeName(column).ToUpperInvariant();
                types[column] = ColumnType(declared, rows, column);
                reply.Write(0);
                reply.Write((ushort)0x0001);
                switch (types[column])
                {
                    case "INT": reply.Write(new byte[] { 0x26, 4 }); break;
                    case "BIGINT": reply.Write(new byte[] { 0x26, 8 }); break;
                    case "SMALLINT": reply.Write(new byte[] { 0x26, 2 }); break;
                    case "TINYINT": reply.Write(new byte[] { 0x26, 1 }); break;
                    case "BIT": reply.Write(new byte[] { 0x68, 1 }); break;
                    case "REAL": reply.Write(new byte[] { 0x6D, 4 }); break;
                    case "FLOAT": reply.Write(new byte[] { 0x6D, 8 }); break;
                    case "DATETIME": reply.Write(new byte[] { 0x6F, 8 }); break;
                    case "DECIMAL":
                        // DECIMAL(p,s) as declared; SQL Server's defaults are (18,0), and MONEY is (19,4).
                        var numbers = Regex.Matches(declared, @"\d+");
                        var money = declared.StartsWith("MONEY");
                        scales[column] = numbers.Count > 1 ? byte.Parse(numbers[1].Value) : (byte)(money ? 4 : 0);
                        reply.Write(new byte[] { 0x6A, 17, numbers.Count > 0 ? byte.Parse(numbers[0].Value) : (byte)(money ? 19 : 18), scales[column] });
                        break;
                    default:
                        reply.Write((byte)0xE7);
                        reply.Write((ushort)0xFFFF);
                        reply.Write(Collation);
                        break;
                }
                WriteBVarchar(reply, reader.GetName(column));
            }

            foreach (var row in rows)
            {
                reply.Write((byte)0xD1);
                for (var column = 0; column < row.Length; column++)
                    WriteValue(reply, types[column], scales[column], row[column]);
            }
            return rows.Count;
        }

        /// <summary>
        /// A table column's declared type decides; an expression (or SQLite's INTEGER) is typed from
        /// its values: an integer as INT where all fit, else BIGINT, a real as FLOAT, text as NVARCHAR.
        /// </summary>
        private static string ColumnType(string declared, List<object[]> rows, int column)
        {
            var name = declared.Split('(')[0].Trim();
            switch (name)
            {
                case "INT": case "BIGINT": case "SMALLINT": case "TINYINT": case "BIT": case "REAL": case "FLOAT": case "DATETIME":
                    return name;
                case "DECIMAL": case "NUMERIC": case "MONEY":
                    return "DECIMAL";
                case "": case "INTEGER":
                    break;
                default:
                    // Any other declared type, such as VARCHAR, DATE or UNIQUEIDENTIFIER, is sent
                    // as NVARCHAR(MAX) text, whereas SQL Server describes each column with its own
                    // type.
                    return "NVARCHAR";
            }

            var type = "INT";
            foreach (var row in rows)
            {
                var value = row[column];
                if (value is long && ((long)value < int.MinValue || (long)value > int.MaxValue) && type == "INT")
                    type = "BIGINT";
                else if (value is double)
                    type = "FLOAT";
                else if (!(value is long) && !(value is DBNull))
                    return "NVARCHAR";
            }
            return type;
        }

        private static void WriteValue(BinaryWriter row, string type, byte scale, object value)
        {
            if (value is DBNull)
            {
                if (type == "NVARCHAR")
                    row.Write(ulong.MaxValue);
                else
                    row.Write((byte)0);
                return;
            }

            var culture = CultureInfo.InvariantCulture;
            switch (type)
            {
                case "INT": row.Write((byte)4); row.Write(Convert.ToInt32(value, culture)); break;
                case "BIGINT": row.Write((byte)8); row.Write(Convert.ToInt64(value, culture)); break;
                case "SMALLINT": row.Write((byte)2); row.Write(Convert.ToInt16(value, culture)); break;
                case "TINYINT": row.Write((byte)1); row.Write(Convert.ToByte(value, culture)); break;
                case "BIT": row.Write((byte)1); row.Write(Convert.ToBoolean(value, culture)); break;
                case "REAL": row.Write((byte)4); row.Write(Convert.ToSingle(value, culture)); break;
                case "FLOAT": row.Write((byte)8); row.Write(Convert.ToDouble(value, culture)); break;
                case "DATETIME":
                    // Days since 1900-01-01, then the time of day in 1/300 seconds.
                    var dateTime = Convert.ToDateTime(value, culture);
                    row.Write((byte)8);
                    row.Write((dateTime.Date - BaseDate).Days);
                    row.Write((uint)Math.Round(dateTime.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                    break;
                case "DECIMAL":
                    // Sign, then the value times 10^scale as a 128-bit integer.
                    var scaled = decimal.Truncate(Math.Round(Convert.ToDecimal(value, culture), scale) * (decimal)Math.Pow(10, scale));
                    var bits = decimal.GetBits(scaled);
                    row.Write((byte)17);
                    row.Write((byte)(scaled < 0 ? 0 : 1));
                    row.Write(bits[0]);
                    row.Write(bits[1]);
                    row.Write(bits[2]);
                    row.Write(0);
                    break;
                default:
                    // NVARCHAR(MAX): total length, one chunk, then the terminator.
                    var text = Encoding.Unicode.GetBytes(Convert.ToString(value, culture));
                    row.Write((ulong)text.Length);
                    if (text.Length > 0)
                    {
                        row.Write(text.Length);
                        row.Write(text);
                    }
                    row.Write(0);
                    break;
            }
        }

        /// <summary>
        /// Reads one RPC parameter's TYPE_INFO and value: the int family, bit, float/real, decimal,
        /// datetime and nvarchar; NULL gives DBNull.
        /// </summary>
        private static object ReadValue(BinaryReader reader)
        {
            var type = reader.ReadByte();
            switch (type)
            {
                case 0x26:
                    reader.ReadByte();
                    switch (reader.ReadByte())
                    {
                        case 0: return DBNull.Value;
                        case 1: return reader.ReadByte();
                        case 2: return reader.ReadInt16();
                        case 4: return reader.ReadInt32();
                        default: return reader.ReadInt64();
                    }
                case 0x68:
                    reader.ReadByte();
                    return reader.ReadByte() == 0 ? DBNull.Value : (object)(reader.ReadByte() != 0);
                case 0x6D:
                    reader.ReadByte();
                    switch (reader.ReadByte())
                    {
                        case 0: return DBNull.Value;
                        case 4: return (double)reader.ReadSingle();
                        default: return reader.ReadDouble();
                    }
                case 0x6F:
                    reader.ReadByte();
                    if (reader.ReadByte() == 0) return DBNull.Value;
                    return BaseDate.AddDays(reader.ReadInt32()).AddMilliseconds(Math.Round(reader.ReadUInt32() * 10 / 3.0));
                case 0x6A:
                case 0x6C:
                    reader.ReadBytes(2);
                    var scale = reader.ReadByte();
                    var length = reader.ReadByte();
                    if (length == 0) return DBNull.Value;
                    var positive = reader.ReadByte() == 1;
                    var bits = new int[4];
                    for (var i = 0; i < (length - 1) / 4; i++)
                        bits[i] = reader.ReadInt32();
                    return new decimal(bits[0], bits[1], bits[2], !positive, scale);
                case 0xE7:
                case 0xEF:
                    var maxLength = reader.ReadUInt16();
                    reader.ReadBytes(Collation.Length);
                    if (maxLength != 0xFFFF)
                    {
                        var byteCount = reader.ReadUInt16();
                        return byteCount == 0xFFFF ? DBNull.Value : (object)Encoding.Unicode.GetString(reader.ReadBytes(byteCount));
                    }
                    // NVARCHAR(MAX) comes in chunks after its total length.
                    if (reader.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
                    var text = new MemoryStream();
                    for (var chunk = reader.ReadInt32(); chunk != 0; chunk = reader.ReadInt32())
                        text.Write(reader.ReadBytes(chunk), 0, chunk);
                    return Encoding.Unicode.GetString(text.ToArray());
                default:
                    // Parameters of other types, such as varbinary, date or uniqueidentifier, fail
                    // here, whereas SQL Server accepts them.
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
            }
        }

        private static string ReadChars(BinaryReader reader, int length)
        {
            return Encoding.Unicode.GetString(reader.ReadBytes(length * 2));
        }

        private static void WriteBVarchar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void WriteToken(BinaryWriter writer, byte token, Action<BinaryWriter> body)
        {
            var part = new MemoryStream();
            body(new BinaryWriter(part));
            writer.Write(token);
            writer.Write((ushort)part.Length);
            writer.Write(part.ToArray());
        }

        private static void WriteEnvChange(BinaryWriter writer, byte type, string newValue, string oldValue)
        {
            WriteToken(writer, 0xE3, token =>
            {
                token.Write(type);
                WriteBVarchar(token, newValue);
                WriteBVarchar(token, oldValue);
            });
        }

        /// <summary>
        /// Class 16, so SqlClient throws SqlException with the message.
        /// </summary>
        private static void WriteError(BinaryWriter writer, string message)
        {
            WriteToken(writer, 0xAA, token =>
            {
                token.Write(50000);
                token.Write((byte)1);
                token.Write((byte)16);
                token.Write((ushort)message.Length);
                token.Write(Encoding.Unicode.GetBytes(message));
                WriteBVarchar(token, "SqlServerStandIn");
                WriteBVarchar(token, "");
                token.Write(1);
            });
        }

        /// <summary>
        /// SqlClient adds the counts of all but SELECT (command 0xC1) to RecordsAffected.
        /// </summary>
        private static void WriteDone(BinaryWriter writer, byte token, ushort status, long count, ushort command = 0)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write(command);
            writer.Write(count);
        }
    }
}
