// TDS values for the SQL Server stand-in: request parameters read into .NET values, and tokens written back.
using System.Data;
using System.Globalization;
using System.Numerics;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStub;

class RpcParameter
{
    public string Name;
    public bool Output;
    public object Value;

    // strings go untyped, so that PostgreSQL converts them where SQL Server would
    public NpgsqlParameter ToNpgsql() => Value is string || Value == DBNull.Value
        ? new NpgsqlParameter(Name.TrimStart('@'), NpgsqlDbType.Unknown) { Value = Value }
        : new NpgsqlParameter(Name.TrimStart('@'), Value);
}

/// <summary>
/// Reads only the parameter types named in Value, and any other type code throws
/// NotSupportedException, whereas SQL Server also takes types such as money or uniqueidentifier.
/// </summary>
class TdsReader(byte[] data, int position)
{
    static readonly DateTime Epoch1900 = new(1900, 1, 1);

    public bool AtEnd => position >= data.Length;
    public byte Byte() => data[position++];
    public ushort UInt16() => BitConverter.ToUInt16(Bytes(2));
    public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

    public byte[] Bytes(int count)
    {
        byte[] result = data.AsSpan(position, count).ToArray();
        position += count;
        return result;
    }

    public RpcParameter Parameter()
    {
        var p = new RpcParameter { Name = Unicode(Byte()), Output = (Byte() & 1) != 0 };
        p.Value = Value();
        return p;
    }

    object Value()
    {
        byte type = Byte();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: // INTN, BITN, FLTN, DATETIMEN
            {
                Byte();
                byte[] b = Bytes(Byte());
                if (b.Length == 0) return DBNull.Value;
                if (type == 0x68) return b[0] != 0;
                if (type == 0x6D) return b.Length == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
                if (type == 0x6F) return Epoch1900.AddDays(BitConverter.ToInt32(b)).AddTicks(BitConverter.ToUInt32(b, 4) * 100000L / 3);
                return b.Length switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => (object)BitConverter.ToInt64(b) };
            }
            case 0x6A: case 0x6C: // DECIMALN, NUMERICN
            {
                Byte();
                Byte();
                byte scale = Byte();
                byte[] b = Bytes(Byte());
                if (b.Length == 0) return DBNull.Value;
                var mantissa = new BigInteger(b.AsSpan(1), isUnsigned: true);
                decimal value = (decimal)mantissa / (decimal)BigInteger.Pow(10, scale);
                return b[0] == 1 ? value : -value;
            }
            case 0x2A: // DATETIME2N
            {
                byte scale = Byte();
                byte[] b = Bytes(Byte());
                if (b.Length == 0) return DBNull.Value;
                long time = 0;
                for (int i = b.Length - 4; i >= 0; i--) time = time << 8 | b[i];
                int days = b[^3] | b[^2] << 8 | b[^1] << 16;
                return new DateTime(days * TimeSpan.TicksPerDay + time * (long)Math.Pow(10, 7 - scale));
            }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD: // NVARCHAR, NCHAR, VARCHAR, CHAR, VARBINARY, BINARY
            {
                ushort max = UInt16();
                bool text = type != 0xA5 && type != 0xAD;
                if (text) Bytes(5);
                byte[] b = max == 0xFFFF ? Plp() : ShortLength();
                if (b == null) return DBNull.Value;
                if (!text) return b;
                return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
            }
            default:
                throw new NotSupportedException($"TDS parameter type 0x{type:X2}");
        }
    }

    byte[] ShortLength()
    {
        ushort length = UInt16();
        return length == 0xFFFF ? null : Bytes(length);
    }

    byte[] Plp()
    {
        if (BitConverter.ToUInt64(Bytes(8)) == ulong.MaxValue) return null;
        var result = new MemoryStream();
        for (int chunk; (chunk = BitConverter.ToInt32(Bytes(4))) > 0;) result.Write(Bytes(chunk));
        return result.ToArray();
    }
}

class TdsWriter
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly MemoryStream buffer = new();
    readonly BinaryWriter writer;

    public TdsWriter() => writer = new BinaryWriter(buffer, Encoding.Unicode);

    public byte[] ToArray() => buffer.ToArray();

    public static byte[] BVarChar(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();

    /// <summary>
    /// The same answer goes back whatever the client's PRELOGIN asked for, while SQL Server answers
    /// according to the client's request and its own settings.
    /// </summary>
    public void PreLoginResponse()
    {
        // options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS; then their data
        byte[][] values = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        int offset = values.Length * 5 + 1;
        for (int i = 0; i < values.Length; i++)
        {
            writer.Write(new[] { (byte)i, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)values[i].Length });
            offset += values[i].Length;
        }
        writer.Write((byte)0xFF);
        foreach (byte[] v in values) writer.Write(v);
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        writer.Write((byte)0xE3);
        writer.Write((ushort)(1 + newValue.Length + oldValue.Length));
        writer.Write(type);
        writer.Write(newValue);
        writer.Write(oldValue);
    }

    /// <summary>
    /// Reports the fixed name SqlServerStub and fixed version bytes, where SQL Server gives its own
    /// product name and version.
    /// </summary>
    public void LoginAck()
    {
        byte[] name = BVarChar("SqlServerStub");
        writer.Write((byte)0xAD);
        writer.Write((ushort)(1 + 4 + name.Length + 4));
        writer.Write(new byte[] { 1, 0x74, 0, 0, 4 });
        writer.Write(name);
        writer.Write(new byte[] { 16, 0, 0, 0 });
    }

    public void Done(byte token, ushort status, ushort command, long count)
    {
        writer.Write(token);
        writer.Write(status);
        writer.Write(command);
        writer.Write(count);
    }

    /// <summary>
    /// State, line number and an empty procedure name are fixed here, where SQL Server reports the
    /// real state, procedure and line of the error.
    /// </summary>
    public void Error(int number, byte severity, string message)
    {
        byte[] server = BVarChar("SqlServerStub");
        writer.Write((byte)0xAA);
        writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + server.Length + 1 + 4));
        writer.Write(number);
        writer.Write((byte)1);
        writer.Write(severity);
        writer.Write((ushort)message.Length);
        writer.Write(Encoding.Unicode.GetBytes(message));
        writer.Write(server);
        writer.Write((byte)0);
        writer.Write(1);
    }

    public void ReturnStatus(int status)
    {
        writer.Write((byte)0x79);
        writer.Write(status);
    }

    public void ReturnValue(ushort ordinal, string name, object value)
    {
        Type type = value.GetType();
        byte scale = Scale(new[] { value });
        writer.Write((byte)0xAC);
        writer.Write(ordinal);
        writer.Write(BVarChar(name));
        writer.Write((byte)1);
        writer.Write(0);
        writer.Write((ushort)1);
        TypeInfo(type, scale);
        Value(type, scale, value);
    }

    public void ResultSet(NpgsqlDataReader reader, List<object[]> rows)
    {
        var types = new Type[reader.FieldCount];
        var scales = new byte[reader.FieldCount];
        writer.Write((byte)0x81);
        writer.Write((ushort)reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            types[i] = reader.GetFieldType(i) == typeof(DateOnly) ? typeof(DateTime) : reader.GetFieldType(i);
            // The scale is the largest scale among the fetched decimals of that column, where SQL
            // Server sends the scale declared for the column.
            scales[i] = Scale(rows.Select(r => r[i]));
            writer.Write(0);
            writer.Write((ushort)1);
            TypeInfo(types[i], scales[i]);
            writer.Write(BVarChar(reader.GetName(i)));
        }
        foreach (object[] row in rows)
        {
            writer.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++) Value(types[i], scales[i], row[i]);
        }
    }

    static byte Scale(IEnumerable<object> values) => values.OfType<decimal>().Select(d => d.Scale).DefaultIfEmpty((byte)0).Max();

    static int IntegerLength(Type type) =>
        type == typeof(short) ? 2 : type == typeof(int) ? 4 : type == typeof(long) ? 8 : 0;

    void TypeInfo(Type type, byte scale)
    {
        // Every integer goes as nullable INTN and every decimal with precision 38, and strings and
        // any other type go as nvarchar(max), where SQL Server describes each column with its
        // declared type and length.
        if (IntegerLength(type) > 0) writer.Write(new byte[] { 0x26, (byte)IntegerLength(type) });
        else if (type == typeof(decimal)) writer.Write(new byte[] { 0x6A, 17, 38, scale });
        else if (type == typeof(double)) writer.Write(new byte[] { 0x6D, 8 });
        else if (type == typeof(float)) writer.Write(new byte[] { 0x6D, 4 });
        else if (type == typeof(bool)) writer.Write(new byte[] { 0x68, 1 });
        else if (type == typeof(DateTime)) writer.Write(new byte[] { 0x2A, 7 });
        else if (type == typeof(byte[])) writer.Write(new byte[] { 0xA5, 0xFF, 0xFF });
        else
        {
            writer.Write(new byte[] { 0xE7, 0xFF, 0xFF });
            writer.Write(Collation);
        }
    }

    // values of the types TypeInfo names; anything else goes as nvarchar(max) text
    void Value(Type type, byte scale, object value)
    {
        bool plp = IntegerLength(type) == 0 && type != typeof(decimal) && type != typeof(double) && type != typeof(float)
            && type != typeof(bool) && type != typeof(DateTime);
        if (value == null || value == DBNull.Value)
        {
            if (plp) writer.Write(ulong.MaxValue);
            else writer.Write((byte)0);
            return;
        }
        switch (value)
        {
            case short v: writer.Write((byte)2); writer.Write(v); break;
            case int v: writer.Write((byte)4); writer.Write(v); break;
            case long v: writer.Write((byte)8); writer.Write(v); break;
            case double v: writer.Write((byte)8); writer.Write(v); break;
            case float v: writer.Write((byte)4); writer.Write(v); break;
            case bool v: writer.Write((byte)1); writer.Write(v); break;
            case decimal v:
                var mantissa = BigInteger.Parse(Math.Abs(v).ToString("F" + scale, CultureInfo.InvariantCulture).Replace(".", ""));
                byte[] bytes = new byte[16];
                mantissa.TryWriteBytes(bytes, out _, isUnsigned: true);
                writer.Write((byte)17);
                writer.Write((byte)(v < 0 ? 0 : 1));
                writer.Write(bytes);
                break;
            case DateOnly v: Value(type, scale, v.ToDateTime(TimeOnly.MinValue)); break;
            case DateTime v:
                if (v.Kind == DateTimeKind.Utc) v = v.ToLocalTime();
                writer.Write((byte)8);
                writer.Write(BitConverter.GetBytes(v.TimeOfDay.Ticks), 0, 5);
                writer.Write(BitConverter.GetBytes(v.Date.Ticks / TimeSpan.TicksPerDay), 0, 3);
                break;
            default:
                byte[] data = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                writer.Write((ulong)data.Length);
                if (data.Length > 0)
                {
                    writer.Write(data.Length);
                    writer.Write(data);
                }
                writer.Write(0);
                break;
        }
    }
}
