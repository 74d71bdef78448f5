// Stand-in for Microsoft SQL Server, which can't be had here: a plain TDS 7.4 server on
// 127.0.0.1 that speaks just enough of the protocol for System.Data.SqlClient (no encryption,
// SQL logins with any user and password) and runs what it is sent through Engine.cs, which keeps
// the schema of each database in memory. Start: mono SqlServer.exe <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Updater.Database.Stubs.SqlServer
{
    public static class Program
    {
        const int PacketSize = 4096;

        public static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine($"Listening on 127.0.0.1,{args[0]}");
            var engine = new Engine();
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
                Engine.Database database = null;
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = Read(stream, out type)) != null)
                    {
                        var reply = new TdsWriter();
                        // Only pre-login, login and SQL batch packets are acted on; any other
                        // type, such as an RPC request, gets a bare DONE, whereas SQL Server would
                        // run the request.
                        if (type == 0x12) reply.PreLogin();
                        else if (type == 0x10) database = Login(engine, message, reply);
                        else if (type == 0x01)
                        {
                            // ALL_HEADERS comes first; its first four bytes give its whole length.
                            string sql = Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0));
                            if (!engine.Execute(database, sql, reply)) return;
                        }
                        else reply.Done(type == 0x06 ? 0x20 : 0, 0, 0);
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException) { }
            }
        }

        static Engine.Database Login(Engine engine, byte[] login, TdsWriter reply)
        {
            // LOGIN7: the database name's offset and length (in characters) stand at bytes 68 and 70.
            string name = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), 2 * BitConverter.ToUInt16(login, 70));
            if (name == "") name = "master";
            Engine.Database database = engine.Find(name);
            if (database == null)
            {
                reply.Error(4060, 11, $"Cannot open database \"{name}\" requested by the login. The login failed.");
                reply.Done(0x02, 0, 0);
                return null;
            }
            reply.EnvChange(1, name, "master");
            // The packet size is fixed at 4096 whatever the login asked for, whereas SQL Server
            // agrees to the client's requested size within its limits.
            reply.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
            reply.LoginAck();
            reply.Done(0, 0, 0);
            return database;
        }

        static byte[] Read(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!Fill(stream, header)) return null;
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Fill(stream, body)) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 1) == 1) return message.ToArray();
            }
        }

        static bool Fill(Stream stream, byte[] buffer)
        {
            for (int done = 0, n; done < buffer.Length; done += n)
                if ((n = stream.Read(buffer, done, buffer.Length - done)) == 0) return false;
            return true;
        }

        static void Send(Stream stream, byte[] data)
        {
            byte id = 1;
            for (int offset = 0; offset < data.Length || offset == 0; offset += PacketSize - 8, id++)
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + length >= data.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                // Bytes 4 and 5, the SPID, stay zero in every packet, whereas SQL Server sends the
                // session's id there.
                packet[6] = id;
                Array.Copy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                if (last) break;
            }
        }
    }

    /// <summary>
    /// Writes the tokens of one tabular result message.
    /// </summary>
    public class TdsWriter
    {
        readonly MemoryStream buffer = new MemoryStream();
        readonly BinaryWriter w;
        // Latin1_General, case-insensitive, sort id 52: code page 1252.
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public TdsWriter() { w = new BinaryWriter(buffer); }

        public byte[] ToArray() => buffer.ToArray();

        public void PreLogin()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT and MARS: each a token, a big-endian
            // offset and length, then the terminator and the data.
            w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
                15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
        }

        public void LoginAck()
        {
            // The login acknowledgement names a fixed program and version instead of SQL Server's
            // own product name and build.
            string program = "SqlServerStandIn";
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + 2 * program.Length + 4));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            BVarChar(program);
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        }

        public void EnvChange(byte type, string value, string old)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + 2 * (value.Length + old.Length)));
            w.Write(type);
            BVarChar(value);
            BVarChar(old);
        }

        public void Error(int number, byte severity, string message)
        {
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * "SqlServer".Length + 1 + 4));
            w.Write(number);
            w.Write((byte)1);
            w.Write(severity);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            BVarChar("SqlServer");
            BVarChar("");
            w.Write(1);
        }

        public void Done(int status, int command, long count)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)command);
            w.Write(count);
        }

        /// <summary>
        /// Sends one result set; a column's type is 'b' (bit), 'i' (int) or 's' (nvarchar).
        /// </summary>
        public void Rows(string[] names, char[] types, List<object[]> rows)
        {
            w.Write((byte)0x81);
            w.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                w.Write(0);
                w.Write((ushort)1);
                if (types[i] == 's') { w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); }
                else w.Write(types[i] == 'b' ? new byte[] { 0x68, 1 } : new byte[] { 0x26, 4 });
                BVarChar(names[i]);
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    if (types[i] == 's')
                    {
                        byte[] text = row[i] == null ? null : Encoding.Unicode.GetBytes(row[i].ToString());
                        w.Write((ushort)(text?.Length ?? 0xFFFF));
                        if (text != null) w.Write(text);
                    }
                    else if (row[i] == null) w.Write((byte)0);
                    else if (types[i] == 'b') w.Write(new byte[] { 1, (byte)((bool)row[i] ? 1 : 0) });
                    else { w.Write((byte)4); w.Write(Convert.ToInt32(row[i])); }
                }
            }
            Done(0x11, 0xC1, rows.Count);
        }

        void BVarChar(string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
