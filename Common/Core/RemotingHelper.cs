/*
 * Builds and registers .NET Remoting channels with binary formatting, both outgoing client
 * channels and listening server channels, through one shared instance. Channel properties start
 * from the caller's dictionary, then get the channel name, then the bindTo and timeout values
 * supplied by event subscribers. Client channels are tracked under a Guid so they can be found by
 * name and protocol and unregistered later; server channels are returned to the caller and not
 * tracked. Client failures are reported through MessageLogged instead of being thrown, while
 * exceptions from server channel registration propagate.
 */
namespace Torretra.Helpers.Remoting
{
    using System;
    using System.Collections;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Http;
    using System.Runtime.Remoting.Channels.Tcp;
    using System.Runtime.Serialization.Formatters;

    /// <summary>
    /// Registers the Remoting channels of the program; settings of a channel ("bindTo", "timeout")
    /// are asked from the subscribers of GetClientChannelSetting / GetServerChannelSetting.
    /// </summary>
    public class RemotingHelper
    {
        /// <summary>
        /// The only settings asked of the event subscribers; any other client property must come
        /// through ClientChannelInfo.Properties.
        /// </summary>
        private static readonly string[] channelSettings = new string[] { "bindTo", "timeout" };
        private static readonly RemotingHelper current = new RemotingHelper();
        /// <summary>
        /// Maps each Guid from RegisterClientChannel to a two-element array of the
        /// ClientChannelInfo and the registered channel; every access locks its SyncRoot.
        /// </summary>
        private readonly Hashtable clientChannels = new Hashtable();

        public event GetChannelSettingEventHandler GetClientChannelSetting;
        public event GetChannelSettingEventHandler GetServerChannelSetting;
        public event LogMessageEventHandler MessageLogged;

        public static RemotingHelper Current
        {
            get { return current; }
        }

        public Guid RegisterClientChannel(ClientChannelInfo info)
        {
            try
            {
                IDictionary properties = GetProperties(info.Name, info.Properties, GetClientChannelSetting);
                BinaryClientFormatterSinkProvider sinkProvider = new BinaryClientFormatterSinkProvider();
                IChannel channel;
                // Any protocol other than http, including null, falls back to TCP.
                if (String.Equals(info.Protocol, "http", StringComparison.OrdinalIgnoreCase))
                {
                    channel = new HttpClientChannel(properties, sinkProvider);
                }
                else
                {
                    channel = new TcpClientChannel(properties, sinkProvider);
                }
                // Registration throws when a channel of the same name is already registered, which
                // ends in the catch below.
                ChannelServices.RegisterChannel(channel, false);
                Guid guid = Guid.NewGuid();
                lock (clientChannels.SyncRoot)
                {
                    clientChannels[guid] = new object[] { info, channel };
                }
                LogMessage(String.Format("Client channel {0} ({1}) registered", info.Name, info.Protocol));
                return guid;
            }
            catch (Exception ex)
            {
                // Failure is recorded on the info and signalled by Guid.Empty rather than an
                // exception, so callers must check the returned Guid.
                info.LastException = ex;
                LogMessage(String.Format("Client channel {0} ({1}) failed: {2}", info.Name, info.Protocol, ex.Message));
                return Guid.Empty;
            }
        }

        public Guid[] FindClientChannelsByInfo(ClientChannelInfo info)
        {
            ArrayList found = new ArrayList();
            lock (clientChannels.SyncRoot)
            {
                foreach (DictionaryEntry entry in clientChannels)
                {
                    ClientChannelInfo registered = (ClientChannelInfo)((object[])entry.Value)[0];
                    // Name must match exactly; a null Protocol in the query matches any protocol,
                    // while a given one matches ignoring case.
                    if (registered.Name == info.Name && (info.Protocol == null || String.Equals(registered.Protocol, info.Protocol, StringComparison.OrdinalIgnoreCase)))
                    {
                        found.Add(entry.Key);
                    }
                }
            }
            return (Guid[])found.ToArray(typeof(Guid));
        }

        public void UnRegisterClientChannel(Guid guid)
        {
            object[] registered;
            lock (clientChannels.SyncRoot)
            {
                // An unknown Guid, including Guid.Empty from a failed registration, reads as null
                // and its removal does nothing, so no channel is unregistered.
                registered = (object[])clientChannels[guid];
                clientChannels.Remove(guid);
            }
            if (registered != null)
            {
                // Runs after the lock is released, so other threads can look up or add channels
                // meanwhile.
                ChannelServices.UnregisterChannel((IChannel)registered[1]);
                LogMessage(String.Format("Client channel {0} unregistered", ((ClientChannelInfo)registered[0]).Name));
            }
        }

        public IChannel RegisterServerChannel(string name, string protocol, int port)
        {
            // Server channels take no caller properties: only name, bindTo, timeout and port are
            // set.
            IDictionary properties = GetProperties(name, null, GetServerChannelSetting);
            properties["port"] = port;
            BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
            // Full lets the formatter deserialize all types, which Remoting needs to accept object
            // references passed as arguments to server objects.
            serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
            BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();
            IChannel channel;
            if (String.Equals(protocol, "http", StringComparison.OrdinalIgnoreCase))
            {
                // The combined channel both listens on the port and makes outgoing calls, with the
                // binary formatter in both directions.
                channel = new HttpChannel(properties, clientProvider, serverProvider);
            }
            else
            {
                channel = new TcpChannel(properties, clientProvider, serverProvider);
            }
            ChannelServices.RegisterChannel(channel, false);
            LogMessage(String.Format("Server channel {0} ({1}) listens on port {2}", name, protocol, port));
            return channel;
        }

        private IDictionary GetProperties(string name, IDictionary given, GetChannelSettingEventHandler handler)
        {
            // Works on a copy, so adding the name and settings leaves the caller's Properties
            // dictionary unchanged.
            Hashtable properties = given != null ? new Hashtable(given) : new Hashtable();
            // Set after copying, so it replaces any name in the given properties.
            properties["name"] = name;
            foreach (string setting in channelSettings)
            {
                GetChannelSettingEventArgs e = new GetChannelSettingEventArgs(name, setting);
                // With no subscriber every setting stays null and is left out; e.g. a timeout in
                // the given properties survives unless a handler answers with its own value.
                if (handler != null)
                {
                    // All subscribers share one args object, so with several handlers the last one
                    // to set SettingValue wins.
                    handler(this, e);
                }
                if (e.SettingValue != null)
                {
                    properties[setting] = e.SettingValue;
                }
            }
            return properties;
        }

        private void LogMessage(string message)
        {
            // Copying the delegate first means an unsubscribe on another thread between the check
            // and the call cannot make this a null call.
            LogMessageEventHandler handler = MessageLogged;
            if (handler != null)
            {
                handler(this, new LogMessageEventArgs(message));
            }
        }
    }

    /// <summary>
    /// Describes a client channel to register; FindClientChannelsByInfo compares stored instances
    /// by Name and Protocol.
    /// </summary>
    public class ClientChannelInfo
    {
        private string name;
        private string protocol;
        private IDictionary properties;
        private Exception lastException;

        public ClientChannelInfo(string name, string protocol, IDictionary properties)
        {
            this.name = name;
            this.protocol = protocol;
            this.properties = properties;
        }

        public string Name
        {
            get { return name; }
        }

        public string Protocol
        {
            get { return protocol; }
        }

        public IDictionary Properties
        {
            get { return properties; }
        }

        public Exception LastException
        {
            get { return lastException; }
            // Set by RegisterClientChannel when registration throws; a later successful
            // registration does not clear it.
            set { lastException = value; }
        }
    }

    public delegate void GetChannelSettingEventHandler(object sender, GetChannelSettingEventArgs e);

    /// <summary>
    /// Passed to each settings subscriber with the channel and setting names; a subscriber answers
    /// by setting SettingValue, and null leaves the setting out.
    /// </summary>
    public class GetChannelSettingEventArgs : EventArgs
    {
        private string channelName;
        private string settingName;
        private object settingValue;

        public GetChannelSettingEventArgs(string channelName, string settingName)
        {
            this.channelName = channelName;
            this.settingName = settingName;
        }

        public string ChannelName
        {
            get { return channelName; }
        }

        public string SettingName
        {
            get { return settingName; }
        }

        public object SettingValue
        {
            get { return settingValue; }
            set { settingValue = value; }
        }
    }

    public delegate void LogMessageEventHandler(object sender, LogMessageEventArgs e);

    public class LogMessageEventArgs : EventArgs
    {
        private string message;

        public LogMessageEventArgs(string message)
        {
            this.message = message;
        }

        public string Message
        {
            get { return message; }
        }
    }
}
