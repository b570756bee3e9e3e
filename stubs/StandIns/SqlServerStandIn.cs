// Stand-in for SQL Server: speaks enough of the TDS protocol for the stored-procedure calls that
// System.Data.SqlClient makes, answers each with an empty result and records it as a JSON line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace StandIns
{
    class SqlServerStandIn
    {
        // The server's default collation, LCID 0x0409 with sort id 52: code page 1252.
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly Encoding CodePage = Encoding.GetEncoding(1252);
        const byte PreLogin = 0x12, Login = 0x10, Rpc = 3, VarChar = 0xA7;

        readonly string callsFile;

        public SqlServerStandIn(string callsFile)
        {
            this.callsFile = callsFile;
        }

        public void Start()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 14330);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter writer = new BinaryWriter(reply);
                    if (type == PreLogin)
                    {
                        // VERSION at offset 11, ENCRYPTION at 17 (2: not supported, so no TLS follows).
                        writer.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                    }
                    else if (type == Login)
                    {
                        // SQL Server checks the login before it acknowledges it; this stub reads
                        // nothing of the login packet and acknowledges any credentials.
                        byte[] name = Encoding.Unicode.GetBytes("StandIn");
                        writer.Write((byte)0xAD); // LOGINACK, TDS 7.4
                        writer.Write((ushort)(10 + name.Length));
                        writer.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
                        writer.Write(name);
                        writer.Write(new byte[] { 16, 0, 0, 0 });
                        writer.Write((byte)0xE3); // ENVCHANGE: SQL collation
                        writer.Write((ushort)8);
                        writer.Write(new byte[] { 7, 5 });
                        writer.Write(Collation);
                        writer.Write((byte)0);
                        WriteDone(writer, 0xFD, 0);
                    }
                    else
                    {
                        try
                        {
                            // SQL Server also runs SQL batches and other request types, but here
                            // anything other than an RPC request gets an error token and no work
                            // is done.
                            if (type != Rpc)
                                throw new NotSupportedException("The SQL Server stand-in runs stored-procedure calls only.");
                            // Where SQL Server would run the procedure and return its result sets
                            // and status, this stub only records the call and answers with status
                            // 0 and no rows.
                            Record(message);
                            writer.Write((byte)0x79); // RETURNSTATUS 0
                            writer.Write(0);
                            WriteDone(writer, 0xFE, 0);
                        }
                        catch (Exception ex)
                        {
                            WriteError(writer, ex.Message);
                            WriteDone(writer, 0xFD, 2);
                        }
                    }
                    WritePacket(stream, reply.ToArray());
                }
            }
        }

        /// <summary>Reads the packets of one message and joins their data; null at the end of the stream.</summary>
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (!ReadFully(stream, header))
                {
                    type = 0;
                    return null;
                }
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, data))
                    throw new IOException("Connection closed inside a packet.");
                message.Write(data, 0, data.Length);
            } while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        static bool ReadFully(Stream stream, byte[] buffer)
        {
            int read = 0, count;
            while (read < buffer.Length && (count = stream.Read(buffer, read, buffer.Length - read)) > 0)
                read += count;
            return read == buffer.Length;
        }

        static void WritePacket(Stream stream, byte[] data)
        {
            int length = data.Length + 8;
            stream.Write(new byte[] { 4, 1, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, 0, 8);
            stream.Write(data, 0, data.Length);
        }

        static void WriteDone(BinaryWriter writer, byte token, ushort status)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(0L);
        }

        static void WriteError(BinaryWriter writer, string text)
        {
            byte[] message = Encoding.Unicode.GetBytes(text), server = Encoding.Unicode.GetBytes("StandIn");
            writer.Write((byte)0xAA);
            writer.Write((ushort)(14 + message.Length + server.Length));
            writer.Write(50000);
            writer.Write(new byte[] { 1, 16 }); // state, severity
            writer.Write((ushort)text.Length);
            writer.Write(message);
            writer.Write((byte)(server.Length / 2));
            writer.Write(server);
            writer.Write((byte)0); // no procedure name
            writer.Write(0); // line number
        }

        /// <summary>Reads the procedure name and VarChar parameters of an RPC request and appends them to the calls file.</summary>
        void Record(byte[] message)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(message));
            reader.ReadBytes(reader.ReadInt32() - 4); // ALL_HEADERS
            int nameLength = reader.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? "#" + reader.ReadUInt16() : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
            reader.ReadUInt16(); // option flags
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            while (reader.BaseStream.Position < message.Length)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte(); // status flags
                // SQL Server accepts parameters of every type, but here a parameter of any other
                // type fails the whole call.
                if (reader.ReadByte() != VarChar)
                    throw new NotSupportedException("The SQL Server stand-in takes VarChar parameters only.");
                int maxLength = reader.ReadUInt16();
                reader.ReadBytes(5); // collation
                byte[] value = maxLength == 0xFFFF ? ReadPlp(reader) : ReadShort(reader);
                parameters[name] = value == null ? null : CodePage.GetString(value);
            }
            string line = JsonConvert.SerializeObject(new { procedure, parameters });
            lock (this)
                File.AppendAllText(this.callsFile, line + Environment.NewLine);
            Console.WriteLine(line);
        }

        static byte[] ReadShort(BinaryReader reader)
        {
            int length = reader.ReadUInt16();
            return length == 0xFFFF ? null : reader.ReadBytes(length);
        }

        /// <summary>A varchar(max) value: total length, then chunks until one of length zero.</summary>
        static byte[] ReadPlp(BinaryReader reader)
        {
            if (reader.ReadUInt64() == ulong.MaxValue)
                return null;
            MemoryStream value = new MemoryStream();
            for (int length; (length = reader.ReadInt32()) != 0; )
                value.Write(reader.ReadBytes(length), 0, length);
            return value.ToArray();
        }
    }
}
