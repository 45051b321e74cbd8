// SQL Server stand-in: one client's TDS session, run on its own SQLite connection.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    /// <summary>
    /// Answers PRELOGIN, LOGIN7, SQL batches and sp_executesql. Every result column goes out as
    /// nvarchar, and an error in the SQL goes out as an ERROR token with SQLite's message.
    /// </summary>
    class TdsSession
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private const int PacketSize = 4096;

        private readonly TcpClient _client;
        private readonly Stream _stream;
        private readonly string _folder;
        private string _database = "master";
        private SqliteConnection _sqlite;
        private byte _packetId;

        public TdsSession(TcpClient client, string folder)
        {
            _client = client;
            _stream = client.GetStream();
            _folder = folder;
        }

        public void Serve()
        {
            try
            {
                while (true)
                {
                    var payload = new MemoryStream();
                    var header = new byte[8];
                    _stream.ReadExactly(header);
                    var type = header[0];
                    // A client that reuses a pooled connection asks for a reset: the session's
                    // #tables end there, as on SQL Server.
                    if ((header[1] & 0x08) != 0)
                    {
                        OpenDatabase();
                    }
                    while (true)
                    {
                        var data = new byte[(header[2] << 8 | header[3]) - 8];
                        _stream.ReadExactly(data);
                        payload.Write(data);
                        if ((header[1] & 0x01) != 0)
                        {
                            break;
                        }
                        _stream.ReadExactly(header);
                    }
                    Answer(type, new BinaryReader(new MemoryStream(payload.ToArray())));
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                _sqlite?.Dispose();
                _client.Dispose();
            }
        }

        private void Answer(byte type, BinaryReader request)
        {
            var response = new BinaryWriter(new MemoryStream());
            switch (type)
            {
                case 0x12:
                    // PRELOGIN: only the ENCRYPTION option, set to "not supported".
                    response.Write(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                    break;
                case 0x10:
                    Login(request, response);
                    break;
                case 0x01:
                    SkipAllHeaders(request);
                    Execute(ReadUnicode(request, (int)(request.BaseStream.Length - request.BaseStream.Position)), new List<SqliteParameter>(), response);
                    break;
                case 0x03:
                    Rpc(request, response);
                    break;
                default:
                    // Any other message type, and any failure to read a request, ends the whole
                    // session, because Serve stops at the IOException. SQL Server would answer
                    // instead.
                    throw new IOException("Unsupported TDS message type " + type);
            }
            Send(((MemoryStream)response.BaseStream).ToArray());
        }

        private void Login(BinaryReader request, BinaryWriter response)
        {
            // Only the database name is read from LOGIN7. User and password are never checked,
            // unlike SQL Server, which rejects a bad login.
            request.BaseStream.Position = 68;
            var offset = request.ReadUInt16();
            var length = request.ReadUInt16();
            if (length > 0)
            {
                request.BaseStream.Position = offset;
                _database = ReadUnicode(request, length * 2);
            }
            OpenDatabase();

            response.Write((byte)0xE3);
            response.Write((ushort)(3 + Collation.Length));
            response.Write((byte)7);
            response.Write((byte)Collation.Length);
            response.Write(Collation);
            response.Write((byte)0);

            var program = Encoding.Unicode.GetBytes("SqlServer stand-in");
            response.Write((byte)0xAD);
            response.Write((ushort)(10 + program.Length));
            response.Write((byte)1);
            response.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            response.Write((byte)(program.Length / 2));
            response.Write(program);
            response.Write(new byte[] { 16, 0, 0, 0 });
            WriteDone(response, 0, 0);
        }

        /// <summary>
        /// sp_executesql: the statement, the declarations, then the named parameters.
        /// </summary>
        private void Rpc(BinaryReader request, BinaryWriter response)
        {
            SkipAllHeaders(request);
            request.ReadBytes(6);
            var values = new List<KeyValuePair<string, object>>();
            while (request.BaseStream.Position < request.BaseStream.Length)
            {
                var name = ReadUnicode(request, request.ReadByte() * 2);
                request.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(request)));
            }
            // The declarations string is skipped. Parameter types come only from how each value
            // was sent, not from the declared types SQL Server would use.
            var parameters = values.Skip(2).Select(v => new SqliteParameter(v.Key, v.Value ?? DBNull.Value)).ToList();
            Execute((string)values[0].Value, parameters, response);
        }

        private static object ReadValue(BinaryReader request)
        {
            var type = request.ReadByte();
            if (type == 0x26)
            {
                request.ReadByte();
                return request.ReadByte() == 0 ? null : request.ReadInt32();
            }
            if (type == 0x63)
            {
                request.ReadInt32();
                request.ReadBytes(Collation.Length);
                return ReadUnicode(request, request.ReadInt32());
            }
            if (type != 0xE7)
            {
                // A parameter of any type other than the three read above ends the session. SQL
                // Server accepts the other parameter types.
                throw new IOException("Unsupported parameter type " + type);
            }
            var maxLength = request.ReadUInt16();
            request.ReadBytes(Collation.Length);
            if (maxLength != 0xFFFF)
            {
                var length = request.ReadUInt16();
                return length == 0xFFFF ? null : ReadUnicode(request, length);
            }
            // Over 4000 characters the value comes in chunks.
            if (request.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }
            var text = new MemoryStream();
            for (var chunk = request.ReadUInt32(); chunk != 0; chunk = request.ReadUInt32())
            {
                text.Write(request.ReadBytes((int)chunk));
            }
            return Encoding.Unicode.GetString(text.ToArray());
        }

        private void Execute(string sql, List<SqliteParameter> parameters, BinaryWriter response)
        {
            try
            {
                using (var command = _sqlite.CreateCommand())
                {
                    // Apart from Rewrite, the batch goes to SQLite as written. T-SQL that SQLite
                    // does not accept comes back as an error, even where SQL Server would run it.
                    command.CommandText = Rewrite(sql);
                    command.Parameters.AddRange(parameters);
                    using (var reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                            {
                                WriteResultSet(reader, response);
                            }
                        }
                        while (reader.NextResult());
                    }
                }
                WriteDone(response, 0, 0);
            }
            catch (Exception e)
            {
                WriteError(response, e.Message);
                WriteDone(response, 0x02, 0);
            }
        }

        /// <summary>
        /// The only rewriting: CREATE TABLE #x makes a TEMP table named "#x", and #x names are quoted.
        /// </summary>
        private static string Rewrite(string sql)
        {
            sql = Regex.Replace(sql, @"\bCREATE\s+TABLE\s+#", "CREATE TEMP TABLE #", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"(?<![\w""])#\w+", "\"$0\"");
        }

        private static void WriteResultSet(SqliteDataReader reader, BinaryWriter response)
        {
            response.Write((byte)0x81);
            response.Write((ushort)reader.FieldCount);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                response.Write(0u);
                response.Write((ushort)0x0001);
                response.Write((byte)0xE7);
                response.Write((ushort)8000);
                response.Write(Collation);
                var name = Encoding.Unicode.GetBytes(reader.GetName(i));
                response.Write((byte)(name.Length / 2));
                response.Write(name);
            }
            ulong rows = 0;
            while (reader.Read())
            {
                response.Write((byte)0xD1);
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    if (reader.IsDBNull(i))
                    {
                        response.Write((ushort)0xFFFF);
                        continue;
                    }
                    var value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                    response.Write((ushort)value.Length);
                    response.Write(value);
                }
                rows++;
            }
            WriteDone(response, 0x0011, rows);
        }

        private static void WriteDone(BinaryWriter response, ushort status, ulong rows)
        {
            response.Write((byte)0xFD);
            response.Write(status);
            response.Write((ushort)0);
            response.Write(rows);
        }

        private static void WriteError(BinaryWriter response, string message)
        {
            var text = Encoding.Unicode.GetBytes(message);
            response.Write((byte)0xAA);
            response.Write((ushort)(14 + text.Length));
            // Every error carries this one number, class 16 and state 1, whatever went wrong. SQL
            // Server reports a distinct number for each kind of error.
            response.Write(50000);
            response.Write((byte)1);
            response.Write((byte)16);
            response.Write((ushort)(text.Length / 2));
            response.Write(text);
            response.Write((byte)0);
            response.Write((byte)0);
            response.Write(1);
        }

        private void Send(byte[] message)
        {
            var offset = 0;
            do
            {
                var length = Math.Min(PacketSize - 8, message.Length - offset);
                var packet = new byte[8 + length];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + length == message.Length ? 0x01 : 0x00);
                packet[2] = (byte)((8 + length) >> 8);
                packet[3] = (byte)(8 + length);
                packet[6] = _packetId++;
                Array.Copy(message, offset, packet, 8, length);
                _stream.Write(packet);
                offset += length;
            }
            while (offset < message.Length);
        }

        /// <summary>
        /// Opens the session's database afresh, so its TEMP tables are gone.
        /// </summary>
        private void OpenDatabase()
        {
            _sqlite?.Dispose();
            var path = Path.Combine(_folder, _database + ".sqlite");
            // A database name with no file yet gets a new empty SQLite file. SQL Server instead
            // refuses a login to a database that does not exist.
            _sqlite = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
            _sqlite.Open();
        }

        private static void SkipAllHeaders(BinaryReader request)
        {
            request.ReadBytes(request.ReadInt32() - 4);
        }

        private static string ReadUnicode(BinaryReader request, int byteCount)
        {
            return Encoding.Unicode.GetString(request.ReadBytes(byteCount));
        }
    }
}
