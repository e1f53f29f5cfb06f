// Stand-in for SQL Server's network side: the SQL Browser (UDP 1434) and the TDS protocol over TCP,
// just enough for System.Data.SqlClient under Mono to log in as sa and run statements. It serves
// the project's tests and start; statements are executed by Engine. It is not SQL Server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStub
{
    // One named instance served by the stand-in.
    public class Instance
    {
        public string Name;       // compared case-insensitively
        public string Password;   // the sa password this instance accepts
        public Engine Engine;
        public int Port;          // set by Server when it starts listening
    }

    // Per-connection state, handed to the engine.
    public class Session
    {
        public string Database = "master";   // the engine changes it on USE
    }

    // Result of one statement: Columns == null means no result set (only a row count).
    public class Result
    {
        public string[] Columns;
        public List<string[]> Rows = new List<string[]>();   // null element = NULL
        public long RowCount;
    }

    // An error that the server sends as an ERROR token (SqlClient throws SqlException with it).
    public class SqlServerError : Exception
    {
        public int Number;
        public byte Class;

        public SqlServerError(int number, byte errorClass, string message) : base(message)
        {
            Number = number;
            Class = errorClass;
        }
    }

    // Serves the instances on 127.0.0.1 only, until disposed.
    public sealed class Server : IDisposable
    {
        // LCID 0x0409, SQL_Latin1_General_CP1_CI_AS. Sent at login, where without it the client fails
        // on every command with string parameters, and with every column.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        // PRELOGIN answer: VERSION 10.50.1600 and ENCRYPTION 0x02 (not supported), so no TLS.
        private static readonly byte[] PreLogin = { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x0A, 0x32, 0x06, 0x40, 0x00, 0x00, 0x02 };

        private readonly List<Instance> instances;
        // The Browser socket, the listeners and the open connections: Dispose closes them all.
        private readonly List<Socket> sockets = new List<Socket>();
        private readonly Thread browser;
        private bool disposed;

        public Server(IEnumerable<Instance> instances)
        {
            this.instances = new List<Instance>(instances);
            // No SO_REUSEADDR: a Server left undisposed should make the next one fail, not share 1434.
            Socket udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            udp.Bind(new IPEndPoint(IPAddress.Loopback, 1434));
            sockets.Add(udp);
            foreach (Instance instance in this.instances)
            {
                Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                listener.Listen(16);
                instance.Port = ((IPEndPoint)listener.LocalEndPoint).Port;
                sockets.Add(listener);
                Start(() => Accept(listener, instance));
            }
            browser = Start(() => Browse(udp));
        }

        public void Dispose()
        {
            lock (sockets)
            {
                disposed = true;
                sockets.ForEach(socket => socket.Close());
                sockets.Clear();
            }
            // Once the Browser thread has left its receive, port 1434 is surely free for the next Server.
            browser.Join(2000);
        }

        private static Thread Start(ThreadStart work)
        {
            Thread thread = new Thread(work) { IsBackground = true };
            thread.Start();
            return thread;
        }

        // SQL Browser: 0x04 + instance name + 0x00 asks for the instance's TCP port.
        private void Browse(Socket udp)
        {
            byte[] request = new byte[1024];
            while (!disposed)
            {
                try
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int length = udp.ReceiveFrom(request, ref from);
                    string name = length > 1 && request[0] == 0x04 ? Encoding.ASCII.GetString(request, 1, length - 1).TrimEnd('\0') : null;
                    Instance instance = instances.Find(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (instance != null)
                    {
                        // 0x05, 2-byte length, then the text; the client takes only the port from it.
                        byte[] reply = Encoding.ASCII.GetBytes("\u0005..ServerName;" + Environment.MachineName + ";InstanceName;" + instance.Name
                            + ";IsClustered;No;Version;10.50.1600.1;tcp;" + instance.Port + ";;");
                        reply[1] = (byte)(reply.Length - 3);
                        reply[2] = (byte)((reply.Length - 3) >> 8);
                        udp.SendTo(reply, from);
                    }
                }
                catch (Exception)
                {
                    // Closed by Dispose (the loop ends) or a stray datagram error (keep serving).
                }
            }
        }

        private void Accept(Socket listener, Instance instance)
        {
            try
            {
                while (true)
                {
                    Socket client = listener.Accept();
                    lock (sockets)
                    {
                        sockets.Add(client);
                        if (disposed)
                        {
                            client.Close();   // Dispose ran while Accept returned
                        }
                    }
                    Start(() => Serve(client, instance));
                }
            }
            catch (Exception)
            {
                // The listener was closed by Dispose.
            }
        }

        private void Serve(Socket client, Instance instance)
        {
            Session session = new Session();
            try
            {
                // Replies of several packets must not wait for the client's delayed ACK.
                client.NoDelay = true;
                NetworkStream stream = new NetworkStream(client);
                BinaryReader input = new BinaryReader(stream);
                for (bool open = true; open; )
                {
                    // A message is the payloads of packets up to the one with the end-of-message bit. At
                    // the end of the stream the header is empty and indexing it ends the connection.
                    MemoryStream message = new MemoryStream();
                    byte[] first = null, header;
                    do
                    {
                        header = input.ReadBytes(8);
                        first = first ?? header;
                        byte[] payload = input.ReadBytes(((header[2] << 8) | header[3]) - 8);
                        message.Write(payload, 0, payload.Length);
                    }
                    while ((header[1] & 0x01) == 0);
                    // A pooled connection handed out again comes with "reset connection".
                    if ((first[1] & 0x08) != 0)
                    {
                        session.Database = "master";
                    }
                    BinaryWriter reply = new BinaryWriter(new MemoryStream());
                    switch (first[0])
                    {
                        case 0x12:
                            reply.Write(PreLogin);
                            break;
                        case 0x10:
                            open = Login(message.ToArray(), instance, reply);
                            break;
                        case 0x01:
                        case 0x03:
                            Run(message.ToArray(), first[0] == 0x03, instance, session, reply);
                            break;
                        case 0x06:
                            Done(reply, 0xFD, 0x20, 0);   // attention acknowledged
                            break;
                    }
                    Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
                }
            }
            catch (Exception)
            {
                // The client went away or Dispose closed the socket.
            }
            finally
            {
                lock (sockets)
                {
                    sockets.Remove(client);
                }
                client.Close();
            }
        }

        // LOGIN7: only sa with the instance's password gets in.
        private static bool Login(byte[] message, Instance instance, BinaryWriter reply)
        {
            string user = LoginField(message, 40, false);
            if (!string.Equals(user, "sa", StringComparison.OrdinalIgnoreCase) || LoginField(message, 44, true) != instance.Password)
            {
                Error(reply, 18456, 14, "Login failed for user '" + user + "'.", instance.Name);
                Done(reply, 0xFD, 0x02, 0);
                return false;
            }
            EnvChange(reply, "master", "master");
            reply.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 });   // ENVCHANGE collation
            reply.Write(Collation);
            reply.Write((byte)0);
            // LOGINACK: SQL interface, TDS 7.4, program name, version 10.50.1600.
            const string program = "Microsoft SQL Server";
            reply.Write(new byte[] { 0xAD, (byte)(10 + 2 * program.Length), 0x00, 0x01, 0x74, 0x00, 0x00, 0x04 });
            Text(reply, program);
            reply.Write(new byte[] { 0x0A, 0x32, 0x06, 0x40 });
            Done(reply, 0xFD, 0, 0);
            return true;
        }

        // A LOGIN7 field whose offset and length in characters stand at the given place.
        private static string LoginField(byte[] message, int at, bool password)
        {
            byte[] bytes = new byte[BitConverter.ToUInt16(message, at + 2) * 2];
            Array.Copy(message, BitConverter.ToUInt16(message, at), bytes, 0, bytes.Length);
            // The password travels with its nibbles swapped and XORed with 0xA5.
            return Encoding.Unicode.GetString(password ? bytes.Select(b => (byte)(((b ^ 0xA5) << 4) | ((b ^ 0xA5) >> 4))).ToArray() : bytes);
        }

        // Runs an SQL batch or an sp_executesql RPC and writes its result set or row count, or the
        // error that reading or executing it raised.
        private static void Run(byte[] message, bool rpc, Instance instance, Session session, BinaryWriter reply)
        {
            try
            {
                BinaryReader input = new BinaryReader(new MemoryStream(message));
                input.ReadBytes(input.ReadInt32() - 4);   // ALL_HEADERS, led by its own length
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                string sql = rpc ? ReadRpc(input, parameters) : Encoding.Unicode.GetString(input.ReadBytes(message.Length));
                string database = session.Database;
                Result result = instance.Engine.Execute(session, sql, parameters);
                if (session.Database != database)
                {
                    EnvChange(reply, session.Database, database);   // as USE does, so SqlConnection.Database follows
                }
                if (result.Columns != null)
                {
                    reply.Write((byte)0x81);   // COLMETADATA: every column a nullable NVARCHAR(4000)
                    reply.Write((ushort)result.Columns.Length);
                    foreach (string column in result.Columns)
                    {
                        reply.Write(new byte[] { 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0xE7, 0x40, 0x1F });
                        reply.Write(Collation);
                        Text(reply, column);
                    }
                    foreach (string[] row in result.Rows)
                    {
                        reply.Write((byte)0xD1);
                        for (int i = 0; i < result.Columns.Length; i++)
                        {
                            reply.Write(row[i] == null ? (ushort)0xFFFF : (ushort)(row[i].Length * 2));
                            reply.Write(Encoding.Unicode.GetBytes(row[i] ?? ""));
                        }
                    }
                }
                Done(reply, rpc ? (byte)0xFF : (byte)0xFD, (ushort)(rpc ? 0x11 : 0x10), result.Columns != null ? result.Rows.Count : result.RowCount);
                if (rpc)
                {
                    reply.Write(new byte[] { 0x79, 0x00, 0x00, 0x00, 0x00 });   // RETURNSTATUS 0
                    Done(reply, 0xFE, 0, 0);
                }
            }
            catch (Exception e)
            {
                // Drop whatever part of the answer was written before the failure.
                reply.BaseStream.SetLength(0);
                SqlServerError error = e as SqlServerError ?? new SqlServerError(50000, 16, e.Message);
                Error(reply, error.Number, error.Class, error.Message, instance.Name);
                Done(reply, rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0);
            }
        }

        // sp_executesql: the statement, the declarations, then the values. Returns the statement.
        private static string ReadRpc(BinaryReader input, Dictionary<string, string> parameters)
        {
            int nameLength = input.ReadUInt16();
            string procedure = nameLength != 0xFFFF ? Encoding.Unicode.GetString(input.ReadBytes(2 * nameLength))
                : input.ReadUInt16() == 10 ? "sp_executesql" : "";
            if (!string.Equals(procedure, "sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                throw new SqlServerError(50000, 16, "Only sp_executesql is supported.");
            }
            input.ReadUInt16();   // option flags
            string sql = null;
            for (int i = 0; input.BaseStream.Position < input.BaseStream.Length; i++)
            {
                string name = Encoding.Unicode.GetString(input.ReadBytes(2 * input.ReadByte()));
                input.ReadByte();   // status flags
                string value = ReadValue(input);
                sql = i == 0 ? value : sql;
                if (i > 1)
                {
                    parameters[name] = value;
                }
            }
            return sql;
        }

        // NVARCHAR with a 2-byte length (0xFFFF = NULL) or, as nvarchar(max), in PLP chunks; or NTEXT,
        // which is how the client sends a statement longer than 4000 characters.
        private static string ReadValue(BinaryReader input)
        {
            byte type = input.ReadByte();
            if (type != 0xE7 && type != 0x63)
            {
                throw new SqlServerError(50000, 16, string.Format("Parameter type 0x{0:X2} is not supported.", type));
            }
            int maxLength = type == 0x63 ? input.ReadInt32() : input.ReadUInt16();
            input.ReadBytes(Collation.Length);
            if (type == 0x63 || maxLength != 0xFFFF)
            {
                int length = type == 0x63 ? input.ReadInt32() : input.ReadInt16();
                return length == -1 ? null : Encoding.Unicode.GetString(input.ReadBytes(length));
            }
            long total = input.ReadInt64();   // -1 = NULL
            MemoryStream bytes = new MemoryStream();
            for (int chunk; total != -1 && (chunk = input.ReadInt32()) != 0; )
            {
                bytes.Write(input.ReadBytes(chunk), 0, chunk);
            }
            return total == -1 ? null : Encoding.Unicode.GetString(bytes.ToArray());
        }

        // Sends a reply as tabular-result packets of at most 4096 bytes, end-of-message on the last.
        private static void Send(Stream stream, byte[] data)
        {
            for (int at = 0, id = 1; at < data.Length; at += 4088, id++)
            {
                // Header: type, status, length (big-endian), SPID, packet id, window.
                int size = Math.Min(4088, data.Length - at);
                byte[] packet = new byte[] { 0x04, (byte)(at + size == data.Length ? 0x01 : 0x00), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, (byte)id, 0 }
                    .Concat(new ArraySegment<byte>(data, at, size)).ToArray();
                stream.Write(packet, 0, packet.Length);
            }
        }

        // B_VARCHAR: 1-byte length in characters, then UTF-16.
        private static void Text(BinaryWriter reply, string text)
        {
            reply.Write((byte)text.Length);
            reply.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void EnvChange(BinaryWriter reply, string database, string old)
        {
            reply.Write((byte)0xE3);
            reply.Write((ushort)(3 + 2 * (database.Length + old.Length)));
            reply.Write((byte)1);   // database
            Text(reply, database);
            Text(reply, old);
        }

        private static void Done(BinaryWriter reply, byte token, ushort status, long rowCount)
        {
            reply.Write(new byte[] { token, (byte)status, (byte)(status >> 8), 0, 0 });   // current command 0
            reply.Write(rowCount);
        }

        private static void Error(BinaryWriter reply, int number, byte errorClass, string message, string server)
        {
            reply.Write((byte)0xAA);
            reply.Write((ushort)(15 + 2 * (message.Length + server.Length)));
            reply.Write(number);
            reply.Write(new byte[] { 1, errorClass });   // state, class
            reply.Write((ushort)message.Length);
            reply.Write(Encoding.Unicode.GetBytes(message));
            Text(reply, server);
            Text(reply, "");   // procedure
            reply.Write(1);   // line
        }
    }
}
