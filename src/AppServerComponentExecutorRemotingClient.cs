/*
 * Runs commands on a remote application server. ExecuteCommand serializes the local component, has
 * the remote proxy deserialize it, and forwards the call to that remote component's own executor,
 * copying back arguments and execution data. The proxy comes from an
 * AppServerRemotingAccessProvider that is created lazily, either in-process or in a separate
 * AppDomain, and cached per executor. If no proxy is obtained, that domain is unloaded and the
 * cache is cleared, so the next call builds a new helper. InitParameters reads the retry limit and
 * connection settings from configuration once, chosen by server type.
 */
namespace Torretra.MWS.Server.Core
{
    using System;
	using System.Reflection;
	using Torretra.MWS.Common.Interfaces;
	
    internal class AppServerComponentExecutorRemotingClient : AppServerComponentExecutorBase
    {
		private AppServerRemotingAccessProvider connectionStarter = null;
		private bool createNewAppDomain = false;
		/// <summary>
		/// A value of -1 marks the parameters as not yet loaded; InitParameters replaces it with
		/// the configured value or 10.
		/// </summary>
		private int exceptionsMaxCount = -1;
		private AppServerType serverType;
		private string channelName = null;
		private string standartProtocol = null;
		private string standartPort = null;
		private string standartHost = null;
		/// <summary>
		/// The lock object is static, so it is shared by all executors even though the fields it
		/// guards belong to each instance.
		/// </summary>
		private static readonly object syncRoot = new object();
		
		protected internal AppServerComponentExecutorRemotingClient(Torretra.MWS.Common.Interfaces.IAppServerComponent component) : base(component)
		{
		}

		#region IAppServerComponentExecutor Members
		internal void InitParameters()
		{
			lock (syncRoot)
			{
				if (this.exceptionsMaxCount < 0)
				{
					string exceptionsMaxCount = 
						(Torretra.Core.Configuration.ConfigTree.AppSetting("AppServersConnectionExceptionsMaxCount") as string);

					// A missing, non-numeric or negative setting falls back to 10; for example
					// "abc" gives 10 and "3" gives 3.
					if (exceptionsMaxCount == null || !int.TryParse(exceptionsMaxCount, out this.exceptionsMaxCount) || this.exceptionsMaxCount < 0)
					{
						this.exceptionsMaxCount = 10;
					}

					// Component must implement IAppServerComponentFactory, otherwise this cast
					// throws InvalidCastException.
					serverType = ((IAppServerComponentFactory)Component).AppServerTypeProvider.AppServerType;
					
					// Server types outside these three branches leave the channel name and
					// connection settings null.
					if	(serverType == AppServerType.Compact)
					{
						channelName = "AppServerComponentExecutorRemotingClientChannel";
						standartProtocol = (string)Torretra.Core.Configuration.ConfigTree.AppSetting("protocol_NC");
						standartPort = (string)Torretra.Core.Configuration.ConfigTree.AppSetting("port_NC");
						standartHost = (string)Torretra.Core.Configuration.ConfigTree.AppSetting("host_NC");
					}
					else if	(serverType == AppServerType.Retail || serverType == AppServerType.CompactController)
					{
						channelName = "AppServerComponentExecutorRemotingClientChannel";
						standartProtocol = (string)Torretra.Core.Configuration.ConfigTree.AppSetting("protocol_NR_NCC");
						standartPort = (string)Torretra.Core.Configuration.ConfigTree.AppSetting("port_NR_NCC");
						standartHost = (string)Torretra.Core.Configuration.ConfigTree.AppSetting("host_NR_NCC");
					}
					else if	(serverType == AppServerType.DataExchanger)
					{
						channelName = "DataExchangeComponentExecutorRemotingClientChannel";
						standartProtocol = (string)Torretra.Core.Configuration.ConfigTree.AppSetting("protocol_NR_NCC_DE");
						standartPort = (string)Torretra.Core.Configuration.ConfigTree.AppSetting("port_NR_NCC_DE");
						standartHost = (string)Torretra.Core.Configuration.ConfigTree.AppSetting("host_NR_NCC_DE");
					}
				}
			}
		}

		public override object ExecuteCommand(string name, int flags, ref object[] arguments, out object[] executionData)
		{
			executionData = null;
			
			object retObject = null;

			if	(!String.IsNullOrEmpty(name))
			{
				object serializedParentComponent = Component.ComponentServer.SerializeAppServerComponent(Component);

				Torretra.MWS.Common.Interfaces.IAppServerProxy appServer = RemoteAppServer;
				if (appServer != null && serializedParentComponent != null)
				{
					IAppServerComponent component = appServer.DeserializeAppServerComponent(serializedParentComponent);

					if	(component != null)
					{
						using	(AppServerComponentExecutorRegistrator registrator = new AppServerComponentExecutorRegistrator(this))
						{
							object[] execData = null;
							object[] componentExecutionParameters = arguments;

							// The command runs on the remote component's executor, and its ref
							// arguments and execution data replace the caller's.
							retObject = component.ComponentExecutor.ExecuteCommand(name, flags, ref componentExecutionParameters, out execData);
							arguments = componentExecutionParameters;
							executionData = execData;
						}
					}
				}
			}

			return retObject;
		}
		#endregion

		#region Utility methods

		private IAppServerProxy RemoteAppServer
		{
			get
			{
				this.InitParameters();
				
				IAppServerProxy appServer = null;
				AppDomainSetup ads = new AppDomainSetup();
				ads.LoaderOptimization = LoaderOptimization.SingleDomain;
				AppDomain crossDomainObj = null;
				AppServerRemotingAccessProvider serverHelper = null;

				lock(syncRoot)
				{
					serverHelper = this.connectionStarter;
				}

				if (serverHelper == null)
				{
					if (this.createNewAppDomain)
					{
						string helperAssName = System.Reflection.Assembly.GetExecutingAssembly().FullName;
						string helperTypeName = typeof(AppServerRemotingAccessProvider).FullName;
						// The helper is created inside the new domain and unwrapped as a
						// MarshalByRefObject proxy, so its remoting channel registration happens
						// in that domain.
						crossDomainObj = AppDomain.CreateDomain(String.Format("TorretraRetailToCompactConnectionAppDomain - {0}, {1}", helperAssName, helperTypeName), AppDomain.CurrentDomain.Evidence, ads);
						serverHelper = crossDomainObj.CreateInstanceAndUnwrap(helperAssName, helperTypeName) as AppServerRemotingAccessProvider;
					}
					else
					{
						serverHelper = new AppServerRemotingAccessProvider();
					}

					if (serverHelper != null)
					{
						serverHelper.Initialize(serverType, channelName, exceptionsMaxCount,
							this.standartProtocol, this.standartPort, this.standartHost);

						lock (syncRoot)
						{
							if	(serverHelper != this.connectionStarter)
							{
								this.connectionStarter = serverHelper;
							}
						}
					}
				}

				if	(serverHelper != null)
				{
					appServer = serverHelper.RemoteAppServer;
					// Reading LogMessages drains the helper's queue, so each queued message is
					// logged here only once.
					string[] logMessages = serverHelper.LogMessages;
					if	(logMessages != null)
					{
						foreach	(string message in logMessages)
						{
							Global.Log.LogMsg(null, message);
						}
					}
				}
				
				// A failed connection discards the cached helper and unloads any domain created in
				// this call; errors from the unload are swallowed.
				if (appServer == null)
				{
					try
					{
						if (crossDomainObj != null)
						{
							AppDomain.Unload(crossDomainObj);
						}
					}
					catch{}

					lock(syncRoot)
					{
						this.connectionStarter = null;
					}
				}

				return appServer;
			}
		}
		#endregion
	}
}
