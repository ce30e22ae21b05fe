/*
 * Remote endpoint that exposes the process-wide Global instance as the app server.
 * ExecuteOperation is forwarded to whatever IRemoteExecutor the ServiceManager provides, with the
 * name, version and arguments unchanged, and null is returned when no such service is registered.
 */
namespace Torretra.MWS.Server.Core
{
    using System.Web;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Tcp;
    using System.Runtime.Serialization.Formatters;
    using Torretra.MWS.Common.Interfaces;
    using Torretra.MWS.Server.Common;
    using Torretra.Core.Services;

    public class RemoteObjFactory : 
        RemoteObject , IRemoteObjFactory, IRemoteExecutor
    {
        #region IRemoteObjFactory Members

        public IAppServerGlobal AppServer
        {
            get { return Global.GetInstance(); }
        }

        #endregion

        #region IRemoteExecutor Members

        public object ExecuteOperation(string name, string version, params object[] arguments)
        {
            object result = null;
            IRemoteExecutor executor = Torretra.Core.Services.ServiceManager.Services.GetService(typeof(IRemoteExecutor)) as IRemoteExecutor;

            if (executor != null)
            {
                   result = executor.ExecuteOperation(name, version, arguments);
            }

            return result;
        }

        #endregion
    }
}
