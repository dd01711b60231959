// STAND-IN for SQL Server, which can't be had here: a console program that speaks as much TDS 7.4
// as SqlClient needs for SqlHelper's calls, without encryption (Encrypt=false), on 127.0.0.1 at the
// port of its first argument, over the SQLite database file of its second (Mono.Data.Sqlite).
// - SQL batches run as they are and are answered as result sets, or as the count of rows changed.
// - Stored procedures (RPC) run the SQL saved under their name in the same table as the OleDb
//   stand-in's saved queries, SavedQueries (Name TEXT PRIMARY KEY, Body TEXT), parameters bound by
//   name. The rule for output parameters: each one is answered with the column of its name (without
//   the @) in the first row of the body's last result set, or else with the value it was sent.
// - Data types: int, bigint, float, bit, datetime, varchar, nvarchar and null; an error is
//   answered as a TDS error, so SqlClient throws SqlException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    /// <summary>
    /// Accepts connections on a background thread and serves each one on its own thread with its
    /// own SQLite connection to the same file. Each message read from the socket gets exactly one
    /// message back, built in memory first and then split into packets. The session ends when the
    /// client closes the socket or sends a message type that Serve does not handle. Request parses
    /// a batch or an RPC call, Run turns each SQLite result set into rows through the type helpers
    /// below, and any exception becomes an error token instead of closing the connection.
    /// </summary>
    public class TdsServer
    {
        #region private fields

        private const int PACKET_SIZE = 4096;
        private static readonly DateTime dtBase = new DateTime(1900, 1, 1);
        /// <summary>SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, flags, sort id 52.</summary>
        private static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpListener listener;
        private readonly string strDatabase;

        #endregion

        #region entry point

        /// <summary>
        /// SqlServer.exe port database-file: serves until Enter is pressed.
        /// </summary>
        static void Main(string[] args)
        {
            TdsServer server = new TdsServer(int.Parse(args[0]), args[1]);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port + ". Press Enter to stop.");
            Console.ReadLine();
            server.Stop();
        }

        /// <summary>
        /// Starts listening; port 0 takes a free one.
        /// </summary>
        public TdsServer(int port, string strDatabaseFile)
        {
            strDatabase = strDatabaseFile;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Stop()
        {
            listener.Stop();
        }

        #endregion

        #region session

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (SqliteConnection database = new SqliteConnection("Data Source=" + strDatabase))
            {
                database.Open();
                byte type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    MemoryStream response = new MemoryStream();
                    BinaryWriter writer = new BinaryWriter(response);
                    switch (type)
                    {
                        case 0x12:
                            PreLogin(writer);
                            break;
                        case 0x10:
                            // The login message is never read, so any user name and password is
                            // accepted and the database is always reported as master. SQL Server
                            // checks the credentials and switches to the database the client asked
                            // for.
                            Login(writer);
                            break;
                        case 0x01:
                        case 0x03:
                            Request(database, type == 0x03, message, writer);
                            break;
                        case 0x06:
                            Done(writer, 0xFD, 0x20, 0, 0);
                            break;
                        default:
                            return;
                    }
                    WriteMessage(stream, response.ToArray());
                }
            }
        }

        /// <summary>
        /// Reads the packets of one message; null when the client has gone.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header))
                    return null;
                type = header[0];
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, data))
                    return null;
                message.Write(data, 0, data.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int offset = 0, read; offset < buffer.Length; offset += read)
            {
                read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read <= 0)
                    return false;
            }
            return true;
        }

        private static void WriteMessage(Stream stream, byte[] message)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PACKET_SIZE - 8, message.Length - offset);
                bool last = offset + length == message.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(message, offset, length);
                offset += length;
            } while (offset < message.Length);
        }

        private static void PreLogin(BinaryWriter writer)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT and MARS (off), offsets and lengths big-endian.
            writer.Write(new byte[]
            {
                0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
                15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00,
            });
        }

        private static void Login(BinaryWriter writer)
        {
            EnvChange(writer, 1, "master");
            writer.Write((byte)0xE3);
            writer.Write((ushort)8);
            writer.Write((byte)7);
            writer.Write((byte)5);
            writer.Write(collation);
            writer.Write((byte)0);
            EnvChange(writer, 4, PACKET_SIZE.ToString());

            string strProgram = "SqlServer stand-in";
            writer.Write((byte)0xAD);
            writer.Write((ushort)(10 + 2 * strProgram.Length));
            writer.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            BVarChar(writer, strProgram);
            writer.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            Done(writer, 0xFD, 0, 0, 0);
        }

        private static void EnvChange(BinaryWriter writer, byte type, string strValue)
        {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(3 + 4 * strValue.Length));
            writer.Write(type);
            BVarChar(writer, strValue);
            BVarChar(writer, strValue);
        }

        #endregion

        #region requests

        private sealed class Parameter
        {
            public string strName;
            public bool bOutput;
            public Type type;
            public object value;
        }

        /// <summary>
        /// Runs a SQL batch, or a stored procedure's saved SQL, and writes the answer.
        /// </summary>
        private static void Request(SqliteConnection database, bool bRpc, byte[] message, BinaryWriter writer)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            reader.BaseStream.Position = reader.ReadUInt32();
            string strSql;
            List<Parameter> parameters = new List<Parameter>();
            try
            {
                if (bRpc)
                {
                    ushort nameLength = reader.ReadUInt16();
                    if (nameLength == 0xFFFF)
                        throw new NotSupportedException("Procedure id " + reader.ReadUInt16() + " is not supported.");
                    string strProcedure = new string(reader.ReadChars(nameLength));
                    reader.ReadUInt16();
                    while (reader.BaseStream.Position < message.Length)
                    {
                        Parameter parameter = new Parameter { strName = new string(reader.ReadChars(reader.ReadByte())) };
                        parameter.bOutput = (reader.ReadByte() & 0x01) != 0;
                        parameter.value = ReadValue(reader, out parameter.type);
                        parameters.Add(parameter);
                    }
                    using (SqliteCommand command = new SqliteCommand("SELECT Body FROM SavedQueries WHERE Name = @Name", database))
                    {
                        command.Parameters.AddWithValue("@Name", strProcedure);
                        object body = command.ExecuteScalar();
                        if (body == null)
                            throw new InvalidOperationException("Could not find stored procedure '" + strProcedure + "'.");
                        strSql = body.ToString();
                    }
                }
                else
                    strSql = new string(reader.ReadChars((int)(message.Length - reader.BaseStream.Position) / 2));

                MemoryStream answer = new MemoryStream();
                BinaryWriter results = new BinaryWriter(answer);
                int recordsAffected = Run(database, strSql, parameters, results, bRpc ? (byte)0xFF : (byte)0xFD);
                writer.Write(answer.ToArray());
                if (bRpc)
                {
                    writer.Write((byte)0x79);
                    writer.Write(0);
                    for (int i = 0; i < parameters.Count; i++)
                    {
                        if (!parameters[i].bOutput)
                            continue;
                        writer.Write((byte)0xAC);
                        writer.Write((ushort)i);
                        BVarChar(writer, parameters[i].strName);
                        writer.Write((byte)0x01);
                        writer.Write(0);
                        writer.Write((ushort)0x0001);
                        WriteTypeInfo(writer, parameters[i].type);
                        WriteValue(writer, parameters[i].type, parameters[i].value);
                    }
                }
                Done(writer, bRpc ? (byte)0xFE : (byte)0xFD, (ushort)(recordsAffected >= 0 ? 0x10 : 0), 0, recordsAffected);
            }
            catch (Exception ex)
            {
                string strServer = "SqlServer stand-in";
                writer.Write((byte)0xAA);
                writer.Write((ushort)(14 + 2 * ex.Message.Length + 2 * strServer.Length));
                // Every error is sent with the same fixed number whatever caused it, with the
                // exception text as the message. SQL Server gives each kind of error its own
                // number.
                writer.Write(50000);
                writer.Write((byte)1);
                writer.Write((byte)16);
                writer.Write((ushort)ex.Message.Length);
                writer.Write(Encoding.Unicode.GetBytes(ex.Message));
                BVarChar(writer, strServer);
                BVarChar(writer, string.Empty);
                writer.Write(1);
                Done(writer, bRpc ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0);
            }
        }

        /// <summary>
        /// Runs the SQL, writes each result set, and fills the output parameters from the last one.
        /// </summary>
        /// <returns>Rows changed, or -1 when nothing was changed.</returns>
        private static int Run(SqliteConnection database, string strSql, List<Parameter> parameters, BinaryWriter writer, byte doneToken)
        {
            using (SqliteCommand command = new SqliteCommand(strSql, database))
            {
                foreach (Parameter parameter in parameters)
                    command.Parameters.AddWithValue(parameter.strName, parameter.value ?? DBNull.Value);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0)
                            continue;
                        List<object[]> rows = new List<object[]>();
                        while (reader.Read())
                        {
                            object[] values = new object[reader.FieldCount];
                            reader.GetValues(values);
                            rows.Add(values);
                        }

                        Type[] types = new Type[reader.FieldCount];
                        writer.Write((byte)0x81);
                        writer.Write((ushort)types.Length);
                        for (int i = 0; i < types.Length; i++)
                        {
                            // There are no declared column types here. Each column takes the wire
                            // type of its first non-null value, so a column that is empty or all
                            // null goes out as nvarchar. SQL Server sends the type declared for
                            // the column.
                            types[i] = typeof(string);
                            foreach (object[] row in rows)
                            {
                                if (row[i] != DBNull.Value)
                                {
                                    types[i] = WireType(row[i].GetType());
                                    break;
                                }
                            }
                            writer.Write(0);
                            writer.Write((ushort)0x0001);
                            WriteTypeInfo(writer, types[i]);
                            BVarChar(writer, reader.GetName(i));

                            foreach (Parameter parameter in parameters)
                            {
                                if (parameter.bOutput && rows.Count > 0 && string.Equals(parameter.strName.TrimStart('@'), reader.GetName(i), StringComparison.OrdinalIgnoreCase))
                                    parameter.value = rows[0][i] == DBNull.Value ? null : rows[0][i];
                            }
                        }
                        foreach (object[] row in rows)
                        {
                            writer.Write((byte)0xD1);
                            for (int i = 0; i < types.Length; i++)
                                WriteValue(writer, types[i], row[i]);
                        }
                        Done(writer, doneToken, 0x11, 0xC1, rows.Count);
                    } while (reader.NextResult());
                    return reader.RecordsAffected;
                }
            }
        }

        #endregion

        #region data types

        /// <summary>
        /// The type a value is sent as: int, bigint, float, bit, datetime or nvarchar.
        /// </summary>
        private static Type WireType(Type type)
        {
            if (type == typeof(byte) || type == typeof(short))
                return typeof(int);
            // A decimal value goes out as float, so SqlClient reads it back as a double. SQL
            // Server sends decimal with its precision and scale.
            if (type == typeof(float) || type == typeof(decimal))
                return typeof(double);
            if (type == typeof(int) || type == typeof(long) || type == typeof(double) || type == typeof(bool) || type == typeof(DateTime))
                return type;
            return typeof(string);
        }

        private static object ReadValue(BinaryReader reader, out Type type)
        {
            byte token = reader.ReadByte();
            if (token == 0xE7 || token == 0xA7)
            {
                Encoding encoding = token == 0xE7 ? Encoding.Unicode : Encoding.GetEncoding(1252);
                type = typeof(string);
                ushort maxLength = reader.ReadUInt16();
                reader.ReadBytes(5);
                if (maxLength != 0xFFFF)
                {
                    ushort length = reader.ReadUInt16();
                    return length == 0xFFFF ? null : encoding.GetString(reader.ReadBytes(length));
                }
                if (reader.ReadUInt64() == ulong.MaxValue)
                    return null;
                MemoryStream text = new MemoryStream();
                for (uint chunk = reader.ReadUInt32(); chunk > 0; chunk = reader.ReadUInt32())
                    text.Write(reader.ReadBytes((int)chunk), 0, (int)chunk);
                return encoding.GetString(text.ToArray());
            }

            byte size = reader.ReadByte();
            byte valueSize = reader.ReadByte();
            switch (token)
            {
                case 0x26:
                    type = size == 8 ? typeof(long) : typeof(int);
                    break;
                case 0x68:
                    type = typeof(bool);
                    break;
                case 0x6D:
                    type = typeof(double);
                    break;
                case 0x6F:
                    type = typeof(DateTime);
                    break;
                default:
                    throw new NotSupportedException("Data type 0x" + token.ToString("X2") + " is not supported.");
            }
            if (valueSize == 0)
                return null;
            byte[] data = reader.ReadBytes(valueSize);
            switch (token)
            {
                case 0x26:
                    return valueSize == 8 ? BitConverter.ToInt64(data, 0) : BitConverter.ToInt32(data, 0);
                case 0x68:
                    return data[0] != 0;
                case 0x6D:
                    return BitConverter.ToDouble(data, 0);
                default:
                    return dtBase.AddDays(BitConverter.ToInt32(data, 0)).AddMilliseconds(BitConverter.ToUInt32(data, 4) * 10 / 3.0);
            }
        }

        private static void WriteTypeInfo(BinaryWriter writer, Type type)
        {
            if (type == typeof(string))
            {
                writer.Write((byte)0xE7);
                writer.Write((ushort)0xFFFF);
                writer.Write(collation);
            }
            else if (type == typeof(int) || type == typeof(long))
                writer.Write(new byte[] { 0x26, (byte)(type == typeof(int) ? 4 : 8) });
            else if (type == typeof(double))
                writer.Write(new byte[] { 0x6D, 8 });
            else if (type == typeof(bool))
                writer.Write(new byte[] { 0x68, 1 });
            else
                writer.Write(new byte[] { 0x6F, 8 });
        }

        private static void WriteValue(BinaryWriter writer, Type type, object value)
        {
            if (value == null || value == DBNull.Value)
            {
                if (type == typeof(string))
                    writer.Write(ulong.MaxValue);
                else
                    writer.Write((byte)0);
                return;
            }
            value = Convert.ChangeType(value, type);
            if (type == typeof(string))
            {
                byte[] text = Encoding.Unicode.GetBytes((string)value);
                writer.Write((ulong)text.Length);
                if (text.Length > 0)
                {
                    writer.Write(text.Length);
                    writer.Write(text);
                }
                writer.Write(0);
            }
            else if (type == typeof(int))
            {
                writer.Write((byte)4);
                writer.Write((int)value);
            }
            else if (type == typeof(long))
            {
                writer.Write((byte)8);
                writer.Write((long)value);
            }
            else if (type == typeof(double))
            {
                writer.Write((byte)8);
                writer.Write((double)value);
            }
            else if (type == typeof(bool))
            {
                writer.Write((byte)1);
                writer.Write((bool)value);
            }
            else
            {
                DateTime dtValue = (DateTime)value;
                writer.Write((byte)8);
                writer.Write((dtValue.Date - dtBase).Days);
                writer.Write((uint)Math.Round(dtValue.TimeOfDay.TotalMilliseconds * 0.3));
            }
        }

        private static void BVarChar(BinaryWriter writer, string strValue)
        {
            writer.Write((byte)strValue.Length);
            writer.Write(Encoding.Unicode.GetBytes(strValue));
        }

        private static void Done(BinaryWriter writer, byte token, ushort status, ushort command, long rowCount)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write(command);
            writer.Write(rowCount);
        }

        #endregion
    }
}
