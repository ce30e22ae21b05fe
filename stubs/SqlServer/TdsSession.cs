// Stand-in for Microsoft SQL Server: one client connection speaking TDS 7.4 (no encryption).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>Reads the client's TDS messages and answers them: PRELOGIN, LOGIN7, SQL batch, RPC, transaction manager.</summary>
    internal sealed class TdsSession
    {
        private static readonly byte[] PreloginAnswer =
        {
            0x00, 0x00, 0x1A, 0x00, 0x06, 0x01, 0x00, 0x20, 0x00, 0x01, 0x02, 0x00, 0x21, 0x00, 0x01,
            0x03, 0x00, 0x22, 0x00, 0x00, 0x04, 0x00, 0x22, 0x00, 0x01, 0xFF,
            0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02, 0x00, 0x00
        };
        private readonly StandInServer server;
        private readonly SqlEngine engine;
        private readonly TcpClient client;
        private readonly Stream stream;
        private readonly int spid;
        private int packetSize = 4096;
        private byte packetId;
        private long transactionId;
        private bool noCount;

        public TdsSession(StandInServer server, SqlEngine engine, TcpClient client, int spid)
        {
            this.server = server;
            this.engine = engine;
            this.client = client;
            this.spid = spid;
            client.NoDelay = true;
            stream = client.GetStream();
        }

        /// <summary>SET NOCOUNT: statements report no row counts.</summary>
        public bool NoCount
        {
            get { return noCount; }
            set { noCount = value; }
        }

        /// <summary>The last line of an exception's message (SQLite puts its own text after a heading).</summary>
        public static string MessageOf(Exception exception)
        {
            string message = exception.Message.Trim();
            return message.Substring(message.LastIndexOf('\n') + 1).Trim();
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type;
                    byte status;
                    byte[] message = ReadMessage(out type, out status);
                    if (message == null)
                    {
                        break;
                    }
                    if ((status & 0x08) != 0)
                    {
                        engine.Release(this);
                    }
                    Handle(type, message);
                }
            }
            catch (Exception ex)
            {
                if (!(ex is IOException || ex is ObjectDisposedException || ex is SocketException || ex is System.Threading.ThreadAbortException))
                {
                    Console.Error.WriteLine("SQL Server stand-in: connection {0} failed: {1}", spid, ex);
                }
            }
            finally
            {
                engine.Release(this);
                Close();
                server.Remove(this);
            }
        }

        public void Close()
        {
            client.Close();
        }

        #region Transactions

        public void BeginTransaction(TdsResponse response)
        {
            if (engine.Begin(this))
            {
                transactionId++;
                response.EnvChange(8, Descriptor(), new byte[0]);
            }
        }

        public void EndTransaction(TdsResponse response, bool commit)
        {
            if (!engine.End(this, commit))
            {
                throw new StandInException(String.Format("The {0} TRANSACTION request has no corresponding BEGIN TRANSACTION.", commit ? "COMMIT" : "ROLLBACK"));
            }
            response.EnvChange((byte)(commit ? 9 : 10), new byte[0], Descriptor());
        }

        private byte[] Descriptor()
        {
            return BitConverter.GetBytes(((long)spid << 32) | transactionId);
        }

        #endregion

        private void Handle(byte type, byte[] message)
        {
            if (type == 0x12)
            {
                Send(PreloginAnswer);
                return;
            }
            TdsResponse response = new TdsResponse(this);
            if (type == 0x10)
            {
                int size = BitConverter.ToInt32(message, 8);
                packetSize = size < 512 || size > 32767 ? 4096 : size;
                int count = BitConverter.ToUInt16(message, 70);
                response.EnvChange(1, count == 0 ? "master" : Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), count * 2), "master");
                response.EnvChange(7, TdsType.Collation, new byte[0]);
                response.LoginAck();
                response.DoneToken(TdsResponse.Done, 0, 0, 0);
            }
            else if (type == 0x06)
            {
                response.DoneToken(TdsResponse.Done, 0x20, 0, 0);
            }
            else
            {
                Request(type, message, response);
            }
            Send(response.ToArray());
        }

        private void Request(byte type, byte[] message, TdsResponse response)
        {
            int start = message.Length >= 4 ? BitConverter.ToInt32(message, 0) : 0;
            start = start < 4 || start > message.Length ? 0 : start;
            bool failed = false;
            try
            {
                engine.Enter(this);
                try
                {
                    if (type == 0x01)
                    {
                        new TSqlRunner(engine, this, response).RunBatch(Encoding.Unicode.GetString(message, start, message.Length - start), TSqlRunner.NewVariables());
                    }
                    else if (type == 0x03)
                    {
                        Rpc(new BinaryReader(new MemoryStream(message, start, message.Length - start)), response);
                    }
                    else if (type == 0x0E)
                    {
                        ushort request = BitConverter.ToUInt16(message, start);
                        if (request == 5)
                        {
                            BeginTransaction(response);
                        }
                        else if (request == 7 || request == 8)
                        {
                            EndTransaction(response, request == 7);
                        }
                    }
                    else
                    {
                        throw new StandInException(String.Format("The SQL Server stand-in does not handle TDS message type {0}.", type));
                    }
                }
                finally
                {
                    engine.Exit();
                }
            }
            catch (Exception ex)
            {
                response.Error(MessageOf(ex));
                failed = true;
            }
            response.DoneToken(type == 0x03 ? TdsResponse.DoneProc : TdsResponse.Done, (ushort)(failed ? 0x02 : 0x00), 0, 0);
        }

        /// <summary>An RPC: sp_executesql (by number or name) or a stored procedure by name; output parameters come back as RETURNVALUE.</summary>
        private void Rpc(BinaryReader reader, TdsResponse response)
        {
            response.InProcedure = true;
            ushort nameLength = reader.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : String.Empty) : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
            reader.ReadUInt16();
            List<string> names = new List<string>();
            List<object> values = new List<object>();
            List<TdsType> types = new List<TdsType>();
            List<bool> outputs = new List<bool>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                byte length = reader.ReadByte();
                if (length >= 0x80)
                {
                    break;
                }
                names.Add(length == 0 ? null : Encoding.Unicode.GetString(reader.ReadBytes(length * 2)));
                outputs.Add((reader.ReadByte() & 1) != 0);
                types.Add(TdsType.Read(reader));
                values.Add(types[types.Count - 1].ReadValue(reader));
            }
            TSqlRunner runner = new TSqlRunner(engine, this, response);
            List<KeyValuePair<string, object>> results = new List<KeyValuePair<string, object>>();
            int status = 0;
            if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                Dictionary<string, object> variables = TSqlRunner.NewVariables();
                for (int i = 2; i < names.Count; i++)
                {
                    variables[names[i]] = values[i];
                }
                runner.RunBatch(values.Count == 0 ? String.Empty : Convert.ToString(values[0]), variables);
                foreach (KeyValuePair<string, object> variable in variables)
                {
                    results.Add(variable);
                }
            }
            else if (procedure.Length == 0)
            {
                throw new StandInException("The SQL Server stand-in handles only sp_executesql among the procedures called by number.");
            }
            else
            {
                results = runner.CallProcedure(procedure, names, values, out status);
            }
            response.ReturnStatus(status);
            for (int i = 0; i < names.Count; i++)
            {
                if (outputs[i])
                {
                    string name = names[i] ?? (i < results.Count ? results[i].Key : String.Empty);
                    response.ReturnValue(i, name, types[i], TSqlRunner.Lookup(results, name));
                }
            }
        }

        #region Packets

        private byte[] ReadMessage(out byte type, out byte status)
        {
            byte[] header = new byte[8];
            MemoryStream message = new MemoryStream();
            type = 0;
            status = 0;
            bool first = true;
            while (ReadFully(header))
            {
                if (first)
                {
                    type = header[0];
                    status = header[1];
                    first = false;
                }
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(body))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
            return null;
        }

        private bool ReadFully(byte[] buffer)
        {
            int done = 0;
            while (done < buffer.Length)
            {
                int read = stream.Read(buffer, done, buffer.Length - done);
                if (read <= 0)
                {
                    return false;
                }
                done += read;
            }
            return true;
        }

        private void Send(byte[] payload)
        {
            int offset = 0;
            do
            {
                int size = Math.Min(packetSize - 8, payload.Length - offset);
                byte[] packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + size >= payload.Length ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[4] = (byte)(spid >> 8);
                packet[5] = (byte)spid;
                packet[6] = ++packetId;
                Array.Copy(payload, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            }
            while (offset < payload.Length);
        }

        #endregion
    }
}
