// Stand-in for Microsoft SQL Server: the tokens of one TDS response, gathered before sending.
using System;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    internal sealed class TdsResponse : BinaryWriter
    {
        /// <summary>Answering an RPC: statements end with DONEINPROC, the request with DONEPROC.</summary>
        public bool InProcedure;

        public TdsResponse()
            : base(new MemoryStream(), Encoding.Unicode)
        {
        }

        public byte[] ToArray()
        {
            Flush();
            return ((MemoryStream)BaseStream).ToArray();
        }

        public void ResultSet(QueryResult result)
        {
            TdsResponse part = new TdsResponse();
            TdsType[] types = new TdsType[result.Names.Length];
            part.Write((byte)0x81);
            part.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                types[i] = TdsType.ForColumn(result.Types[i], result.Rows, i);
                types[i].WriteInfo(part);
                part.WriteName(result.Names[i]);
            }
            foreach (object[] row in result.Rows)
            {
                part.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                {
                    types[i].WriteValue(part, row[i]);
                }
            }
            Write(part.ToArray());
            Done(0x11, 0xC1, result.Rows.Count);
        }

        /// <summary>DONE or DONEINPROC (status MORE) or DONEPROC; the client adds up COUNTs unless the command is SELECT (0xC1).</summary>
        public void Done(int status, int command, long count)
        {
            Write((byte)(!InProcedure ? 0xFD : (status & 0x01) != 0 ? 0xFF : 0xFE));
            Write((ushort)status);
            Write((ushort)command);
            Write(count);
        }

        /// <summary>ERROR, class 16, which the client raises as SqlException.</summary>
        public void Error(string message)
        {
            TdsResponse part = new TdsResponse();
            part.Write(50000);
            part.Write(new byte[] { 1, 16 });
            part.Write((ushort)message.Length);
            part.Write(message.ToCharArray());
            part.WriteName("STANDIN");
            part.WriteName(String.Empty);
            part.Write(1);
            Token(0xAA, part);
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            TdsResponse part = new TdsResponse();
            part.Write(type);
            part.Write((byte)newValue.Length);
            part.Write(newValue);
            part.Write((byte)oldValue.Length);
            part.Write(oldValue);
            Token(0xE3, part);
        }

        /// <summary>ENVCHANGE database and collation, LOGINACK for TDS 7.4, DONE.</summary>
        public void Login(string database)
        {
            TdsResponse part = new TdsResponse();
            part.Write((byte)1);
            part.WriteName(database);
            part.WriteName("master");
            Token(0xE3, part);
            EnvChange(7, TdsType.Collation, new byte[0]);
            part = new TdsResponse();
            part.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            part.WriteName("Microsoft SQL Server");
            part.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
            Token(0xAD, part);
            Done(0, 0, 0);
        }

        public void ReturnValue(int ordinal, string name, TdsType type, object value)
        {
            TdsResponse part = new TdsResponse();
            part.Write((byte)0xAC);
            part.Write((ushort)ordinal);
            part.WriteName(name);
            part.Write((byte)1);
            type.WriteInfo(part);
            type.WriteValue(part, value);
            Write(part.ToArray());
        }

        private void Token(byte token, TdsResponse part)
        {
            byte[] body = part.ToArray();
            Write(token);
            Write((ushort)body.Length);
            Write(body);
        }

        private void WriteName(string name)
        {
            Write((byte)Math.Min(name.Length, 128));
            Write(name.ToCharArray(), 0, Math.Min(name.Length, 128));
        }
    }
}
