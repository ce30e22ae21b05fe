namespace Torretra.MWS.Common.Interfaces
{
    /// <summary>
    /// Kind of application server a proxy stands for. Compact and DataExchanger are the names the
    /// remote executor uses for the Client and AutomationManager proxies.
    /// </summary>
    public enum AppServerType
    {
        Client,
        Server,
        AutomationManager,
        Retail,
        CompactController,
        Compact = Client,
        DataExchanger = AutomationManager
    }

    public enum AppServerRunMode
    {
        SERVER
    }
}
