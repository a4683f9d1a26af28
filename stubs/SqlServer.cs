// Stand-in for SQL Server: speaks the part of TDS 7.4 that Mono's SqlClient uses (PRELOGIN without
// encryption, LOGIN7, RPC) and answers the stored procedure slt.pr_Profile_Asset_HasAccess from a
// grants file, a user id and a URL a line, read on each call. Anything else gets an error.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// The stub checks no LOGIN7 credentials and accepts every login, and it answers a single
    /// stored procedure from a text file where SQL Server would run the procedure's own query.
    /// </summary>
    public class SqlServer
    {
        private const string Procedure = "slt.pr_Profile_Asset_HasAccess";

        /// <summary>LCID 1033 with sort id 52, as SQL_Latin1_General_CP1_CI_AS.</summary>
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpListener listener;
        private readonly string grantsFile;

        public SqlServer(int port, string grantsFile)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.grantsFile = grantsFile;
        }

        /// <summary>
        /// Listens on the loopback port and serves each connection on a thread of its own.
        /// </summary>
        public void Run()
        {
            this.listener.Start();
            while (true)
            {
                var client = this.listener.AcceptTcpClient();
                new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    byte[] message;
                    while ((message = ReadMessage(stream, out byte type)) != null)
                    {
                        var reply = new MemoryStream();
                        var writer = new BinaryWriter(reply);
                        if (type == 0x12)
                        {
                            // VERSION at offset 11 (6 bytes), ENCRYPTION at 17 (1 byte): not supported.
                            writer.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 });
                        }
                        else if (type == 0x10)
                        {
                            // Every login gets the same reply: a collation change, a login
                            // acknowledgement and a final DONE, whatever user, password or
                            // database the client sent, where SQL Server would reject a wrong
                            // login.
                            writer.Write((byte)0xE3);
                            writer.Write((ushort)8);
                            writer.Write((byte)7);
                            writer.Write((byte)5);
                            writer.Write(Collation);
                            writer.Write((byte)0);
                            byte[] program = Encoding.Unicode.GetBytes("SqlServerStub");
                            writer.Write((byte)0xAD);
                            writer.Write((ushort)(10 + program.Length));
                            writer.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(program.Length / 2) });
                            writer.Write(program);
                            writer.Write(new byte[] { 15, 0, 0, 0 });
                            WriteDone(writer, 0xFD, 0);
                        }
                        else if (type == 0x03)
                        {
                            this.Rpc(new BinaryReader(new MemoryStream(message)), writer);
                        }
                        else
                        {
                            WriteError(writer, $"TDS message type 0x{type:X2} is not supported");
                        }
                        WritePacket(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        private void Rpc(BinaryReader reader, BinaryWriter writer)
        {
            reader.ReadBytes(reader.ReadInt32() - 4);
            int nameLength = reader.ReadUInt16();
            string name = nameLength == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
            reader.ReadUInt16();
            if (name != Procedure)
            {
                // WriteError always reports error number 50000 at severity 16, where SQL Server
                // reports a missing procedure as error 2812.
                WriteError(writer, $"Could not find stored procedure '{name}'.");
                return;
            }

            int? userId = null;
            string url = null;
            int ordinal = -1;
            for (int index = 0; reader.BaseStream.Position < reader.BaseStream.Length; index++)
            {
                string parameter = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte();
                byte type = reader.ReadByte();
                if (type == 0x26 || type == 0x68)
                {
                    reader.ReadByte();
                    byte[] value = reader.ReadBytes(reader.ReadByte());
                    if (parameter == "@UserId" && value.Length == 4)
                        userId = BitConverter.ToInt32(value, 0);
                    if (parameter == "@HasAccess")
                        ordinal = index;
                }
                else if (type == 0xE7)
                {
                    reader.ReadBytes(7);
                    int length = reader.ReadUInt16();
                    if (parameter == "@Url" && length != 0xFFFF)
                        url = Encoding.Unicode.GetString(reader.ReadBytes(length));
                }
                else
                {
                    WriteError(writer, $"Parameter '{parameter}' has type 0x{type:X2}, which is not supported");
                    return;
                }
            }
            if (userId == null || url == null || ordinal < 0)
            {
                WriteError(writer, $"Procedure '{Procedure}' expects @UserId, @Url and @HasAccess OUTPUT");
                return;
            }

            // The grants file is read again on every call, so a test can rewrite it between
            // requests and the next call sees the change.
            bool hasAccess = File.ReadLines(this.grantsFile)
                .Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Any(grant => grant.Length == 2 && grant[0] == userId.ToString() && grant[1] == url);
            byte[] returnName = Encoding.Unicode.GetBytes("@HasAccess");
            writer.Write((byte)0xAC);
            writer.Write((ushort)ordinal);
            writer.Write((byte)(returnName.Length / 2));
            writer.Write(returnName);
            writer.Write((byte)0x01);
            writer.Write(0u);
            writer.Write((ushort)0);
            writer.Write(new byte[] { 0x68, 1, 1, (byte)(hasAccess ? 1 : 0) });
            WriteDone(writer, 0xFE, 0);
        }

        private static void WriteError(BinaryWriter writer, string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            writer.Write((byte)0xAA);
            writer.Write((ushort)(14 + text.Length));
            writer.Write(50000);
            writer.Write(new byte[] { 1, 16 });
            writer.Write((ushort)message.Length);
            writer.Write(text);
            writer.Write(new byte[] { 0, 0, 0, 0, 0, 0 });
            WriteDone(writer, 0xFD, 0x02);
        }

        private static void WriteDone(BinaryWriter writer, byte token, ushort status)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(0UL);
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(stream, header))
                    return null;
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, body))
                    return null;
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            for (int read = 0, count; read < buffer.Length; read += count)
            {
                if ((count = stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            }
            return true;
        }

        private static void WritePacket(Stream stream, byte[] data)
        {
            int length = data.Length + 8;
            // Each reply goes out as a single packet marked end-of-message, however long it is,
            // where SQL Server splits replies at the negotiated packet size.
            stream.Write(new byte[] { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, 0, 8);
            stream.Write(data, 0, data.Length);
        }
    }
}
