/*
 * Empties the connection table of .NET Remoting's internal SocketCache type. It uses reflection to
 * read the non-public static _connections field as a Hashtable and clears it. Any failure is
 * swallowed, so the call never throws: a missing type or field, or a value that is not a Hashtable
 * and leaves a null reference on Clear.
 */
namespace Torretra.MWS.Server.Core
{
    using System;
    using System.Reflection;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Tcp;
    using System.Runtime.Serialization.Formatters;
    using System.Collections;
    using Torretra.MWS.Common.Interfaces;
    using Torretra.MWS.Server.Common;
    using Torretra.Core.Configuration;
    using Torretra.Core.Information;

    public class RemoteHelper
    {
        public static void ClearConnectionPool()
        {
            try
            {
                Type type = typeof(System.Runtime.Remoting.Channels.BinaryClientFormatterSink).Assembly.GetType(@"System.Runtime.Remoting.Channels.SocketCache");

                object objConnections = type.InvokeMember("_connections", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.GetField, null, null, null);

                System.Collections.Hashtable connections = objConnections as System.Collections.Hashtable;

                connections.Clear();
            }
            catch (Exception)
            {
            }
        }
    }
}
