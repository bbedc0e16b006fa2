// Stand-in for a local SQL Server instance (a host program that no machine here has): it registers
// itself as a setup would, answers the SQL Server Browser request on UDP 127.0.0.1:1434 and speaks
// as much TDS on 127.0.0.1 as System.Data.SqlClient needs. Its databases are files in
// <instance folder>/Data; Statements.cs carries out the statements that BakTracker sends.
//
// Usage: mono SqlServer.exe <instance name> <instance folder>
// Relative paths, such as the code's C:\BakTracker-<instance>, resolve against the working folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace SqlServer
{
    public static class Program
    {
        const string REGISTRY_SQL_SERVER = @"SOFTWARE\Microsoft\Microsoft SQL Server";

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: mono SqlServer.exe <instance name> <instance folder>");
                return 2;
            }
            var instance = new Instance(args[0], Path.GetFullPath(args[1]));
            Directory.CreateDirectory(instance.DataFolder);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            // Only three registry values are written, a small part of what a SQL Server setup
            // writes.
            Register(instance.Name, instance.Folder);
            new Thread(() => AnswerBrowser(browser, instance.Name, port)) { IsBackground = true }.Start();

            Console.WriteLine("SQL Server stand-in .\\{0} listening on 127.0.0.1:{1}, data in {2}", instance.Name, port, instance.DataFolder);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new TdsSession(client, instance).Run()) { IsBackground = true }.Start();
            }
        }

        /// <summary>Writes the registry values that a setup of the instance and its tools writes.</summary>
        private static void Register(string name, string folder)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(REGISTRY_SQL_SERVER + @"\Instance Names\SQL"))
                key.SetValue(name, "MSSQL." + name);
            using (var key = Registry.LocalMachine.CreateSubKey(REGISTRY_SQL_SERVER + @"\MSSQL." + name + @"\Setup"))
                key.SetValue("SQLPath", folder);
            using (var key = Registry.LocalMachine.CreateSubKey(REGISTRY_SQL_SERVER + @"\140\Tools\ClientSetup"))
                key.SetValue("ODBCToolsPath", AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>Answers the SQL Server Browser's instance request with the TCP port.</summary>
        private static void AnswerBrowser(UdpClient browser, string name, int port)
        {
            var answer = Encoding.ASCII.GetBytes(string.Format(
                "ServerName;{0};InstanceName;{1};IsClustered;No;Version;14.0.1000.169;tcp;{2};;", Environment.MachineName, name, port));
            var response = new byte[answer.Length + 3];
            response[0] = 0x05;
            response[1] = (byte)answer.Length;
            response[2] = (byte)(answer.Length >> 8);
            answer.CopyTo(response, 3);
            while (true)
            {
                var remote = new IPEndPoint(IPAddress.Any, 0);
                var request = browser.Receive(ref remote);
                string asked = request.Length > 1 ? Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0') : string.Empty;
                if (request.Length > 0 && (request[0] == 0x03 || (request[0] == 0x04 && asked.Equals(name, StringComparison.OrdinalIgnoreCase))))
                    browser.Send(response, response.Length, remote);
            }
        }
    }

    /// <summary>One client connection: pre-login, login, then SQL batches and RPC calls.</summary>
    internal class TdsSession
    {
        const int PACKET_SIZE = 4096;
        static readonly byte[] s_collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient m_client;
        private readonly NetworkStream m_stream;
        private readonly Instance m_instance;
        private string m_database = "master";

        public TdsSession(TcpClient client, Instance instance)
        {
            m_client = client;
            m_stream = client.GetStream();
            m_instance = instance;
        }

        public void Run()
        {
            using (m_client)
            {
                try
                {
                    byte type;
                    byte[] data;
                    while ((data = ReadMessage(out type)) != null)
                    {
                        if (type == 0x12)
                            SendPreLogin();
                        else if (type == 0x10 && !Login(data))
                            return;
                        else if (type == 0x01)
                            RunBatch(data);
                        else if (type == 0x03)
                            Rpc(data);
                        else if (type == 0x06)
                            Send(new TokenWriter().Done(0xFD, 0x20, 0));
                    }
                }
                catch (Exception ex)
                {
                    // A broken connection or a request that the stand-in can't read ends this
                    // connection only.
                    Console.Error.WriteLine(ex.Message);
                }
            }
        }

        #region Packets
        /// <summary>Reads the packets of one message up to the end-of-message status; null at end of stream.</summary>
        private byte[] ReadMessage(out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(header, 8))
                    return null;
                type = header[0];
                var payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(payload, payload.Length))
                    return null;
                message.Write(payload, 0, payload.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private bool ReadFully(byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
                if ((n = m_stream.Read(buffer, read, count - read)) == 0)
                    return false;
            return true;
        }

        /// <summary>Sends the tokens as one tabular result message.</summary>
        private void Send(TokenWriter tokens)
        {
            Send(0x04, tokens.ToArray());
        }

        private void Send(byte type, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PACKET_SIZE - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                var packet = new byte[length + 8];
                packet[0] = type;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, length);
                m_stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < data.Length);
        }
        #endregion

        #region Login
        /// <summary>Answers with the version, no encryption, the instance accepted and no MARS.</summary>
        private void SendPreLogin()
        {
            // The answer always declines encryption, so the connection is never encrypted, unlike
            // SQL Server, which can offer or require TLS.
            byte[] options = { 0x00, 0x02, 0x03, 0x04 };
            byte[][] values = { new byte[] { 14, 0, 0x03, 0xE8, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[] { 0x00 } };
            var data = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                data.Write(new[] { options[i], (byte)(offset >> 8), (byte)offset, (byte)0, (byte)values[i].Length }, 0, 5);
                offset += values[i].Length;
            }
            data.WriteByte(0xFF);
            foreach (var value in values)
                data.Write(value, 0, value.Length);
            Send(0x04, data.ToArray());
        }

        /// <summary>Accepts a SQL login to an existing database; Windows authentication is refused.</summary>
        private bool Login(byte[] data)
        {
            var tokens = new TokenWriter();
            string database = LoginString(data, 68);
            string found = database.Length > 0 ? m_instance.FindDatabase(database) : "master";
            // Integrated logins are refused here, though SQL Server accepts them; a SQL login gets
            // in with any user name and password, since neither is read.
            if ((data[25] & 0x80) != 0)
                tokens.Message(0xAA, 18452, 1, 14, "Login failed. Windows authentication is not available on this SQL Server stand-in; use a SQL Server login.", m_instance.Name);
            else if (found == null)
                tokens.Message(0xAA, 4060, 1, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", database), m_instance.Name);
            else
            {
                m_database = found;
                tokens.EnvChange(1, m_database, "master");
                tokens.Byte(0xE3).UShort(3 + s_collation.Length).Byte(7).Byte((byte)s_collation.Length).Bytes(s_collation).Byte(0);
                var progName = "Microsoft SQL Server";
                tokens.Byte(0xAD).UShort(10 + progName.Length * 2).Byte(1).Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 })
                    .BVarChar(progName).Bytes(new byte[] { 14, 0, 0x03, 0xE8 });
                // The packet size is fixed at 4096 whatever the login asks for, whereas SQL Server
                // normally uses the size that the client requests.
                tokens.EnvChange(4, PACKET_SIZE.ToString(), PACKET_SIZE.ToString());
                Send(tokens.Done(0xFD, 0, 0));
                return true;
            }
            Send(tokens.Done(0xFD, 0x02, 0));
            return false;
        }

        private static string LoginString(byte[] data, int position)
        {
            int offset = BitConverter.ToUInt16(data, position);
            int length = BitConverter.ToUInt16(data, position + 2);
            return Encoding.Unicode.GetString(data, offset, length * 2);
        }
        #endregion

        #region Requests
        private static int SkipAllHeaders(byte[] data)
        {
            // The headers are skipped unread, so anything in them, such as a transaction
            // descriptor, has no effect here.
            return (int)BitConverter.ToUInt32(data, 0);
        }

        /// <summary>Runs a SQL batch: its text follows the headers.</summary>
        private void RunBatch(byte[] data)
        {
            int start = SkipAllHeaders(data);
            Execute(Encoding.Unicode.GetString(data, start, data.Length - start), null, false);
        }

        /// <summary>Runs sp_executesql: the statement, its declarations, then the named parameter values.</summary>
        private void Rpc(byte[] data)
        {
            var reader = new BinaryReader(new MemoryStream(data));
            reader.BaseStream.Position = SkipAllHeaders(data);
            int nameLength = reader.ReadUInt16();
            string procedure = nameLength == 0xFFFF
                ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "?")
                : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
            reader.ReadUInt16();
            var values = new List<KeyValuePair<string, object>>();
            while (reader.BaseStream.Position < data.Length)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(reader)));
            }
            // Only sp_executesql runs; any other procedure gets error 2812 here, where SQL Server
            // would run it, and a procedure given by id is known only for the id that this code
            // maps to sp_executesql.
            if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count < 1)
            {
                Send(new TokenWriter().Message(0xAA, 2812, 62, 16, string.Format("Could not find stored procedure '{0}'.", procedure), m_instance.Name).Done(0xFE, 0x02, 0));
                return;
            }
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // The declarations (the second value) are never read, so values are taken by name
            // without the check against declared parameters that sp_executesql makes on SQL
            // Server.
            for (int i = 2; i < values.Count; i++)
                parameters[values[i].Key] = values[i].Value;
            Execute((string)values[0].Value, parameters, true);
        }

        /// <summary>Reads the TYPE_INFO and value of a parameter: Unicode or ANSI text, or an integer.</summary>
        private static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            if (type == 0x26)
            {
                reader.ReadByte();
                int length = reader.ReadByte();
                var bytes = reader.ReadBytes(length);
                return length == 0 ? null : (object)(length == 8 ? BitConverter.ToInt64(bytes, 0) : length == 4 ? BitConverter.ToInt32(bytes, 0) : length == 2 ? BitConverter.ToInt16(bytes, 0) : bytes[0]);
            }
            // Only integer and character parameters are read; any other type throws
            // NotSupportedException, which ends the connection instead of giving a statement error
            // as SQL Server would.
            if (type != 0xE7 && type != 0xEF && type != 0xA7 && type != 0xAF)
                throw new NotSupportedException("Parameter type 0x" + type.ToString("X2"));
            var encoding = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.Default;
            int maxLength = reader.ReadUInt16();
            reader.ReadBytes(5);
            if (maxLength != 0xFFFF)
            {
                int length = reader.ReadUInt16();
                return length == 0xFFFF ? null : encoding.GetString(reader.ReadBytes(length));
            }
            if (reader.ReadUInt64() == ulong.MaxValue)
                return null;
            var text = new MemoryStream();
            for (int chunk; (chunk = reader.ReadInt32()) != 0; )
                text.Write(reader.ReadBytes(chunk), 0, chunk);
            return encoding.GetString(text.ToArray());
        }

        private void Execute(string text, Dictionary<string, object> parameters, bool rpc)
        {
            var tokens = new TokenWriter();
            var batch = new Batch(m_instance, m_database, parameters, tokens, rpc);
            batch.Run(text);
            m_database = batch.Database;
            if (rpc)
                tokens.Byte(0x79).Int(0).Done(0xFE, 0, 0);
            else
                tokens.Done(0xFD, 0, 0);
            Send(tokens);
        }
        #endregion
    }

    /// <summary>Writes TDS tokens, little-endian.</summary>
    internal class TokenWriter
    {
        private readonly MemoryStream m_stream = new MemoryStream();

        public byte[] ToArray()
        {
            return m_stream.ToArray();
        }

        public TokenWriter Byte(byte value)
        {
            m_stream.WriteByte(value);
            return this;
        }

        public TokenWriter Bytes(byte[] value)
        {
            m_stream.Write(value, 0, value.Length);
            return this;
        }

        public TokenWriter UShort(int value)
        {
            return Bytes(BitConverter.GetBytes((ushort)value));
        }

        public TokenWriter Int(int value)
        {
            return Bytes(BitConverter.GetBytes(value));
        }

        public TokenWriter BVarChar(string value)
        {
            return Byte((byte)value.Length).Bytes(Encoding.Unicode.GetBytes(value));
        }

        public TokenWriter EnvChange(byte type, string newValue, string oldValue)
        {
            return Byte(0xE3).UShort(3 + (newValue.Length + oldValue.Length) * 2).Byte(type).BVarChar(newValue).BVarChar(oldValue);
        }

        /// <summary>An ERROR (0xAA) or INFO (0xAB) token.</summary>
        public TokenWriter Message(byte token, int number, byte state, byte level, string text, string server)
        {
            int length = 4 + 1 + 1 + 2 + text.Length * 2 + 1 + server.Length * 2 + 1 + 4;
            return Byte(token).UShort(length).Int(number).Byte(state).Byte(level)
                .UShort(text.Length).Bytes(Encoding.Unicode.GetBytes(text)).BVarChar(server).BVarChar(string.Empty).Int(1);
        }

        /// <summary>A DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF) token.</summary>
        public TokenWriter Done(byte token, int status, long rowCount)
        {
            return Byte(token).UShort(status).UShort(0).Bytes(BitConverter.GetBytes(rowCount));
        }

        /// <summary>A result set: int columns for int values, nvarchar(4000) for the others.</summary>
        public TokenWriter Rows(string[] columns, List<object[]> rows)
        {
            Byte(0x81).UShort(columns.Length);
            for (int i = 0; i < columns.Length; i++)
            {
                Int(0).UShort(0x01);
                // The column type comes from the first row only, so a result with no rows sends
                // every column as nvarchar.
                if (rows.Count > 0 && rows[0][i] is int)
                    Byte(0x26).Byte(4);
                else
                    Byte(0xE7).UShort(8000).Bytes(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                BVarChar(columns[i]);
            }
            foreach (var row in rows)
            {
                Byte(0xD1);
                foreach (var value in row)
                {
                    if (value is int)
                        Byte(4).Int((int)value);
                    else if (value == null)
                        UShort(0xFFFF);
                    else
                        UShort(((string)value).Length * 2).Bytes(Encoding.Unicode.GetBytes((string)value));
                }
            }
            return this;
        }
    }
}
