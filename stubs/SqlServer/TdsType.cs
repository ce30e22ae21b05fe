// Stand-in for Microsoft SQL Server: TDS TYPE_INFO and values of int/bigint, bit, float, decimal, datetime, uniqueidentifier, nvarchar, varbinary.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    internal sealed class TdsType
    {
        private const byte Guid = 0x24, IntN = 0x26, DecimalN = 0x6A, NumericN = 0x6C, BitN = 0x68, FltN = 0x6D, DateTimeN = 0x6F,
            VarBinary = 0xA5, NVarChar = 0xE7;
        /// <summary>
        /// Every nvarchar column and the login ENVCHANGE carry this one collation; SQL Server sends
        /// the column's or the database's own collation.
        /// </summary>
        internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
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

        public static TdsType Read(BinaryReader reader)
        {
            byte code = reader.ReadByte();
            switch (code)
            {
                case Guid: case IntN: case BitN: case FltN: case DateTimeN:
                    return new TdsType(code, reader.ReadByte(), 0, 0);
                case DecimalN: case NumericN:
                    return new TdsType(code, reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
                case VarBinary: case NVarChar:
                    TdsType result = new TdsType(code, reader.ReadUInt16(), 0, 0);
                    reader.ReadBytes(code == NVarChar ? 5 : 0);
                    return result;
            }
            // Type codes outside this list throw, for example fixed-length int or datetime2
            // parameters; SQL Server accepts them.
            throw new Exception(String.Format("The SQL Server stand-in does not handle TDS type 0x{0:X2}.", code));
        }

        public object ReadValue(BinaryReader reader)
        {
            byte[] b;
            if (length == 0xFFFF)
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
                int size = type > 0xA0 ? reader.ReadUInt16() : reader.ReadByte();
                if (size == 0xFFFF || (size == 0 && type < 0xA0))
                {
                    return null;
                }
                b = reader.ReadBytes(size);
            }
            switch (type)
            {
                case NVarChar:
                    return Encoding.Unicode.GetString(b);
                case VarBinary:
                    return b;
                case Guid:
                    return new Guid(b);
                case BitN:
                    return b[0] != 0;
                case IntN:
                    return b.Length == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
                case FltN:
                    return BitConverter.ToDouble(b, 0);
                case DateTimeN:
                    return Day1900.AddDays(BitConverter.ToInt32(b, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(b, 4) * (TimeSpan.TicksPerSecond / 300.0)));
            }
            return new decimal(BitConverter.ToInt32(b, 1), b.Length > 5 ? BitConverter.ToInt32(b, 5) : 0, b.Length > 9 ? BitConverter.ToInt32(b, 9) : 0, b[0] == 0, scale);
        }

        /// <summary>User type 0, flags nullable, TYPE_INFO.</summary>
        public void WriteInfo(BinaryWriter writer)
        {
            // Every column is reported as nullable with user type 0, whatever its declaration; SQL
            // Server reports each column's real nullability.
            writer.Write(new byte[] { 0, 0, 0, 0, 1, 0, type });
            if (type > 0xA0)
            {
                writer.Write((ushort)length);
                writer.Write(type == NVarChar ? Collation : new byte[0]);
            }
            else
            {
                writer.Write(precision > 0 ? new byte[] { (byte)length, precision, scale } : new byte[] { (byte)length });
            }
        }

        public void WriteValue(BinaryWriter writer, object value)
        {
            byte[] data = value == null || value is DBNull ? null : Encode(value);
            if (data != null && length < 0xFFFF && data.Length > length)
            {
                Array.Resize(ref data, length);
            }
            if (length == 0xFFFF)
            {
                writer.Write(data == null ? UInt64.MaxValue : (ulong)data.Length);
                if (data != null)
                {
                    writer.Write(data.Length);
                    writer.Write(data);
                    writer.Write(new byte[data.Length > 0 ? 4 : 0]);
                }
                return;
            }
            if (type > 0xA0)
            {
                writer.Write((ushort)(data == null ? 0xFFFF : data.Length));
            }
            else
            {
                writer.Write((byte)(data == null ? 0 : data.Length));
            }
            writer.Write(data ?? new byte[0]);
        }

        private byte[] Encode(object value)
        {
            switch (type)
            {
                case NVarChar:
                    return Encoding.Unicode.GetBytes(ToText(value));
                case VarBinary:
                    return value as byte[] ?? Encoding.UTF8.GetBytes(ToText(value));
                case Guid:
                    return (value is Guid ? (Guid)value : new Guid(ToText(value))).ToByteArray();
                case BitN:
                    return new byte[] { (byte)(Convert.ToDecimal(value, Invariant) != 0 ? 1 : 0) };
                case IntN:
                    return BitConverter.GetBytes((long)Math.Round(Convert.ToDecimal(value, Invariant)));
                case FltN:
                    return BitConverter.GetBytes(Convert.ToDouble(value, Invariant));
                case DateTimeN:
                    DateTime moment = value is DateTime ? (DateTime)value : DateTime.Parse(ToText(value), Invariant);
                    long ticks = (long)Math.Round(moment.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    int day = (moment.Date - Day1900).Days + (ticks >= 300L * 86400 ? 1 : 0);
                    return BitConverter.GetBytes(((ticks % (300L * 86400)) << 32) | (uint)day);
            }
            decimal number = Math.Round(Convert.ToDecimal(value, Invariant), scale);
            byte[] result = new byte[17];
            result[0] = (byte)(number < 0 ? 0 : 1);
            Buffer.BlockCopy(decimal.GetBits(decimal.Truncate(Math.Abs(number) * (decimal)Math.Pow(10, scale))), 0, result, 1, 12);
            return result;
        }

        /// <summary>Text as SQLite keeps it: datetime in ISO form.</summary>
        internal static string ToText(object value)
        {
            return value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", Invariant) : Convert.ToString(value, Invariant);
        }

        /// <summary>The TDS type of a result column: from the declared SQLite column type, else from the values.</summary>
        public static TdsType ForColumn(string declared, List<object[]> rows, int column)
        {
            string name = (declared ?? String.Empty).ToUpperInvariant();
            foreach (object[] row in rows)
            {
                object value = row[column];
                if (value != null && (name.Length == 0 || name == "INT"))
                {
                    name = value is string ? "NVARCHAR" : value is byte[] ? "BINARY" : value is double ? "FLOAT"
                        : value is long && ((long)value > Int32.MaxValue || (long)value < Int32.MinValue) ? "BIGINT" : "INT";
                }
            }
            if (name == "BIT" || name == "UNIQUEIDENTIFIER")
            {
                return name == "BIT" ? new TdsType(BitN, 1, 0, 0) : new TdsType(Guid, 16, 0, 0);
            }
            if (name.Contains("INT"))
            {
                return new TdsType(IntN, name == "BIGINT" || name == "INTEGER" ? 8 : 4, 0, 0);
            }
            if (name.StartsWith("DEC") || name.StartsWith("NUMERIC"))
            {
                int open = name.IndexOf('(');
                string[] parts = (open < 0 ? "18" : name.Substring(open + 1).TrimEnd(')')).Split(',');
                return new TdsType(DecimalN, 17, Byte.Parse(parts[0]), parts.Length < 2 ? (byte)0 : Byte.Parse(parts[1]));
            }
            if (name.Contains("FLOAT") || name.Contains("DATE"))
            {
                return new TdsType(name.Contains("DATE") ? DateTimeN : FltN, 8, 0, 0);
            }
            // Text and binary result columns always go out as nvarchar(max) or varbinary(max) with
            // chunked values; SQL Server sends the declared length, such as nvarchar(50).
            return new TdsType(name.Contains("BINARY") ? VarBinary : NVarChar, 0xFFFF, 0, 0);
        }
    }
}
