namespace Torretra.MWS.Server.Core
{
    using System;
    using Torretra.MWS.Common.Interfaces;

    // This factory extends the BaseNetFactory object
    // and activate any object related to the type passed.
    // This factory implement SingleCall instancing also
    // SingleCall instances are not hold in any cache.
    internal class ObjectFactory : Torretra.Helpers.Reflection.BaseNetFactory
    {
        private IAppServerGlobal appServerGlobal;

        #region Constructors
        // Create the factory and keeps a reference to the app server global object
        internal ObjectFactory(Global appGlobal)
        {
            this.appServerGlobal = appGlobal;
        }
        #endregion
        #region Pseudo private members
        // Virtual function called by the CreateNetObjectFromType function
        // to allow for the creation of the object pointed by the type.
        // This method also perform verification and initialization, if 
        // required, to support specific object types.
        protected override object GetNetObjectFromType(Type usertype, bool isCashedObject, object[] args)
        {
            object result;

            result = base.GetNetObjectFromType(usertype, isCashedObject, args);

            // The object gets the app server global before it is returned. A failure is wrapped
            // with the requested type, so the caller never receives an object whose Initialize
            // threw.
            if (result is IAppServerObject)
            {
                try
                {
                    ( (IAppServerObject) result ).Initialize(appServerGlobal);
                }
                catch (Exception ex)
                {
                    throw new AppServerObjectInitializeException(usertype, ex);
                }
            }

            return result;
        }
        #endregion
    }
}
