// Stand-in for Microsoft SQL Server: TDS TYPE_INFO and the values of the types the stand-in handles.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>A TDS TYPE_INFO: int/bigint, bit, float, decimal, datetime, uniqueidentifier, (n)(var)char, (var)binary.</summary>
    internal sealed class TdsType
    {
        private const byte Guid = 0x24, IntN = 0x26, DecimalN = 0x6A, NumericN = 0x6C, BitN = 0x68, FltN = 0x6D, DateTimeN = 0x6F,
            VarBinary = 0xA5, VarChar = 0xA7, Binary = 0xAD, Char = 0xAF, NVarChar = 0xE7, NChar = 0xEF;
        internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private static readonly DateTime Day1900 = new DateTime(1900, 1, 1);
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private readonly byte type;
        private readonly int length;
        private readonly byte precision;
        private readonly byte scale;

        private TdsType(byte type, int length, byte precision, byte scale)
        {
            this.type = type;
            this.length = length;
            this.precision = precision;
            this.scale = scale;
        }

        private bool IsText
        {
            get { return type == VarChar || type == Char || type == NVarChar || type == NChar; }
        }

        #region Reading

        public static TdsType Read(BinaryReader reader)
        {
            byte code = reader.ReadByte();
            switch (code)
            {
                case Guid: case IntN: case BitN: case FltN: case DateTimeN:
                    return new TdsType(code, reader.ReadByte(), 0, 0);
                case DecimalN: case NumericN:
                    return new TdsType(code, reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
                case VarBinary: case Binary: case VarChar: case Char: case NVarChar: case NChar:
                    TdsType result = new TdsType(code, reader.ReadUInt16(), 0, 0);
                    reader.ReadBytes(result.IsText ? 5 : 0);
                    return result;
                default:
                    throw new StandInException(String.Format("The SQL Server stand-in does not handle TDS type 0x{0:X2}.", code));
            }
        }

        public object ReadValue(BinaryReader reader)
        {
            byte[] b;
            if (type >= 0xA0 && length == 0xFFFF)
            {
                if (reader.ReadUInt64() == UInt64.MaxValue)
                {
                    return null;
                }
                MemoryStream buffer = new MemoryStream();
                for (uint chunk = reader.ReadUInt32(); chunk != 0; chunk = reader.ReadUInt32())
                {
                    buffer.Write(reader.ReadBytes((int)chunk), 0, (int)chunk);
                }
                b = buffer.ToArray();
            }
            else
            {
                int size = type >= 0xA0 ? reader.ReadUInt16() : reader.ReadByte();
                if (size == 0xFFFF || (size == 0 && type < 0xA0))
                {
                    return null;
                }
                b = reader.ReadBytes(size);
            }
            switch (type)
            {
                case NVarChar: case NChar:
                    return Encoding.Unicode.GetString(b);
                case VarChar: case Char:
                    return Latin1.GetString(b);
                case Guid:
                    return new Guid(b);
                case BitN:
                    return b[0] != 0;
                case IntN:
                    return b.Length == 1 ? b[0] : b.Length == 2 ? BitConverter.ToInt16(b, 0) : b.Length == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
                case FltN:
                    return b.Length == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                case DecimalN: case NumericN:
                    return new decimal(BitConverter.ToInt32(b, 1), b.Length > 5 ? BitConverter.ToInt32(b, 5) : 0, b.Length > 9 ? BitConverter.ToInt32(b, 9) : 0, b[0] == 0, scale);
                case DateTimeN:
                    return Day1900.AddDays(BitConverter.ToInt32(b, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(b, 4) * (TimeSpan.TicksPerSecond / 300.0)));
                default:
                    return b;
            }
        }

        #endregion

        #region Writing

        public void WriteInfo(BinaryWriter writer)
        {
            writer.Write(type);
            if (type >= 0xA0)
            {
                writer.Write((ushort)length);
                writer.Write(IsText ? Collation : new byte[0]);
                return;
            }
            writer.Write((byte)length);
            if (type == DecimalN || type == NumericN)
            {
                writer.Write(precision);
                writer.Write(scale);
            }
        }

        public void WriteValue(BinaryWriter writer, object value)
        {
            byte[] data = value == null || value is DBNull ? null : Encode(value);
            if (type >= 0xA0 && length == 0xFFFF)
            {
                writer.Write(data == null ? UInt64.MaxValue : (ulong)data.Length);
                if (data != null && data.Length > 0)
                {
                    writer.Write((uint)data.Length);
                    writer.Write(data);
                }
                if (data != null)
                {
                    writer.Write(0u);
                }
            }
            else if (type >= 0xA0)
            {
                int size = data == null ? 0xFFFF : Math.Min(data.Length, length);
                writer.Write((ushort)size);
                writer.Write(data ?? new byte[0], 0, data == null ? 0 : size);
            }
            else
            {
                writer.Write((byte)(data == null ? 0 : data.Length));
                writer.Write(data ?? new byte[0]);
            }
        }

        private byte[] Encode(object value)
        {
            switch (type)
            {
                case NVarChar: case NChar:
                    return Encoding.Unicode.GetBytes(ToText(value));
                case VarChar: case Char:
                    return Latin1.GetBytes(ToText(value));
                case VarBinary: case Binary:
                    return value is byte[] ? (byte[])value : value is Guid ? ((Guid)value).ToByteArray() : Encoding.UTF8.GetBytes(ToText(value));
                case Guid:
                    return (value is Guid ? (Guid)value : value is byte[] ? new Guid((byte[])value) : new Guid(ToText(value))).ToByteArray();
                case BitN:
                    return new byte[] { (byte)(ToDecimal(value) != 0 ? 1 : 0) };
                case IntN:
                    byte[] whole = BitConverter.GetBytes((long)Math.Round(ToDecimal(value)));
                    Array.Resize(ref whole, length);
                    return whole;
                case FltN:
                    double real = value is double || value is float ? Convert.ToDouble(value, Invariant) : (double)ToDecimal(value);
                    return length == 4 ? BitConverter.GetBytes((float)real) : BitConverter.GetBytes(real);
                case DateTimeN:
                    DateTime moment = value is DateTime ? (DateTime)value : DateTime.Parse(ToText(value), Invariant);
                    long ticks = (long)Math.Round(moment.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    int day = (moment.Date - Day1900).Days + (ticks >= 300L * 86400 ? 1 : 0);
                    byte[] stamp = new byte[8];
                    BitConverter.GetBytes(day).CopyTo(stamp, 0);
                    BitConverter.GetBytes((uint)(ticks % (300L * 86400))).CopyTo(stamp, 4);
                    return stamp;
                default:
                    decimal number = Math.Round(ToDecimal(value), scale);
                    decimal magnitude = Math.Abs(number);
                    for (int i = 0; i < scale; i++)
                    {
                        magnitude *= 10;
                    }
                    int[] bits = decimal.GetBits(decimal.Truncate(magnitude));
                    byte[] result = new byte[17];
                    result[0] = (byte)(number < 0 ? 0 : 1);
                    for (int i = 0; i < 3; i++)
                    {
                        BitConverter.GetBytes(bits[i]).CopyTo(result, 1 + 4 * i);
                    }
                    return result;
            }
        }

        private static string ToText(object value)
        {
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", Invariant);
            }
            if (value is bool)
            {
                return (bool)value ? "1" : "0";
            }
            return value is byte[] ? Encoding.UTF8.GetString((byte[])value) : Convert.ToString(value, Invariant);
        }

        private static decimal ToDecimal(object value)
        {
            if (value is bool)
            {
                return (bool)value ? 1 : 0;
            }
            string text = value is string ? ((string)value).Trim() : null;
            if (text == null)
            {
                return Convert.ToDecimal(value, Invariant);
            }
            return text.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : text.Equals("false", StringComparison.OrdinalIgnoreCase) ? 0 : decimal.Parse(text, NumberStyles.Float, Invariant);
        }

        #endregion

        /// <summary>The TDS type of a result column: from the declared SQLite column type, else from the values.</summary>
        public static TdsType ForColumn(string declared, List<object[]> rows, int column)
        {
            string name = (declared ?? String.Empty).ToUpperInvariant();
            bool inferred = name.Length == 0;
            int longest = 0;
            foreach (object[] row in rows)
            {
                object value = row[column];
                longest = Math.Max(longest, value is string ? ((string)value).Length : value is byte[] ? ((byte[])value).Length : 0);
                if (name.Length == 0 && value != null)
                {
                    name = value is string ? "NVARCHAR" : value is byte[] ? "VARBINARY" : value is double ? "FLOAT" : value is decimal ? "DECIMAL(38,10)"
                        : value is DateTime ? "DATETIME" : value is Guid ? "UNIQUEIDENTIFIER" : value is bool ? "BIT" : "INT";
                }
                if (name == "INT" && (value is long) && ((long)value > Int32.MaxValue || (long)value < Int32.MinValue) && inferred)
                {
                    name = "BIGINT";
                }
            }
            int open = name.IndexOf('(');
            string arguments = open < 0 ? String.Empty : name.Substring(open + 1).TrimEnd(')', ' ');
            name = open < 0 ? name.Trim() : name.Substring(0, open).Trim();
            bool max = arguments == "MAX" || arguments == "-1" || name.Contains("TEXT") || name == "XML" || name == "IMAGE" || name == "BLOB";
            if (name.Contains("BINARY") || name == "IMAGE" || name == "BLOB")
            {
                return new TdsType(VarBinary, max || longest > 8000 ? 0xFFFF : 8000, 0, 0);
            }
            if (name == "UNIQUEIDENTIFIER" || name == "BIT" || name == "BOOLEAN")
            {
                return new TdsType(name == "UNIQUEIDENTIFIER" ? Guid : BitN, name == "UNIQUEIDENTIFIER" ? 16 : 1, 0, 0);
            }
            if (name.Contains("INT") && !name.Contains("POINT"))
            {
                return new TdsType(IntN, name == "TINYINT" ? 1 : name == "SMALLINT" ? 2 : name == "BIGINT" || name == "INTEGER" ? 8 : 4, 0, 0);
            }
            if (name.Contains("DEC") || name.Contains("NUMERIC") || name.Contains("MONEY"))
            {
                string[] parts = (name.Contains("MONEY") ? "19,4" : arguments.Length == 0 ? "18" : arguments).Split(',');
                return new TdsType(DecimalN, 17, Byte.Parse(parts[0].Trim(), Invariant), parts.Length < 2 ? (byte)0 : Byte.Parse(parts[1].Trim(), Invariant));
            }
            if (name.Contains("FLOAT") || name.Contains("REAL") || name.Contains("DOUBLE") || name.Contains("DATE") || name.Contains("TIME"))
            {
                return new TdsType(name.Contains("DATE") || name.Contains("TIME") ? DateTimeN : FltN, 8, 0, 0);
            }
            return new TdsType(NVarChar, max || longest > 4000 ? 0xFFFF : 8000, 0, 0);
        }
    }
}
