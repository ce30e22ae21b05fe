namespace Torretra.MWS.Server.Common
{
    using Torretra.MWS.Common.Interfaces;

    /// <summary>
    /// Objects of the server that the services reach without a reference to the server object.
    /// </summary>
    public sealed class GlobalScalarSet
    {
        private static IDataManager dataManager;

        private GlobalScalarSet()
        {
        }

        public static IDataManager DataManager
        {
            get { return dataManager; }
            set { dataManager = value; }
        }
    }
}
