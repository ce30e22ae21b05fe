// Stand-in for Microsoft SQL Server: one client connection speaking TDS 7.4 (PRELOGIN, LOGIN7, SQL batch, RPC, transactions, attention).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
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
        private readonly int spid;
        private byte packetId;
        private long transactionId;

        public TdsSession(StandInServer server, SqlEngine engine, TcpClient client, int spid)
        {
            this.server = server;
            this.engine = engine;
            this.client = client;
            this.spid = spid;
            client.NoDelay = true;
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
                BinaryReader reader = new BinaryReader(client.GetStream());
                MemoryStream message = new MemoryStream();
                for (byte[] header = reader.ReadBytes(8); header.Length == 8; header = reader.ReadBytes(8))
                {
                    if ((header[1] & 0x08) != 0)
                    {
                        engine.Release(this);
                    }
                    byte[] body = reader.ReadBytes(((header[2] << 8) | header[3]) - 8);
                    message.Write(body, 0, body.Length);
                    if ((header[1] & 0x01) != 0)
                    {
                        Handle(header[0], message.ToArray());
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!(ex is IOException || ex is ObjectDisposedException))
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

        private void Handle(byte type, byte[] message)
        {
            TdsResponse response = new TdsResponse();
            if (type == 0x12)
            {
                // The same fixed PRELOGIN answer goes out whatever the client's PRELOGIN holds;
                // SQL Server builds its answer from the client's options.
                response.Write(PreloginAnswer);
            }
            else if (type == 0x10)
            {
                // Only the database name is read from LOGIN7, and user name and password are never
                // checked; SQL Server authenticates the login.
                response.Login(Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2));
            }
            else if (type == 0x06)
            {
                // Attention only gets a DONE with the attention bit; because requests run one at a
                // time on this loop, nothing is cancelled. SQL Server stops the running batch
                // first.
                response.Done(0x20, 0, 0);
            }
            else
            {
                Request(type, message, response);
            }
            Send(response.ToArray());
        }

        /// <summary>A SQL batch (1), an RPC (3) or a transaction request (14: begin 5, commit 7, rollback 8), after ALL_HEADERS.</summary>
        private void Request(byte type, byte[] message, TdsResponse response)
        {
            int status = 0;
            response.InProcedure = type == 0x03;
            try
            {
                engine.Enter(this);
                int start = BitConverter.ToInt32(message, 0);
                // Transaction requests other than begin, commit and rollback do nothing here,
                // apart from the final DONE; SQL Server also handles other request types, such as
                // save points.
                int request = type == 0x0E ? BitConverter.ToUInt16(message, start) : 0;
                if (type == 0x01)
                {
                    new TSqlRunner(engine, response, Encoding.Unicode.GetString(message, start, message.Length - start)).Run();
                }
                else if (type == 0x03)
                {
                    Rpc(new BinaryReader(new MemoryStream(message, start, message.Length - start), Encoding.Unicode), response);
                }
                else if (request == 5 && engine.Begin(this))
                {
                    response.EnvChange(8, BitConverter.GetBytes(++transactionId), new byte[0]);
                }
                else if (request == 7 || request == 8)
                {
                    engine.End(this, request == 7);
                    response.EnvChange((byte)(request + 2), new byte[0], BitConverter.GetBytes(transactionId));
                }
            }
            catch (Exception ex)
            {
                response.Error(MessageOf(ex));
                status = 0x02;
            }
            finally
            {
                engine.Exit();
            }
            response.Done(status, 0, 0);
        }

        /// <summary>sp_executesql (procedure number 10; parameters after the second are its variables) or a procedure by name.</summary>
        private void Rpc(BinaryReader reader, TdsResponse response)
        {
            ushort nameLength = reader.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? null : new string(reader.ReadChars(nameLength));
            reader.ReadBytes(nameLength == 0xFFFF ? 4 : 2);
            List<string> names = new List<string>();
            List<object> values = new List<object>();
            List<TdsType> types = new List<TdsType>();
            List<bool> outputs = new List<bool>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                byte length = reader.ReadByte();
                names.Add(length == 0 ? null : new string(reader.ReadChars(length)));
                outputs.Add((reader.ReadByte() & 1) != 0);
                types.Add(TdsType.Read(reader));
                values.Add(types[types.Count - 1].ReadValue(reader));
            }
            TSqlRunner runner;
            if (procedure == null)
            {
                runner = new TSqlRunner(engine, response, (string)values[0]);
                for (int i = 2; i < names.Count; i++)
                {
                    runner.Variables[names[i]] = values[i];
                }
                runner.Run();
            }
            else
            {
                runner = TSqlRunner.Call(engine, response, procedure, names, values);
            }
            response.Write((byte)0x79);
            response.Write(runner.Status);
            for (int i = 0; i < names.Count; i++)
            {
                if (outputs[i])
                {
                    string name = runner.NameOf(names[i], i);
                    response.ReturnValue(i, name, types[i], runner.ValueOf(name));
                }
            }
        }

        private void Send(byte[] payload)
        {
            // Packets are cut at 4096 bytes, header included, whatever packet size the client's
            // LOGIN7 asked for; SQL Server uses the negotiated size.
            for (int offset = 0; offset < payload.Length; offset += 4088)
            {
                int size = Math.Min(4088, payload.Length - offset);
                byte[] packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + size == payload.Length ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[4] = (byte)(spid >> 8);
                packet[5] = (byte)spid;
                packet[6] = ++packetId;
                Array.Copy(payload, offset, packet, 8, size);
                client.GetStream().Write(packet, 0, packet.Length);
            }
        }
    }
}
