namespace Torretra.MWS.Server.Services
{
    using Torretra.Core.Interfaces;
    using Torretra.MWS.Server.Common;

    /// <summary>
    /// The server's resource service, loaded by name at the start.
    /// </summary>
    public class ServerResourceService : RemoteObject, IService
    {
        #region IService Members

        public void InitializeService()
        {
        }

        #endregion
    }
}
