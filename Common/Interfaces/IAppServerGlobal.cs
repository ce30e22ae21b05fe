/*
 * Declares how clients reach the application server remotely: logon and sessions, messages and
 * events to clients, settings, logging, data access, creation of services and objects, and server
 * state. IAppServerObject lets an object receive the server interface through Initialize,
 * IRemoteObjFactory hands that interface out, and IRemoteExecutor runs operations picked by name
 * and version.
 */
namespace Torretra.MWS.Common.Interfaces
{
    using System;
    using System.Collections;
    using System.Data;
    using System.Globalization;
    using Torretra.Core.Interfaces;
    using Torretra.Core.Logger;
    using Torretra.MWS.Common.Data;

    /// <summary>
    /// The remote surface of the application server.
    /// </summary>
    public interface IAppServerGlobal
    {
        IAppServerProxyFactory AppServerProxyFactory { get; }
        IService GetRemoteService(string serviceType);
        IService RegisterRemoteService(string FullTypeName);
        int GetLastTicketsData(int PosNumber, out int LastShiftNo, out int LastTicketNo, out int LastMfNo);
        void RestrictNewConnections(bool restricted);
        void ExecuteServerAgentCommand(int command);
        CultureInfo ServerCurrentCultureInfo { get; }

        Guid ServerIdentifier { get; }
        object AppSetting(string key);
        Hashtable GetRegSettings();
        Hashtable GetGlobalSettings();
        ILogger Logger { get; }
        void RemoveSession(IUserSession currentSession);
        string GetSessionInfo(int userId);
        long GetMemoryInfo();
        /// <summary>
        /// Takes the client's callback object with its UserInfo and returns the session that
        /// members such as RemoveSession, GetClientObject and CurrentActivity take.
        /// </summary>
        IUserSession Logon(ITorretraClient clientObj, UserInfo userInfo);
        void ForciblyDisconnectAllClient(IUserSession currentSession);
        void ForciblyDisconnectClient(int userId);
        ITorretraClient GetClientObject(IUserSession userSession);
        void SendMessageToClient(IUserSession userSession, string msg, string caption, params object[] args);
        void SendMessageToClient(int userId, string msg, string caption);
        void SendMessageToAllClient(string msg, string caption);
        void SendEventToClient(int userId, object sender, EventArgs data);
        void SendEventToAllClient(object sender, EventArgs data);
        bool IsConnected { get; }
        IDataManager DataManagerObject { get; }
        ISessionManager SessionManager { get; }
        IUserSession CurrentSession { get; }
        /// <summary>
        /// Declared to return IAppServerObject, while GetNetObjectOfAnyType returns a plain object
        /// of any type.
        /// </summary>
        IAppServerObject GetNetObject(string AssemblyName, string FullTypeName);
        object GetNetObjectOfAnyType(string AssemblyName, string FullTypeName);
        void ConnectModelManager();
        string ServerName { get; }
        string DatabaseName { get; }
        object ModelManager { get; }
        AppServerRunMode RunMode { get; }
        string CurrentLanguage { get; }
        string GetResourceString(string stringID);
        DataRow CurrentActivity(IUserSession usr);
        bool SafeMode { get; }
        void TryToConnect();
        bool COSInstalled { get; }
    }

    public interface IAppServerObject
    {
        void Initialize(IAppServerGlobal appServerGlobal);
    }

    public interface IRemoteObjFactory
    {
        IAppServerGlobal AppServer { get; }
    }

    public interface IRemoteExecutor
    {
        object ExecuteOperation(string name, string version, params object[] arguments);
    }
}
