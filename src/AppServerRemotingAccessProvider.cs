using System;
using System.Threading;
using System.Collections;
using Torretra.Helpers.Data.Interfaces;
using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Server.Core;
using System.Collections.Generic;
using Torretra.Core.Configuration;

using  Torretra.MWS.Common.Data;

namespace Torretra.MWS.Server.Core
{
    public class AppServerRemotingAccessProvider : MarshalByRefObject
	{
        private Guid channelGuid = Guid.Empty;
		private readonly object syncRoot = new object();
		/// <summary>
		/// A value of -1 means uninitialized, and Initialize accepts values only while it is
		/// negative, so any later calls are ignored.
		/// </summary>
		private int exceptionsMaxCount = -1;
		private Queue<string> logMessages = new Queue<string>();

		private AppServerType serverType;
		private string channelName = null;
		private string standartProtocol = null;
		private string standartPort = null;
		private string standartHost = null;

		public string[] LogMessages
		{
			get
			{
				string[] retVal = null;

				lock(syncRoot)
				{
					retVal = logMessages.ToArray();
					logMessages.Clear();
				}

				return retVal;
			}
		}

		public void Initialize(AppServerType serverType, string channelName, int exceptionsMaxCount,
			string standartProtocol, string standartPort, string standartHost)
		{
			lock(syncRoot)
			{
				if	(this.exceptionsMaxCount < 0)
				{
					this.serverType = serverType;
					this.channelName = channelName;
					this.exceptionsMaxCount = exceptionsMaxCount;
					this.standartProtocol = standartProtocol;
					this.standartPort = standartPort;
					this.standartHost = standartHost;
				}
			}
		}

		#region IAppServerComponentExecutor Members

		public IAppServerProxy RemoteAppServer
		{
			get
			{
				IAppServerProxy retVal = null;

				bool retry;
				int retryCount = 0;
				// With exceptionsMaxCount 10, up to 11 attempts run. A failure on the 11th
				// rethrows the exception, while a disconnected answer on the 11th ends the loop
				// and returns the proxy it got.
				while	(true)
					{
						retryCount++;
						retry = false;
						try
						{
							IAppServerGlobal mainServer = StandartAppServer;
							IAppServerProxyFactory factory = mainServer.AppServerProxyFactory;
							retVal = factory.GetAppServerProxyFromType(AppServerType.Server);
							retry = !mainServer.IsConnected;
						}
						catch	(Exception)
						{
								retry = true;
								retVal = null;
								// Unregisters the channel this instance registered, if any, before
								// the next attempt.
								ClearChanelInfo();
						if	(retryCount > this.exceptionsMaxCount)
							{
								throw;
							}
						}

						if	((retry == false) || (retryCount > this.exceptionsMaxCount))
						{
							break;
						}
						System.Threading.Thread.Sleep(1000);
					}

				return retVal;
			}
		}
		#endregion
		#region Utility methods
		private void LogMessage(string message)
		{
			lock(syncRoot)
			{
				logMessages.Enqueue(message);
			}
		}
		private IAppServerGlobal StandartAppServer
		{
			get
			{
				string connectionString = null;
				IAppServerGlobal appServer = null;
				try
				{
					connectionString = String.Format(" (protocol - {0}, host - {1}, port - {2})", standartProtocol, standartHost, standartPort);
					
					if	(connectionString != null)
					{
						LogMessage("Retail server is connecting to compact server" + connectionString);
					}

					// Channels are looked up by name only, so any existing channel with this name
					// is reused and channelGuid is left unchanged.
					Guid[] clientChannels = Torretra.Helpers.Remoting.RemotingHelper.Current.FindClientChannelsByInfo(new Torretra.Helpers.Remoting.ClientChannelInfo(this.channelName, null, null));

					if (clientChannels == null || clientChannels.Length <= 0)
					{
						ClearChanelInfo();

						try
						{
							Torretra.Helpers.Remoting.ClientChannelInfo channelInfo = new Torretra.Helpers.Remoting.ClientChannelInfo(this.channelName, this.standartProtocol, null);

							Guid guid = Torretra.Helpers.Remoting.RemotingHelper.Current.RegisterClientChannel(channelInfo);

							if	(channelInfo.LastException != null)
							{
								// A registration failure reported through LastException is
								// rethrown so that the catch below logs it.
								throw channelInfo.LastException;
							}

							lock	(syncRoot)
							{
								// An empty guid is not stored, which leaves ClearChanelInfo
								// nothing to unregister.
								if	(guid != Guid.Empty)
								{
									channelGuid = guid;
								}
							}

							if	(connectionString != null)
							{
								LogMessage(String.Format("Client channel for Compact server {0} is initialized on Retail server", connectionString));
							}
						}
						catch
						{
							if	(connectionString != null)
							{
								LogMessage(String.Format("Unable to initialize client channel for Compact server {0} on Retail server", connectionString));
							}
							throw;
						}
					}

					string url = String.Format("{0}://{1}:{2}/RemoteObjFactory.rem",
						standartProtocol, standartHost, standartPort);

					try
					{
						IRemoteObjFactory appServerFactory = (IRemoteObjFactory)Activator.GetObject(
							typeof(IRemoteObjFactory), url);
						appServer = appServerFactory.AppServer;
					}
					catch (Exception ex)
					{
						LogMessage(ex.ToString());
						appServer = null;
						// The outer catch logs this exception again before it propagates.
						throw;
					}
				}
				catch (Exception ex)
				{
					LogMessage(ex.ToString());
					appServer = null;
					throw;
				}

				return appServer;
			}
		}
		
		private void ClearChanelInfo()
		{
			try
			{
				Guid oldGuid = Guid.Empty;

				lock (syncRoot)
				{
					oldGuid = channelGuid;
					channelGuid = Guid.Empty;
				}

				if (oldGuid != Guid.Empty)
				{
					Torretra.Helpers.Remoting.RemotingHelper.Current.UnRegisterClientChannel(oldGuid);
				}
			}
			catch	{}
		}
		/// <summary>
		/// Returning null gives the object an infinite remoting lease, so a cross-domain helper
		/// stays alive for as long as it is cached.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}
		#endregion
	}
}
