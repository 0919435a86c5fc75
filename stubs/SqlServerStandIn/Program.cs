// A stand-in for SQL Server, used by the README's run and the tests; it is not SQL Server and runs
// no SQL. It speaks enough TDS 7.4, without encryption, for Microsoft.Data.SqlClient and SMO to
// connect, prints every request it receives, and answers each from a JSON file of result sets.
//
//   dotnet run --project stubs/SqlServerStandIn -- <port> [<answers file>]
//
// The answers file maps a request's text to the result sets to return:
//   {"dbo.get_logins": [{"columns": ["name", "action"], "rows": [["app_reader", "CREATE"]]}]}
// Texts are compared trimmed, each run of white space as one space; an exact key wins, else the
// first key in file order that the text contains. A column may name its type after a colon
// ("job_id:uniqueidentifier"); else it takes the type of its first non-null value. A request with
// no answer succeeds with no result set.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    class Program
    {
        // SQL_Latin1_General_CP1_CI_AS
        static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly List<KeyValuePair<string, JsonElement>> answers = new List<KeyValuePair<string, JsonElement>>();
        static readonly object output_lock = new object();

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);

            if (args.Length > 1)
            {
                foreach (JsonProperty answer in JsonDocument.Parse(File.ReadAllText(args[1])).RootElement.EnumerateObject())
                    answers.Add(new KeyValuePair<string, JsonElement>(Normalize(answer.Name), answer.Value));
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Print(string.Format("SQL Server stand-in listening on 127.0.0.1:{0}", port));

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Print(string text)
        {
            lock (output_lock)
            {
                Console.WriteLine(text);
                Console.Out.Flush();
            }
        }

        static string Normalize(string text)
        {
            return Regex.Replace(text, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Answers one connection's messages in turn until the client closes it.
        /// </summary>
        static void Serve(TcpClient client)
        {
            int packet_size = 4096;

            using (client)
            {
                client.NoDelay = true;
                try
                {
                    NetworkStream stream = client.GetStream();

                    while (true)
                    {
                        byte type;
                        byte[] message = ReadMessage(stream, out type);
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(reply);

                        // An attention message (0x06) is answered at once with a DONE carrying the
                        // attention bit, since nothing is running; SQL Server first stops the
                        // request in progress.
                        if (type == 0x12)
                            WritePreloginResponse(writer);
                        else if (type == 0x10)
                        {
                            // The client's requested packet size is taken as is and echoed in the
                            // ENVCHANGE; SQL Server keeps the network packet size between 512 and
                            // 32767 bytes.
                            packet_size = BitConverter.ToInt32(message, 8);
                            WriteLoginResponse(writer, packet_size);
                        }
                        else if (type == 0x01)
                            Answer(writer, ReadBatch(message), false);
                        else if (type == 0x03)
                            Answer(writer, ReadRpc(message), true);
                        else if (type == 0x06)
                            WriteDone(writer, 0xFD, 0x0020, 0);
                        else
                            throw new InvalidDataException(string.Format("Unsupported TDS message type 0x{0:X2}", type));

                        WriteMessage(stream, reply.ToArray(), packet_size);
                    }
                }
                catch (EndOfStreamException)
                {
                }
                catch (Exception e)
                {
                    Print("-- connection closed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Reads packets until the one with the end-of-message bit; the reset-connection bit is
        /// ignored.
        /// </summary>
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];

            do
            {
                stream.ReadExactly(header);
                byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(payload);
                message.Write(payload);
            }
            while ((header[1] & 0x01) == 0);

            type = header[0];
            return message.ToArray();
        }

        static void WriteMessage(Stream stream, byte[] data, int packet_size)
        {
            int offset = 0;
            byte packet_id = 1;

            do
            {
                int length = Math.Min(packet_size - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet_id++, 0 });
                stream.Write(data, offset, length);
                offset += length;
            }
            while (offset < data.Length);
        }

        /// <summary>
        /// VERSION 16.0.4000 and ENCRYPTION = 2 (not supported), so nothing is encrypted.
        /// </summary>
        static void WritePreloginResponse(BinaryWriter writer)
        {
            writer.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF });
            writer.Write(new byte[] { 16, 0, 0x0F, 0xA0, 0, 0 });
            writer.Write((byte)2);
        }

        /// <summary>
        /// Any login is accepted: the user and password are not checked.
        /// </summary>
        static void WriteLoginResponse(BinaryWriter writer, int packet_size)
        {
            // The database is always reported as master, whatever initial database the login
            // record names; SQL Server switches to the requested one.
            WriteEnvChange(writer, 1, BVarChar("master"), BVarChar("master"));
            WriteEnvChange(writer, 7, new byte[] { 5 }.Concat(collation).ToArray(), new byte[] { 0 });
            WriteEnvChange(writer, 2, BVarChar("us_english"), BVarChar(""));
            WriteEnvChange(writer, 4, BVarChar(packet_size.ToString()), BVarChar("4096"));

            byte[] program_name = BVarChar("Microsoft SQL Server");
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + program_name.Length + 4));
            writer.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            writer.Write(program_name);
            writer.Write(new byte[] { 16, 0, 0x0F, 0xA0 });

            WriteDone(writer, 0xFD, 0, 0);
        }

        static void WriteEnvChange(BinaryWriter writer, byte type, byte[] new_value, byte[] old_value)
        {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(1 + new_value.Length + old_value.Length));
            writer.Write(type);
            writer.Write(new_value);
            writer.Write(old_value);
        }

        static byte[] BVarChar(string text)
        {
            return new byte[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
        }

        static void WriteDone(BinaryWriter writer, byte token, ushort status, long row_count)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write((ushort)0xC1);
            writer.Write(row_count);
        }

        /// <summary>
        /// A SQL batch is ALL_HEADERS followed by the text in UCS-2.
        /// </summary>
        static string ReadBatch(byte[] message)
        {
            int headers = BitConverter.ToInt32(message, 0);
            return Encoding.Unicode.GetString(message, headers, message.Length - headers);
        }

        /// <summary>
        /// An RPC names its procedure, or gives ProcID 10 for sp_executesql, whose first parameter
        /// is the statement; the parameters after it are not read.
        /// </summary>
        static string ReadRpc(byte[] message)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(message));
            reader.BaseStream.Position = reader.ReadInt32();

            ushort name_length = reader.ReadUInt16();
            if (name_length != 0xFFFF)
                return Encoding.Unicode.GetString(reader.ReadBytes(name_length * 2));

            ushort procedure_id = reader.ReadUInt16();
            // Only sp_executesql is handled by ProcID; SQL Server accepts the other well-known
            // ProcIDs, such as sp_prepare, which here end the connection.
            if (procedure_id != 10)
                throw new InvalidDataException("Unsupported procedure id " + procedure_id);

            reader.ReadUInt16();
            reader.ReadBytes(reader.ReadByte() * 2 + 1);
            if (reader.ReadByte() != 0xE7)
                throw new InvalidDataException("sp_executesql's statement is not nvarchar");

            ushort max_length = reader.ReadUInt16();
            reader.ReadBytes(collation.Length);
            if (max_length != 0xFFFF)
                return Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadUInt16()));

            MemoryStream text = new MemoryStream();
            reader.ReadUInt64();
            for (int chunk = reader.ReadInt32(); chunk > 0; chunk = reader.ReadInt32())
                text.Write(reader.ReadBytes(chunk));

            return Encoding.Unicode.GetString(text.ToArray());
        }

        /// <summary>
        /// Prints the request, then writes the result sets of its answer: after each one DONE in a
        /// batch and DONEINPROC in an RPC, which ends with RETURNSTATUS 0 and DONEPROC.
        /// </summary>
        static void Answer(BinaryWriter writer, string text, bool rpc)
        {
            Print(text);

            string request = Normalize(text);
            JsonElement[] result_sets = new JsonElement[0];
            KeyValuePair<string, JsonElement> answer = answers.FirstOrDefault(a => a.Key == request);
            if (answer.Key == null)
                answer = answers.FirstOrDefault(a => request.Contains(a.Key));
            if (answer.Key != null)
                result_sets = answer.Value.EnumerateArray().ToArray();

            for (int i = 0; i < result_sets.Length; i++)
            {
                long row_count = WriteResultSet(writer, result_sets[i]);
                bool more = rpc || i < result_sets.Length - 1;
                WriteDone(writer, (byte)(rpc ? 0xFF : 0xFD), (ushort)(more ? 0x0011 : 0x0010), row_count);
            }

            if (rpc)
            {
                writer.Write((byte)0x79);
                writer.Write(0);
                WriteDone(writer, 0xFE, 0, 0);
            }
            else if (result_sets.Length == 0)
                WriteDone(writer, 0xFD, 0, 0);
        }

        static long WriteResultSet(BinaryWriter writer, JsonElement result_set)
        {
            string[] columns = result_set.GetProperty("columns").EnumerateArray().Select(c => c.GetString()).ToArray();
            JsonElement[][] rows = result_set.GetProperty("rows").EnumerateArray().Select(r => r.EnumerateArray().ToArray()).ToArray();
            string[] types = new string[columns.Length];

            writer.Write((byte)0x81);
            writer.Write((ushort)columns.Length);
            for (int c = 0; c < columns.Length; c++)
            {
                int colon = columns[c].IndexOf(':');
                types[c] = colon >= 0 ? columns[c].Substring(colon + 1) : TypeOf(rows.Select(r => r[c]));

                writer.Write(0);
                writer.Write((ushort)0x0001);
                WriteTypeInfo(writer, types[c]);
                writer.Write(BVarChar(colon >= 0 ? columns[c].Substring(0, colon) : columns[c]));
            }

            foreach (JsonElement[] row in rows)
            {
                writer.Write((byte)0xD1);
                for (int c = 0; c < columns.Length; c++)
                    WriteValue(writer, types[c], row[c]);
            }

            return rows.Length;
        }

        static string TypeOf(IEnumerable<JsonElement> values)
        {
            foreach (JsonElement value in values)
            {
                if (value.ValueKind == JsonValueKind.Number)
                    return "int";
                if (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False)
                    return "bit";
                if (value.ValueKind == JsonValueKind.String)
                    return "nvarchar";
            }

            return "nvarchar";
        }

        static void WriteTypeInfo(BinaryWriter writer, string type)
        {
            switch (type)
            {
                case "int": writer.Write(new byte[] { 0x26, 4 }); break;
                case "bigint": writer.Write(new byte[] { 0x26, 8 }); break;
                case "tinyint": writer.Write(new byte[] { 0x26, 1 }); break;
                case "bit": writer.Write(new byte[] { 0x68, 1 }); break;
                case "datetime": writer.Write(new byte[] { 0x6F, 8 }); break;
                case "uniqueidentifier": writer.Write(new byte[] { 0x24, 16 }); break;
                case "nvarchar":
                    writer.Write(new byte[] { 0xE7, 0xFF, 0xFF });
                    writer.Write(collation);
                    break;
                default: throw new InvalidDataException("Unsupported column type " + type);
            }
        }

        /// <summary>
        /// nvarchar columns are nvarchar(max), sent in one chunk.
        /// </summary>
        static void WriteValue(BinaryWriter writer, string type, JsonElement value)
        {
            bool is_null = value.ValueKind == JsonValueKind.Null;

            if (type == "nvarchar")
            {
                if (is_null)
                {
                    writer.Write(ulong.MaxValue);
                    return;
                }

                byte[] text = Encoding.Unicode.GetBytes(value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText());
                writer.Write((ulong)text.Length);
                if (text.Length > 0)
                {
                    writer.Write(text.Length);
                    writer.Write(text);
                }
                writer.Write(0);
                return;
            }

            if (is_null)
            {
                writer.Write((byte)0);
                return;
            }

            switch (type)
            {
                case "int": writer.Write((byte)4); writer.Write(value.GetInt32()); break;
                case "bigint": writer.Write((byte)8); writer.Write(value.GetInt64()); break;
                case "tinyint": writer.Write((byte)1); writer.Write(value.GetByte()); break;
                case "bit": writer.Write((byte)1); writer.Write(value.GetBoolean()); break;
                case "datetime":
                    DateTime time = DateTime.Parse(value.GetString(), System.Globalization.CultureInfo.InvariantCulture);
                    writer.Write((byte)8);
                    writer.Write((int)(time.Date - new DateTime(1900, 1, 1)).TotalDays);
                    writer.Write((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                case "uniqueidentifier": writer.Write((byte)16); writer.Write(Guid.Parse(value.GetString()).ToByteArray()); break;
            }
        }
    }
}
