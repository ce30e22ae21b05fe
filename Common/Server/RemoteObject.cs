namespace Torretra.MWS.Server.Common
{
    using System;

    /// <summary>
    /// Base of the objects the server hands out over Remoting: they live as long as the server.
    /// </summary>
    public class RemoteObject : MarshalByRefObject, IDisposable
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Dispose()
        {
            ObjectDispose();
        }

        protected virtual void ObjectDispose()
        {
        }
    }
}
