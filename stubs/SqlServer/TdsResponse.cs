// Stand-in for Microsoft SQL Server: the tokens of one TDS response, gathered before sending.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>Builds the token stream answering one client request.</summary>
    internal sealed class TdsResponse
    {
        public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        private const string ServerName = "STANDIN";
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;
        private readonly TdsSession session;
        private bool inProcedure;

        public TdsResponse(TdsSession session)
        {
            this.session = session;
            writer = new BinaryWriter(stream, Encoding.Unicode);
        }

        /// <summary>Whether statements end with DONEINPROC (inside an RPC) rather than DONE.</summary>
        public bool InProcedure
        {
            get { return inProcedure; }
            set { inProcedure = value; }
        }

        public byte[] ToArray()
        {
            writer.Flush();
            return stream.ToArray();
        }

        /// <summary>COLMETADATA, ROWs and DONE for a statement's result set.</summary>
        public void ResultSet(QueryResult result)
        {
            MemoryStream buffer = new MemoryStream();
            BinaryWriter tokens = new BinaryWriter(buffer, Encoding.Unicode);
            TdsType[] types = new TdsType[result.Names.Length];
            tokens.Write((byte)0x81);
            tokens.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                types[i] = TdsType.ForColumn(result.Types[i], result.Rows, i);
                tokens.Write(0u);
                tokens.Write((ushort)1);
                types[i].WriteInfo(tokens);
                WriteName(tokens, result.Names[i]);
            }
            foreach (object[] row in result.Rows)
            {
                tokens.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                {
                    types[i].WriteValue(tokens, row[i]);
                }
            }
            tokens.Flush();
            buffer.WriteTo(stream);
            StatementDone("SELECT", result.Rows.Count);
        }

        /// <summary>DONE (or DONEINPROC) with MORE and, unless NOCOUNT is on, COUNT.</summary>
        public void StatementDone(string verb, long count)
        {
            ushort command = (ushort)(verb == "SELECT" ? 0xC1 : verb == "INSERT" ? 0xC3 : verb == "DELETE" ? 0xC4 : 0xC5);
            bool noCount = session != null && session.NoCount;
            DoneToken(inProcedure ? DoneInProc : Done, (ushort)(noCount ? 0x01 : 0x11), command, count);
        }

        public void DoneToken(byte token, ushort status, ushort command, long count)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write(command);
            writer.Write(count);
        }

        /// <summary>ERROR, class 16, which the client raises as SqlException.</summary>
        public void Error(string message)
        {
            if (message.Length > 4000)
            {
                message = message.Substring(0, 4000);
            }
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 2 * ServerName.Length + 1 + 4));
            writer.Write(50000);
            writer.Write((byte)1);
            writer.Write((byte)16);
            writer.Write((ushort)message.Length);
            writer.Write(Encoding.Unicode.GetBytes(message));
            WriteName(writer, ServerName);
            WriteName(writer, String.Empty);
            writer.Write(1);
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(3 + newValue.Length + oldValue.Length));
            writer.Write(type);
            writer.Write((byte)newValue.Length);
            writer.Write(newValue);
            writer.Write((byte)oldValue.Length);
            writer.Write(oldValue);
        }

        /// <summary>ENVCHANGE with B_VARCHAR values (database, language, packet size).</summary>
        public void EnvChange(byte type, string newValue, string oldValue)
        {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
            writer.Write(type);
            WriteName(writer, newValue);
            WriteName(writer, oldValue);
        }

        /// <summary>LOGINACK for TDS 7.4.</summary>
        public void LoginAck()
        {
            string program = "Microsoft SQL Server";
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + 1 + 2 * program.Length + 4));
            writer.Write((byte)1);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteName(writer, program);
            writer.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
        }

        public void ReturnStatus(int status)
        {
            writer.Write((byte)0x79);
            writer.Write(status);
        }

        /// <summary>RETURNVALUE for an output parameter, in the type the client declared.</summary>
        public void ReturnValue(int ordinal, string name, TdsType type, object value)
        {
            MemoryStream buffer = new MemoryStream();
            BinaryWriter token = new BinaryWriter(buffer, Encoding.Unicode);
            token.Write((byte)0xAC);
            token.Write((ushort)ordinal);
            WriteName(token, name);
            token.Write((byte)1);
            token.Write(0u);
            token.Write((ushort)1);
            type.WriteInfo(token);
            type.WriteValue(token, value);
            token.Flush();
            buffer.WriteTo(stream);
        }

        private static void WriteName(BinaryWriter target, string name)
        {
            string text = name.Length > 128 ? name.Substring(0, 128) : name;
            target.Write((byte)text.Length);
            target.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
