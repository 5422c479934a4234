// SQL Server stand-in for this project, not SQL Server: a small TDS 7.4 server on 127.0.0.1:1433 that hands
// every login, batch, procedure call and transaction to MariaDB through MySqlConnector. Only what the site's
// System.Data.SqlClient sends: no TLS, no MARS, no attention, int, bigint, decimal and string values.
// Argument: the MariaDB connection string without user, password and database (those come from the login).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MySqlConnector;

public class Program
{
    public static void Main(string[] args)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
        listener.Start();
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new Session(client, args.Length > 0 ? args[0] : "Server=/run/mysqld/mysqld.sock").Run()).Start();
        }
    }
}

// A value's TDS type: INTN (Size 4 or 8), DECIMALN/NUMERICN (Precision, Scale) or NVARCHAR
public class Column
{
    public byte Type;
    public int Size;
    public byte Precision;
    public byte Scale;
    public string Name;
}

public class Session
{
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private TcpClient client;
    private NetworkStream stream;
    private string mariaDb;
    private MySqlConnection connection;
    private MySqlTransaction transaction;
    private long transactionID;
    private int packetSize = 4096;
    private BinaryWriter output;

    public Session(TcpClient client, string mariaDb)
    {
        this.client = client;
        this.stream = client.GetStream();
        this.mariaDb = mariaDb;
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                byte type;
                BinaryReader request = new BinaryReader(new MemoryStream(ReadMessage(out type)), Encoding.Unicode);
                MemoryStream response = new MemoryStream();
                output = new BinaryWriter(response, Encoding.Unicode);
                if (type == 0x12)
                {
                    // PRELOGIN: VERSION at 11 (6 bytes), ENCRYPTION at 17 (1 byte): not supported
                    output.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                }
                else if (type == 0x10)
                {
                    Login(request.ReadBytes((int)request.BaseStream.Length));
                }
                else
                {
                    request.ReadBytes(request.ReadInt32() - 4);
                    if (type == 0x01)
                    {
                        string text = Encoding.Unicode.GetString(request.ReadBytes((int)(request.BaseStream.Length - request.BaseStream.Position)));
                        MySqlCommand command = new MySqlCommand(text.Trim(), connection);
                        if (Regex.IsMatch(command.CommandText, @"^\w+$"))
                        {
                            command.CommandType = CommandType.StoredProcedure;
                        }
                        Execute(command, 0xFD);
                    }
                    else if (type == 0x03)
                    {
                        Call(request);
                    }
                    else if (type == 0x0E)
                    {
                        Transact(request.ReadInt16());
                    }
                }
                Send(response.ToArray());
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            if (connection != null)
            {
                connection.Dispose();
            }
            client.Close();
        }
    }

    private byte[] ReadMessage(out byte type)
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            message.Write(body);
        }
        while ((header[1] & 1) == 0);
        type = header[0];
        return message.ToArray();
    }

    private void Send(byte[] data)
    {
        int offset = 0;
        byte packet = 1;
        do
        {
            int length = Math.Min(packetSize - 8, data.Length - offset);
            bool last = offset + length == data.Length;
            stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 });
            stream.Write(data, offset, length);
            offset += length;
        }
        while (offset < data.Length);
    }

    private static string LoginField(byte[] login, int at)
    {
        return Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, at), BitConverter.ToUInt16(login, at + 2) * 2);
    }

    private void Login(byte[] login)
    {
        byte[] password = Encoding.Unicode.GetBytes(LoginField(login, 44));
        for (int i = 0; i < password.Length; i++)
        {
            int b = password[i] ^ 0xA5;
            password[i] = (byte)((b << 4 | b >> 4) & 0xFF);
        }
        string database = LoginField(login, 68);
        MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder(mariaDb);
        builder.UserID = LoginField(login, 40);
        builder.Password = Encoding.Unicode.GetString(password);
        builder.Database = database;
        builder.IgnoreCommandTransaction = true;
        try
        {
            connection = new MySqlConnection(builder.ConnectionString);
            connection.Open();
        }
        catch (Exception ex)
        {
            // When opening the MariaDB connection fails, the error carries MariaDB's own error
            // number if there is one. SQL Server instead answers every failed login with error
            // 18456.
            Error(ex, 18456);
            Done(0xFD, 2, 0);
            return;
        }
        packetSize = BitConverter.ToInt32(login, 8);
        EnvChange(1, Encoding.Unicode.GetBytes(database), new byte[0], 2);
        EnvChange(7, Collation, new byte[0], 1);
        EnvChange(4, Encoding.Unicode.GetBytes(packetSize.ToString()), Encoding.Unicode.GetBytes("4096"), 2);
        string program = "MariaDB through TDS";
        output.Write((byte)0xAD);
        output.Write((short)(10 + program.Length * 2));
        output.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)program.Length });
        output.Write(Encoding.Unicode.GetBytes(program));
        output.Write(new byte[] { 16, 0, 0, 0 });
        Done(0xFD, 0, 0);
    }

    private void EnvChange(byte type, byte[] newValue, byte[] oldValue, int unit)
    {
        output.Write((byte)0xE3);
        output.Write((short)(3 + newValue.Length + oldValue.Length));
        output.Write(type);
        output.Write((byte)(newValue.Length / unit));
        output.Write(newValue);
        output.Write((byte)(oldValue.Length / unit));
        output.Write(oldValue);
    }

    private void Done(byte token, short status, long rows)
    {
        output.Write(token);
        output.Write(status);
        output.Write((short)0);
        output.Write(rows);
    }

    private void Error(Exception ex, int number)
    {
        // Error numbers and messages from MariaDB pass through unchanged, so a duplicate key
        // reports MariaDB's number and "Duplicate entry" text rather than SQL Server's error 2627.
        // Every error is sent with state 1 and class 16, while SQL Server's class varies by error
        // (a failed login is class 14).
        MySqlException mySqlException = ex as MySqlException;
        if (mySqlException != null)
        {
            number = mySqlException.Number;
        }
        output.Write((byte)0xAA);
        output.Write((short)(14 + ex.Message.Length * 2));
        output.Write(number);
        output.Write(new byte[] { 1, 16 });
        output.Write((short)ex.Message.Length);
        output.Write(Encoding.Unicode.GetBytes(ex.Message));
        output.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
    }

    private void Transact(short request)
    {
        byte[] id = BitConverter.GetBytes(transactionID);
        try
        {
            if (request == 5)
            {
                transaction = connection.BeginTransaction();
                id = BitConverter.GetBytes(++transactionID);
                EnvChange(8, id, new byte[0], 1);
            }
            else
            {
                // Only request 5 begins and only request 7 commits. Every other
                // transaction-manager request is handled as a rollback, including a save point (9)
                // or a DTC request. SQL Server handles each of these as its own operation.
                if (request == 7)
                {
                    transaction.Commit();
                }
                else
                {
                    transaction.Rollback();
                }
                transaction = null;
                EnvChange((byte)(request == 7 ? 9 : 10), new byte[0], id, 1);
            }
            Done(0xFD, 0, 0);
        }
        catch (Exception ex)
        {
            Error(ex, 50000);
            Done(0xFD, 2, 0);
        }
    }

    // RPC: a stored procedure by name, or sp_executesql (procedure ID 10) with its statement and parameters
    private void Call(BinaryReader request)
    {
        int length = request.ReadUInt16();
        string name = length == 0xFFFF ? "sp_executesql" : Encoding.Unicode.GetString(request.ReadBytes(length * 2));
        if (length == 0xFFFF)
        {
            request.ReadUInt16();
        }
        request.ReadUInt16();
        MySqlCommand command = new MySqlCommand(name, connection);
        command.CommandType = CommandType.StoredProcedure;
        List<MySqlParameter> outputs = new List<MySqlParameter>();
        List<Column> types = new List<Column>();
        for (int ordinal = 0; request.BaseStream.Position < request.BaseStream.Length; ordinal++)
        {
            string parameterName = Encoding.Unicode.GetString(request.ReadBytes(request.ReadByte() * 2));
            byte status = request.ReadByte();
            Column type = ReadType(request);
            object value = ReadValue(request, type);
            if (name == "sp_executesql" && ordinal < 2)
            {
                command.CommandType = CommandType.Text;
                command.CommandText = ordinal == 0 ? (string)value : command.CommandText;
                continue;
            }
            MySqlParameter parameter = command.Parameters.AddWithValue(parameterName.TrimStart('@'), value);
            if ((status & 1) != 0)
            {
                parameter.Direction = ParameterDirection.InputOutput;
                type.Name = parameterName;
                // An output NVARCHAR parameter is always returned as an 8000-byte NVARCHAR,
                // whatever size the client declared. SQL Server returns it in the declared type.
                type.Size = type.Type == 0xE7 ? 8000 : type.Size;
                outputs.Add(parameter);
                types.Add(type);
            }
        }
        if (Execute(command, 0xFF))
        {
            for (int i = 0; i < outputs.Count; i++)
            {
                output.Write((byte)0xAC);
                output.Write((short)i);
                output.Write((byte)types[i].Name.Length);
                output.Write(Encoding.Unicode.GetBytes(types[i].Name));
                output.Write(new byte[] { 1, 0, 0, 0, 0, 0, 0 });
                WriteType(types[i]);
                WriteValue(types[i], outputs[i].Value);
            }
            Done(0xFE, 0x10, 0);
        }
    }

    private static Column ReadType(BinaryReader request)
    {
        Column type = new Column();
        type.Type = request.ReadByte();
        if (type.Type == 0xE7)
        {
            type.Size = request.ReadUInt16();
            request.ReadBytes(5);
        }
        else
        {
            type.Size = request.ReadByte();
            if (type.Type == 0x6A || type.Type == 0x6C)
            {
                type.Precision = request.ReadByte();
                type.Scale = request.ReadByte();
            }
        }
        return type;
    }

    private static object ReadValue(BinaryReader request, Column type)
    {
        int length = type.Type == 0xE7 ? request.ReadUInt16() : request.ReadByte();
        if (length == 0 && type.Type != 0xE7 || length == 0xFFFF)
        {
            return DBNull.Value;
        }
        if (type.Type == 0xE7)
        {
            return Encoding.Unicode.GetString(request.ReadBytes(length));
        }
        if (type.Type == 0x26)
        {
            return length == 4 ? request.ReadInt32() : request.ReadInt64();
        }
        bool negative = request.ReadByte() == 0;
        int[] bits = new int[4];
        for (int i = 0; i < (length - 1) / 4; i++)
        {
            bits[i] = request.ReadInt32();
        }
        return new decimal(bits[0], bits[1], bits[2], negative, type.Scale);
    }

    // Runs a command on MariaDB and writes its result sets; false when it failed
    private bool Execute(MySqlCommand command, byte doneToken)
    {
        long rows = 0;
        try
        {
            using (MySqlDataReader reader = command.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount > 0)
                    {
                        Done(doneToken, 0x11, WriteRows(reader));
                    }
                }
                while (reader.NextResult());
                reader.Close();
                rows = Math.Max(reader.RecordsAffected, 0);
            }
        }
        catch (Exception ex)
        {
            Error(ex, 50000);
            Done(doneToken == 0xFF ? (byte)0xFE : doneToken, 2, 0);
            return false;
        }
        if (doneToken == 0xFD)
        {
            Done(0xFD, 0x10, rows);
        }
        return true;
    }

    private long WriteRows(MySqlDataReader reader)
    {
        Column[] columns = new Column[reader.FieldCount];
        output.Write((byte)0x81);
        output.Write((short)columns.Length);
        for (int i = 0; i < columns.Length; i++)
        {
            Type type = reader.GetFieldType(i);
            Column column = columns[i] = new Column();
            // Every column type other than integers and decimals is sent as an 8000-byte NVARCHAR
            // holding the value's invariant-culture text; dates are included in this. SQL Server
            // sends each column in its own type.
            column.Type = 0xE7;
            column.Size = 8000;
            if (type == typeof(int) || type == typeof(short) || type == typeof(sbyte) || type == typeof(byte) || type == typeof(ushort))
            {
                column.Type = 0x26;
                column.Size = 4;
            }
            else if (type == typeof(long) || type == typeof(uint) || type == typeof(ulong))
            {
                column.Type = 0x26;
                column.Size = 8;
            }
            else if (type == typeof(decimal))
            {
                column.Type = 0x6A;
                column.Size = 17;
                DbColumn schema = reader.GetColumnSchema()[i];
                // Decimal precision is capped at 38, SQL Server's maximum. A scale MariaDB does
                // not report is sent as 0.
                column.Precision = (byte)Math.Min(schema.NumericPrecision ?? 38, 38);
                column.Scale = (byte)(schema.NumericScale ?? 0);
            }
            output.Write(0);
            output.Write((short)1);
            WriteType(column);
            output.Write((byte)reader.GetName(i).Length);
            output.Write(Encoding.Unicode.GetBytes(reader.GetName(i)));
        }
        long rows = 0;
        for (; reader.Read(); rows++)
        {
            output.Write((byte)0xD1);
            for (int i = 0; i < columns.Length; i++)
            {
                WriteValue(columns[i], reader.GetValue(i));
            }
        }
        return rows;
    }

    private void WriteType(Column column)
    {
        output.Write(column.Type);
        if (column.Type == 0xE7)
        {
            output.Write((short)column.Size);
            output.Write(Collation);
        }
        else
        {
            output.Write((byte)column.Size);
            if (column.Type != 0x26)
            {
                output.Write(column.Precision);
                output.Write(column.Scale);
            }
        }
    }

    private void WriteValue(Column column, object value)
    {
        if (value == null || value is DBNull)
        {
            output.Write(column.Type == 0xE7 ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
        }
        else if (column.Type == 0xE7)
        {
            byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            output.Write((short)text.Length);
            output.Write(text);
        }
        else if (column.Type == 0x26)
        {
            output.Write((byte)column.Size);
            if (column.Size == 4)
            {
                output.Write(Convert.ToInt32(value));
            }
            else
            {
                output.Write(Convert.ToInt64(value));
            }
        }
        else
        {
            decimal number = Math.Round(Convert.ToDecimal(value), column.Scale);
            decimal magnitude = Math.Abs(number);
            for (int i = 0; i < column.Scale; i++)
            {
                magnitude *= 10;
            }
            int[] bits = decimal.GetBits(decimal.Truncate(magnitude));
            output.Write((byte)17);
            output.Write((byte)(number < 0 ? 0 : 1));
            output.Write(bits[0]);
            output.Write(bits[1]);
            output.Write(bits[2]);
            output.Write(0);
        }
    }
}
