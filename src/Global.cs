/*
 * Builds and holds the one server-wide object for the process. It is created under a lock by the
 * first GetInstance or Initialize call. Construction loads configuration and services and creates
 * the data, model and session managers through an object factory. It then connects to the database
 * and writes settings, version and flag rows before it returns, and it throws if the connection
 * fails. Afterwards most public members delegate: security and session calls go to the session
 * manager, data and folder-tree calls to the data manager, model calls by reflection to the model
 * manager, and POS backup, restore, report and end-of-day calls to services found in the service
 * manager. Messages and events go asynchronously to client objects kept as values in the session
 * table, which is enumerated only under its SyncRoot.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Reflection;
using System.ComponentModel;
using System.Globalization;
using System.ServiceProcess;
using System.Net;
using System.Xml;

using Microsoft.ApplicationBlocks.ExceptionManagement;

using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Common.RelationalModel.Interfaces;
using Torretra.Core.Services;
using Torretra.Core.Interfaces;
using Torretra.Core.Logger;
using Torretra.Core.Configuration;
using Torretra.Core.Information;
using Torretra.Helpers.Data.Interfaces;
using Torretra.Helpers.Remoting;
using Torretra.MWS.Server.Common;
using Torretra.MWS.Server.Core.Information;
using Torretra.MWS.Common.Helpers;
using Torretra.MWS.Common.Data;

namespace Torretra.MWS.Server.Core
{
    public class Global : Torretra.MWS.Server.Common.RemoteObject, IAppServerGlobal, IModelManagerOwner, ISecurityManager, IFolderTreeBuilder, 
        IStockServicePOS, IEODServicePOS, IBackupServicePOS, IRestoreServicePOS, IReportServicePOS, IDisposable, IServerHelper
    {
        /// <summary>
        /// Name under which the POS computer query is registered in the execution storage and by
        /// which DelayedCallBack and GetPosComputers recognise it; all three must use the same
        /// string.
        /// </summary>
        private const string strGetPosComputersStorage = "GetPosComputers";
        public static readonly ILogger Log = CLoggerManager.GetLogger();
        /// <summary>
        /// No member of this class assigns this field, so RunMode and GlobRunMode report SERVER.
        /// </summary>
        private static AppServerRunMode m_RunMode = AppServerRunMode.SERVER;

        private const string userlogfolder = "UsersLog";
        private const string resfolder = "resources";

        /// <summary>
        /// Created in the constructor with this object as its owner, before the managers exist.
        /// </summary>
        private IAppServerProxyFactory appServerProxyFactory;
        private IDataManager m_DataManager;
        private ObjectFactory objectFactory;
        /// <summary>
        /// Stored procedure names passed to the data manager when app settings and the installed
        /// version are written at startup.
        /// </summary>
        private string m_procSetAppSetting = "sp_SetAppSetting";
        private string m_procSetInstalledVersion = "sp_SetInstalledVersion";
        
        /// <summary>
        /// Holds the user activity data set read from the UsersLog folder; LoadActivity fills it
        /// and WriteActivity saves it.
        /// </summary>
        private XmlDataDocument m_DocActivity;
        private SortedList m_ResCollection;

        private ISessionManager m_SessionManager;
        /// <summary>
        /// Typed as object because every call to it goes through reflection by method name
        /// (Initialize, GetDefaultModel, GetModel, GetModelInfo, SetModel).
        /// </summary>
        private object m_ModelManager;
        
        /// <summary>
        /// Static, so it is shared across the process and is Guid.Empty until Initialize stores the
        /// caller's value after the instance exists.
        /// </summary>
        private static Guid serverIdentifier;

        /// <summary>
        /// Runs and caches named delayed queries; only the POS computer query is registered here,
        /// and CancelAll in ObjectDispose stops it.
        /// </summary>
        private ExecutionStorage storage = new ExecutionStorage(20000);

        /// <summary>
        /// Read once in the constructor from SystemInfo, so later changes there are not seen by
        /// HOSInstalled and COSInstalled.
        /// </summary>
        private bool m_HOSInstalled;
        private bool m_COSInstalled;

        /// <summary>
        /// Private, so instances come only from InitializeInstance. Any exception thrown here
        /// leaves no instance behind, and the next GetInstance or Initialize call builds a new one.
        /// </summary>
        private Global()
        {
            Log.LogMsg(this, "Starting initialize server global object...");            
            // Removing before adding keeps at most one subscription of this object's handler on
            // each static RemotingHelper event.
            RemotingHelper.Current.GetClientChannelSetting -= new GetChannelSettingEventHandler(RemotingHelper_GetChannelSetting);
            RemotingHelper.Current.GetClientChannelSetting += new GetChannelSettingEventHandler(RemotingHelper_GetChannelSetting);
            RemotingHelper.Current.GetServerChannelSetting -= new GetChannelSettingEventHandler(RemotingHelper_GetChannelSetting);
            RemotingHelper.Current.GetServerChannelSetting += new GetChannelSettingEventHandler(RemotingHelper_GetChannelSetting);
            RemotingHelper.Current.MessageLogged -= new LogMessageEventHandler(RemotingHelper_MessageLogged);
            RemotingHelper.Current.MessageLogged += new LogMessageEventHandler(RemotingHelper_MessageLogged);
            appServerProxyFactory = new AppServerProxyFactory(this);
        
            // Must run first: it creates the data, model and session managers that LocalConnect,
            // ConnectModelManager and the Load methods use.
            InitializeManagers();
            m_HOSInstalled = SystemInfo.CurrentInfo.HosInstalled;
            m_COSInstalled = SystemInfo.CurrentInfo.CosInstalled; 

            // Without a database connection the server cannot run, so construction fails and
            // InitializeInstance drops the half-built object set inside InitializeManagers.
            if (!LocalConnect())
            {
                throw new Exception("Unable to establish DB connection!");
            }

            // Runs after the database connection, and a failure is rethrown, so the constructor
            // aborts when the relational model file cannot be loaded.
            ConnectModelManager();
            // This step rethrows its errors, so a failed settings write aborts startup. The
            // version and DE flag writes that follow only log their errors.
            LoadAppSettingsIntoDatabase();
            LoadInstVersionIntoDB();
            
            LoadDEConfigurationIntoDatabase();

            // Registered after the data writes, so the first POS computer query runs against a
            // connected data manager.
            InitExecutionStorage();
            LoadActivity();

            Log.LogMsg(this, "Server global object successfully initialized...");
        }

        private void InitExecutionStorage()
        {
            Log.LogMsg(this, "Start initialize global execution storage...");
            // pos computers business status check
            if (!this.m_COSInstalled && !SystemInfo.CurrentInfo.IsConfigurationDefined("Configuration_DE_external"))
            {
                // The query is registered only when COS is not installed and no external DE
                // configuration is defined; otherwise GetPosComputers reads a name that was never
                // registered here.
                storage.Execute(strGetPosComputersStorage, TimeSpan.MinValue, null, new ExecutionStorage.DelayedCallBack(this.DelayedCallBack));
            }
            Log.LogMsg(this, "End initialize global execution storage...");
        }
        
        /// <summary>
        /// Callback that the execution storage invokes with the registered name. Unknown names fall
        /// through and yield null. A null from the POS query becomes an exception, so a failure is
        /// not cached as an empty result.
        /// </summary>
        private object DelayedCallBack(ExecutionStorage executor, string name, object data)
        {
            object result = null;
            switch (name)
            {
                case strGetPosComputersStorage:
                    result = TorretraDataHelper.Instance.GetPosComputers();
                    if (result == null)
                    {
                        throw new Exception("Error: Method GetPosComputers() has returned null result!");
                    }
                    break;                               
            }
            return result;
        }

        private void RemotingHelper_MessageLogged(object sender, LogMessageEventArgs e)
        {
            // Forwards remoting messages to the same static logger the rest of the class uses.
            Logger.LogMsg(this, e.Message);
        }

        /// <summary>
        /// Answers the remoting helper's requests for client and server channel settings from the
        /// configuration tree. When the key is missing, e.SettingValue is left unchanged, so the
        /// helper keeps whatever default it already had.
        /// </summary>
        private void RemotingHelper_GetChannelSetting(object sender, GetChannelSettingEventArgs e)
        {
            object val = AppSetting(e.SettingName);
            if (val != null)
            {
                e.SettingValue = val;
            }
        }

        /// <summary>
        /// Определяет была ли проинициализирована переменная serverIdentifier
        /// </summary>
        /// <returns></returns>
        public static bool GuidIsInitialized()
        {
            // False until Initialize has run; GetInstance alone never sets the identifier.
            return serverIdentifier != Guid.Empty;
        }

        private static object m_syncRoot = new object();
        /// <summary>
        /// Volatile so a thread that sees true also sees the finished instance; it is set only
        /// after the constructor returns.
        /// </summary>
        private static volatile bool isInitialized = false;

        /// <summary>
        /// Определяет был ли создан глобальный объект сервера
        /// </summary>
        /// <returns></returns>
        public static bool IsInitialized()
        {
            return isInitialized;
        }

        /// <summary>
        /// Assigned twice: inside InitializeManagers while construction is still running, and set
        /// back to null in InitializeInstance if the constructor throws.
        /// </summary>
        private static volatile IAppServerGlobal m_Instance = null;
        /// <summary>
        /// During construction, a call from the constructor's own thread (as in
        /// LoadAppSettingsIntoDatabase) finds isInitialized false and enters InitializeInstance
        /// again. The lock is re-entrant for that thread and m_Instance is already set, so the
        /// half-built object is returned without building a second one.
        /// </summary>
        public static IAppServerGlobal GetInstance()
        {
            // m_Instance is set inside InitializeManagers before construction ends, so other threads
            // wait on the lock until isInitialized is set.
            if (!isInitialized)
              InitializeInstance();
           
            return m_Instance;
        }

        private static void InitializeInstance()
        {
            lock (m_syncRoot)//использование глабальной области видимости, объекта типа object для сихронизации нашего контекст и контекста потоков
            {
                // Second check inside the lock: a thread that waited while another thread built
                // the instance finds it set and skips construction.
                if (m_Instance == null)
                {
                    try
                    {
                        m_Instance = new Global();
                    }
                    catch
                    {
                        // Clears the reference that InitializeManagers stored, so a failed
                        // construction is not handed out. isInitialized stays false, so the next
                        // call tries again.
                        m_Instance = null;
                        throw;
                    }

                    isInitialized = true;
                }
            }
        }

        /// <summary>
        /// Registers the start arguments before the instance is built, so construction can see
        /// them. The guid is stored only after construction succeeds; if the constructor throws,
        /// ServerIdentifier keeps its old value.
        /// </summary>
        public static void Initialize(Guid guid,string[] args)
        {
            StartInfo.CurrentInfo.RegisterParameters(args);
            if (m_Instance == null)
            {
                InitializeInstance();
            }

            serverIdentifier = guid;
        }

        /// <summary>
        /// Order matters: system info, then service manager, configuration, remoting services, and
        /// finally the objects that need a database. Any exception is logged and rethrown, which
        /// aborts the constructor.
        /// </summary>
        private void InitializeManagers()
        {
            try
            {
                // ПЕРВОЕ!!! Информация о системе
                Log.LogMsg(this, "Initializing server system information...");
                ServerSystemInfo.SetupServerInfo(); //простое заполнение свойств SystemInfo.CurrentInfo
                // ВТОРОЕ!!! Службы (только инициализация служб, модулей)
                Log.LogMsg(this, "Initializing server service manager...");
                ServiceManager.SetupServiceManager();
                // ТРЕТЬЕ!!! Пусть считается конфигурация
                Log.LogMsg(this, "Initializing server configuration tree...");
                ConfigTree.Initialize(); //считывание конфигурационного файла
                // ЧЕТВЕРТОЕ!!! Инициализируем и запускаем сервисы удаленного доступа
                Log.LogMsg(this, "Initializing server remoting services...");                
                // Type.GetType returns null when the assembly or type cannot be found.
                // Activator.CreateInstance then throws, and the catch below logs the error and
                // aborts startup.
                ServiceManager.Services.AddService((IService)Activator.CreateInstance(Type.GetType("Torretra.MWS.Server.Services.ServerResourceService, Torretra.MWS.Server.Services"), null));
                ServiceManager.Services.AddService((IService)Activator.CreateInstance(Type.GetType("Torretra.MWS.Server.Services.ReportService, Torretra.MWS.Server.Services"), null));
                ServiceManager.Services.InitializeServicesSubsystem("/Server/Services");
                // ПЯТОЕ!!! Объекты с подключением к БД пошли
                m_Instance = this;
                objectFactory = new ObjectFactory(this);
                Log.LogMsg(this, "Initializing server data manager object...");
                // The as-cast in GetNetObject yields null if the created object does not implement
                // IAppServerObject, and the cast to IDataManager then yields null too;
                // LocalConnect would fail on it.
                m_DataManager = (IDataManager)GetNetObject("Torretra.MWS.Server.Data", "Torretra.MWS.Server.Data.DataManager");
                Log.LogMsg(this, "Initializing server model manager object...");
                // Fetched untyped, because the model manager is driven only through reflection.
                m_ModelManager = GetNetObjectOfAnyType("Torretra.MWS.Server.RelationalModel", "Torretra.MWS.Server.RelationalModel.ModelManagerServer");
                Log.LogMsg(this, "Initializing server session manager object...");
                m_SessionManager = (ISessionManager)GetNetObject("Torretra.MWS.Server.Security", "Torretra.MWS.Server.Security.SessionManager");
                m_ResCollection = new SortedList();
            }
            catch (Exception ex)
            {
                Log.LogError(this, "ERROR during initializing server system information...");
                Log.LogError(this, ex.Message);
                Log.LogException(this, ex, true);
                throw;
            }
        }

        /// <summary>
        /// Writes each public app setting into the database through one procedure call per setting.
        /// This happens only when no external DE configuration is defined, the setting list exists
        /// and HOS is installed. Errors are rethrown and stop startup.
        /// </summary>
        private void LoadAppSettingsIntoDatabase()
        {
            if (!SystemInfo.CurrentInfo.IsConfigurationDefined("Configuration_DE_external"))
            {
                string[] appSettings = ConfigTree.PublicAppSettings;
                if (appSettings != null && HOSInstalled)
                {
                    Log.LogMsg(this, "Loading app settings into database...");
                    try
                    {
                        IDataService ds =
                            DataManagerObject.GetDataService("Torretra.MWS.Server.Data", "Torretra.MWS.Server.Data.ProcedureBasedDataService", m_procSetAppSetting);
                        // A null data service silently skips the whole write; only exceptions
                        // reach the catch.
                        if (ds != null)
                        {
                            string protocol_NR_NCC_key = "protocol_NR_NCC";
                            string port_NR_NCC_key = "port_NR_NCC";
                            // A missing key, or a value that is not a string, becomes "unknown".
                            // For example, server SRV1 with neither key set gives "Server=[SRV1];
                            // Protocol=[unknown]; Port=[unknown]".
                            string protocol_NR_NCC = GetInstance().AppSetting(protocol_NR_NCC_key) as string;
                            protocol_NR_NCC = protocol_NR_NCC != null ? protocol_NR_NCC : "unknown";
                            string port_NR_NCC = GetInstance().AppSetting(port_NR_NCC_key) as string;
                            port_NR_NCC = port_NR_NCC != null ? port_NR_NCC : "unknown";
                            string serverInfo = string.Format("Server=[{0}]; Protocol=[{1}]; Port=[{2}]", ServerName
                                , protocol_NR_NCC, port_NR_NCC);            
                            foreach (string key in appSettings)
                            {                    
                                object appValue = ConfigTree.AppSetting(key);
                                // Settings whose value is null are skipped. Every other value is
                                // sent as its ToString text, together with the same server info
                                // string on each call.
                                if (appValue != null)
                                {
                                    ds.GetData
                                        (new SqlParameter("Name", key), new SqlParameter("Value", appValue.ToString()), new SqlParameter("ServerInfo", serverInfo));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.LogError(this, "ERROR during loading app settings into database...");
                        Log.LogError(this, ex.Message);
                        Log.LogException(this, ex, true);
                        throw;
                    }
                }
            }                       
        }

        /// <summary>
        /// Copies the version value from the registry helper into the database when HOS is
        /// installed. Unlike the settings write, a failure is only logged and startup continues.
        /// </summary>
        private void LoadInstVersionIntoDB()
        {
            if (!SystemInfo.CurrentInfo.IsConfigurationDefined("Configuration_DE_external"))
            {
                try
                {
                    Log.LogMsg(this, "Loading installation version into database...");
                    if (HOSInstalled)
                    {
                        Torretra.Helpers.Profile.Registry reg = new Torretra.Helpers.Profile.Registry();
                        object installedVersion = reg.GetValue(string.Empty, "Version");
                        IDataService ds =
                                DataManagerObject.GetDataService("Torretra.MWS.Server.Data", "Torretra.MWS.Server.Data.ProcedureBasedDataService", m_procSetInstalledVersion);
                        // The procedure call is made with the data service's transaction option
                        // turned on.
                        ds.UseTransaction = true;
                        ds.GetData(installedVersion);
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError(this, "ERROR during loading installation version into database...");
                    Log.LogError(this, ex.Message);
                    Log.LogException(this, ex, true);
                }
            }
        }

        /// <summary>
        /// Maintains two flag rows in the laglob table over the connection named Connection_BOS.
        /// This happens only when COS is not installed and Configuration_DE is defined. Each
        /// statement inserts its row if it is missing, and otherwise updates it only when bvalue
        /// differs.
        /// </summary>
        private void LoadDEConfigurationIntoDatabase()
        {
            if (!COSInstalled && SystemInfo.CurrentInfo.IsConfigurationDefined("Configuration_DE"))
            {
                Log.LogMsg(this, "Loading DE configuration into Torretra database...");
                // A bvalue of 0 means on. If Configuration_DE_off is defined, ID 3 gets 1, and ID
                // 2 also gets 1, because it depends on ID 3 being on.
                bool laglob3_on = !SystemInfo.CurrentInfo.IsConfigurationDefined("Configuration_DE_off");
                try
                {
                    // Row 3 is written in its own try block, so if it fails, row 2 is still
                    // attempted.
                    DataManagerObject.GetScalarValueForConnection(
                        string.Format("IF NOT EXISTS(SELECT * FROM laglob WHERE ID = 3) INSERT INTO laglob(ID, description, bvalue) values(3, 'Flag to switch off internal transactions exchange triggers', {0}) ELSE UPDATE laglob SET bvalue = {0}, description='Flag to switch off internal transactions exchange triggers' WHERE ID = 3 AND bvalue != {0}", laglob3_on ? 0 : 1)
                        , "Connection_BOS");
                }
                catch (Exception ex)
                {
                    Log.LogError(this, "ERROR during loading DE configuration into Torretra database...");
                    Log.LogError(this, ex.Message);
                    Log.LogException(this, ex, true);
                }

                // Worked case: DE_off not defined, HOS installed and Configuration_NR_NCC defined
                // gives laglob2_on true, so row 2 gets bvalue 0. If any one of these is missing,
                // row 2 gets 1.
                bool laglob2_on = laglob3_on && SystemInfo.CurrentInfo.HosInstalled &&
                                        SystemInfo.CurrentInfo.IsConfigurationDefined("Configuration_NR_NCC");
                try
                {
                    DataManagerObject.GetScalarValueForConnection(
                        string.Format("IF NOT EXISTS(SELECT * FROM laglob WHERE ID = 2) INSERT INTO laglob(ID, description, bvalue) values(2, 'Flag to switch off external data exchange triggers', {0}) ELSE UPDATE laglob SET bvalue = {0}, description='Flag to switch off external data exchange triggers' WHERE ID = 2 AND bvalue != {0}", laglob2_on ? 0 : 1)
                        , "Connection_BOS");
                }
                catch (Exception ex)
                {
                    Log.LogError(this, "ERROR during loading DE configuration into Torretra database...");
                    Log.LogError(this, ex.Message);
                    Log.LogException(this, ex, true);
                }
            }        
        }

        //*********************************************************************
        public Guid ServerIdentifier
        { get { return serverIdentifier; } }  //сами для себя заводим идентификатор

        //*********************************************************************
        public object AppSetting(string key)  //получение данных из конфига тут
        {
            // Reads straight from the configuration tree with no caching here, so a value returned
            // after startup can differ from the one written to the database in
            // LoadAppSettingsIntoDatabase.
            return ConfigTree.AppSetting(key);
        }

        public Hashtable GetRegSettings()
        {
            return ConfigTree.RegAppSettings();
        }

        public Hashtable GetGlobalSettings()
        {
            return ConfigTree.GlobalAppSettings();
        }

        //*********************************************************************
        public ILogger Logger
        {
            get { return Log; }
        }

        public void RemoveSession(IUserSession currentSession)
        {
            m_SessionManager.RemoveSession(currentSession);
        }

        /// <summary>
        /// Builds one line per session: user name, id in brackets, host and IP, separated by tabs.
        /// A userId of zero or below lists every session; a positive id lists only that user's
        /// sessions. With no match the result is an empty string.
        /// </summary>
        public string GetSessionInfo(int userId)
        {
            string info = "";
            IUserSession session;
            // The session table is locked while enumerating, so other code that changes it under
            // the same SyncRoot cannot invalidate the enumerator. Keys are sessions and values are
            // client objects.
            lock (m_SessionManager.UserSessions.SyncRoot)
            {
                session = null;
                foreach (DictionaryEntry entry in m_SessionManager.UserSessions)
                {
                    // Keys that are not IUserSession are skipped.
                    session = entry.Key as IUserSession;

                    if (session != null)
                    {
                        if (userId <= 0 || session.UserID == userId)
                        {
                            info += string.Format("{0} [{1}]\t{2}\t{3}", session.UserName, session.UserID, session.HostName, session.IPAddr) + Environment.NewLine;
                        }
                    }
                }
            }

            return info;
        }

        //Информация об утечках памяти
        public long GetMemoryInfo()
        {
            // Reports the private bytes of the whole server process, not of any one session.
            System.Diagnostics.Process actual_process = System.Diagnostics.Process.GetCurrentProcess(); 
            return actual_process.PrivateMemorySize64;
        }

        //*********************************************************************
        public IUserSession Logon(ITorretraClient clientObj, UserInfo userInfo)
        {
            // The display name is the numeric user id when no domain user name is given, else
            // name@domain. It is used only for the console and log lines; the session manager
            // receives the unchanged UserInfo.
            string userName = string.IsNullOrEmpty(userInfo.domainUserName) ? userInfo.userId.ToString() : string.Format("{0}@{1}", userInfo.domainUserName, userInfo.userDomain);
            Console.WriteLine("User '{0}' wanna connect...", userName);
            Log.Notify(this, 3, string.Format("Client Connects {0}({1})\\{2}", userInfo.hostName, userInfo.ipAddr, userName));
            return m_SessionManager.Logon(clientObj, userInfo);
        }

        public bool CheckPassword(int userId, string userPasswd)
        {
            Console.WriteLine("User '{0}' wanna check self information...", userId);
            // These security calls require the session manager object to also implement
            // ISecurityManager; otherwise the cast throws InvalidCastException.
            return ((ISecurityManager)m_SessionManager).CheckPassword(userId, userPasswd);
        }

        public bool CheckWindowsAuthentication(string domain, string userName)
        {
            Console.WriteLine("User '{0}@{1}' wanna check self information...", userName, domain);
            return ((ISecurityManager)m_SessionManager).CheckWindowsAuthentication(domain, userName);
        }

        public int GetUserId(string domain, string userName)
        {
            return ((ISecurityManager)m_SessionManager).GetUserId(domain, userName);
        }

        public UserRightState GetRightState(int userId, string right)
        {
            return ((ISecurityManager)m_SessionManager).GetRightState(userId, right);
        }
        public bool GetFuctionLocked(int userId, string right)
        {
            return ((ISecurityManager)m_SessionManager).GetFuctionLocked(userId, right);
        }

        public UserRightState GetRightState(int userId, string right, out UserRightFlags flags)
        {
            return ((ISecurityManager)m_SessionManager).GetRightState(userId, right, out flags);
        }

        //*********************************************************************
        public void ForciblyDisconnectAllClient(IUserSession currentSession)
        {
            m_SessionManager.ForciblyDisconnectAllClient(currentSession);
        }

        public void ForciblyDisconnectClient(int userId)
        {
            m_SessionManager.ForciblyDisconnectClient(userId);
        }

        public ITorretraClient GetClientObject(IUserSession userSession)
        {
            if (userSession != null)
            {
                // Looks up the client stored against the session. The result is null for a null
                // session, or for a value that is not an ITorretraClient.
                return m_SessionManager.UserSessions[userSession] as ITorretraClient;
            }
            return null;
        }

        /// <summary>
        /// Does nothing when the session is null or has no client object.
        /// </summary>
        public void SendMessageToClient(IUserSession userSession, string msg, string caption, params object[] args)
        {
            if (userSession != null)
            {
                ITorretraClient clientObj = m_SessionManager.UserSessions[userSession] as ITorretraClient;
                if (clientObj != null)
                {
                    FormattedMessageEventHandler dlgt = new FormattedMessageEventHandler(clientObj.ReceiveMessage);
                    // The delegate runs asynchronously, so the caller is not held up by a slow or
                    // remote client. The outcome of ReceiveMessage is not collected here.
                    dlgt.BeginInvoke(msg, caption, args, null, null);
                }
            }
        }

        /// <summary>
        /// Reaches only the session that GetUserSession returns for this id. SendEventToClient by
        /// user id, by contrast, reaches every session of that user.
        /// </summary>
        public void SendMessageToClient(int userId, string msg, string caption)
        {
            // The client is found through the session returned for the user id; a user without a
            // session gets nothing.
            IUserSession userSession = m_SessionManager.GetUserSession(userId);
            ITorretraClient clientObj = userSession != null ? m_SessionManager.UserSessions[userSession] as ITorretraClient : null;
            if (clientObj != null)
            {
                MessageEventHandler dlgt = new MessageEventHandler(clientObj.ReceiveMessage);
                dlgt.BeginInvoke(msg, caption, null, null);
            }
        }

        /// <summary>
        /// Broadcast under the session table lock. Each client call is started asynchronously, so
        /// the lock is held only while the calls are queued, not while they complete.
        /// </summary>
        public void SendMessageToAllClient(string msg, string caption)
        {
            ITorretraClient clientObj = null;
            lock (m_SessionManager.UserSessions.SyncRoot)
            {
                foreach (DictionaryEntry entry in m_SessionManager.UserSessions)
                {
                    clientObj = entry.Value as ITorretraClient;
                    if (clientObj != null)
                    {
                        MessageEventHandler dlgt = new MessageEventHandler(clientObj.ReceiveMessage);
                        dlgt.BeginInvoke(msg, caption, null, null);
                    }
                }
            }
        }

        /// <summary>
        /// Matches sessions by UserID, so a user logged on from several places gets the event once
        /// per session.
        /// </summary>
        public void SendEventToClient(int userId, object sender, EventArgs data)
        {
            //основная отправка событий с сервера
            lock (m_SessionManager.UserSessions.SyncRoot)
            {
                foreach (DictionaryEntry entry in m_SessionManager.UserSessions)
                {
                    ITorretraClient clientObj = entry.Value as ITorretraClient;
                    IUserSession userSession = entry.Key as IUserSession;
                    if (clientObj != null && userSession != null && userSession.UserID == userId)
                    {
                        SendEventToClient(clientObj, sender, data);
                    }
                }
            }
        }

        /// <summary>
        /// Any exception while starting the asynchronous call is swallowed, so one broken client
        /// does not stop the loops in the public SendEvent methods from reaching the rest.
        /// </summary>
        private void SendEventToClient(ITorretraClient client, object sender, EventArgs data)
        {
            try
            {
                EventHandler dlgt = new EventHandler(client.ReceiveEvent);
                dlgt.BeginInvoke(sender, data, null, null);
            }
            catch { }
        }

        public void SendEventToAllClient(object sender, EventArgs data)
        {
            lock (m_SessionManager.UserSessions.SyncRoot)
            {
                foreach (DictionaryEntry entry in m_SessionManager.UserSessions)
                {
                    ITorretraClient clientObj = entry.Value as ITorretraClient;
                    if (clientObj != null)
                    {
                        SendEventToClient(clientObj, sender, data);
                    }
                }
            }
        }

        //*********************************************************************
        public bool IsConnected
        {
            // False while the data manager has not been created, as during early construction;
            // otherwise it reports the data manager's own connection state.
            get
            {
                return m_DataManager != null && m_DataManager.IsConnected;
            }
        }

        public IDataManager DataManagerObject
        {
            get { return m_DataManager; }
        }

        public ISessionManager SessionManager
        {
            get { return m_SessionManager; }
        }

        public IUserSession CurrentSession
        {
            get { return m_SessionManager.CurrentSession; }
        }

        /// <summary>
        /// Objects come from the factory's cache, so repeated calls with the same names are
        /// expected to yield the object created first. Null is returned if that object does not
        /// implement IAppServerObject.
        /// </summary>
        public IAppServerObject GetNetObject(string AssemblyName, string FullTypeName)
        {
            return objectFactory.GetNetObjectCashed(AssemblyName, FullTypeName) as IAppServerObject;
        }

        public object GetNetObjectOfAnyType(string AssemblyName, string FullTypeName)
        {
            return objectFactory.GetNetObjectCashed(AssemblyName, FullTypeName);
        }

        /// <summary>
        /// Loads the relational model file from RelationalModels\RelationalModels.xml under the
        /// application base directory. It calls the model manager's public Initialize method by
        /// name. Exceptions are logged and rethrown, and InvokeMember wraps errors from inside
        /// Initialize in TargetInvocationException.
        /// </summary>
        public void ConnectModelManager()
        {
            string fileModel = AppDomain.CurrentDomain.BaseDirectory + "RelationalModels\\RelationalModels.xml";

            Log.LogMsg(this, "Initializing model configuration...");
            try
            {
                ModelManager.GetType().InvokeMember("Initialize", BindingFlags.InvokeMethod |
                                                                  BindingFlags.Public | BindingFlags.Instance, null,
                                                    ModelManager, new object[] { fileModel });
            }
            catch (Exception ex)
            {
                Log.LogError(this, "ERROR during initializing model configuration...");
                Log.LogError(this, ex.Message);
                Log.LogException(this, ex, true);
                throw;
            }
        }

        /// <summary>
        /// Returns true when the data manager is already connected or Connect succeeds. Any
        /// exception, including one from a null data manager, is logged and turned into false,
        /// which the constructor turns into its own startup exception.
        /// </summary>
        private bool LocalConnect()
        {
            bool bRet = false;
            try
            {
                if (!m_DataManager.IsConnected)
                {
                    Log.LogMsg(this, "Connecting to database...");                    
                    m_DataManager.Connect();
                }
                bRet = true;
            }
            catch (Exception ex)
            {
                Log.LogError(this, "ERROR during connecting to database...");
                Log.LogError(this, ex.Message);
                Log.LogException(this, ex, true);
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Both name properties read from the data manager, so they need construction to have
        /// created it.
        /// </summary>
        public string ServerName
        {
            get { return m_DataManager.ServerName; }
        }

        public string DatabaseName
        {
            get { return m_DataManager.DatabaseName; }
        }

        public object ModelManager
        {
            get { return m_ModelManager; }
        }

        /// <summary>
        /// Static access for code that has no instance reference; it returns the same value as
        /// RunMode.
        /// </summary>
        internal static AppServerRunMode GlobRunMode
        {
            get { return Global.m_RunMode; }
        }

        /// <summary>
        /// Тип запущенной копии
        /// </summary>
        public AppServerRunMode RunMode
        {
            get { return Global.m_RunMode; }
        }

        /// <summary>
        /// Taken from the system information's default language, not from the caller's session.
        /// </summary>
        public string CurrentLanguage
        {
            get { return SystemInfo.CurrentInfo.DefaultLanguage; }
        }

        public string GetResourceString(string stringID)
        {
            return "#@#";
        }

        /// <summary>
        /// Reads the UserActivity schema and then loads UserActivity.xml. If the XML file is
        /// missing, the empty data set is written out instead, which creates the file. Any failure
        /// is ignored, leaving whatever was loaded so far; CurrentActivity then returns null if the
        /// tables are absent.
        /// </summary>
        private void LoadActivity()
        {
            m_DocActivity = new XmlDataDocument();
            try
            {
                // The base directory normally ends with a separator, so the added backslash gives
                // a double separator, which Windows path handling accepts.
                string xsd = AppDomain.CurrentDomain.BaseDirectory + "\\" + userlogfolder + "\\UserActivity.xsd";
                string xml = AppDomain.CurrentDomain.BaseDirectory + "\\" + userlogfolder + "\\UserActivity.xml";

                m_DocActivity.DataSet.ReadXmlSchema(xsd);
                System.IO.FileInfo f = new System.IO.FileInfo(xml);
                if (!f.Exists)
                {
                    //Can't check f.Directory while in serivce.
                    m_DocActivity.DataSet.WriteXml(xml, XmlWriteMode.IgnoreSchema);
                }
                else
                {
                    m_DocActivity.DataSet.ReadXml(xml, XmlReadMode.Auto);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rewrites the whole activity file from the in-memory data set, without the schema. Errors
        /// are ignored. ObjectDispose calls this last, after services are unloaded.
        /// </summary>
        internal void WriteActivity()
        {
            try
            {
                string xml = AppDomain.CurrentDomain.BaseDirectory + "\\" + userlogfolder + "\\UserActivity.xml";
                m_DocActivity.DataSet.WriteXml(xml, XmlWriteMode.IgnoreSchema);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the SESSION row for the given session and creates rows on demand. The USER row
        /// is found by user name, or added if missing. The SESSION row is found by parent user name
        /// and an ID equal to the session object's hash code, or added and linked to the USER row.
        /// Any exception yields null.
        /// </summary>
        public DataRow CurrentActivity(IUserSession usr)
        {
            try
            {
                DataTable uTable = m_DocActivity.DataSet.Tables["USER"];
                // Single quotes are doubled for the filter expression, so a name like O'Neil
                // becomes UserName='O''Neil' and still matches its row.
                string userName = usr.UserName.Replace("'", "''");
                DataRow[] uRows = uTable.Select(string.Format("UserName='{0}'", userName), "", DataViewRowState.CurrentRows);
                DataRow uRow = null;
                if (uRows.Length == 0)
                {
                    // A new row starts with all columns null except the user name set below.
                    uRow = uTable.Rows.Add(new object[uTable.Columns.Count]);
                    uRow["UserName"] = usr.UserName;
                }
                else
                {
                    uRow = uRows[0];
                }

                // Parent.UserName follows the data relation from SESSION to USER, so the schema
                // must define that relation. The session is told apart by GetHashCode, so two
                // session objects with the same hash code share a row.
                string sqlStmt = string.Format("Parent.UserName='{0}' AND ID={1}", userName, usr.GetHashCode());
                DataView dv = new DataView(m_DocActivity.DataSet.Tables["SESSION"], sqlStmt, string.Empty, DataViewRowState.CurrentRows);
                DataRow sessRow = null;
                if (dv.Count == 0)
                {
                    sessRow = dv.Table.Rows.Add(new object[dv.Table.Columns.Count]);
                    sessRow["ID"] = usr.GetHashCode();
                    // Linking the new row to its parent is what makes the Parent.UserName filter
                    // find it on the next call.
                    sessRow.SetParentRow(uRow);
                }
                else
                {
                    sessRow = dv[0].Row;
                }
                return sessRow;
            }
            catch
            {
            }
            return null;
        }

        public bool SafeMode
        {
            get
            {
                // Read from the data manager on every call, not cached.
                return DataManagerObject.SafeMode;
            }
        }

        #region IServerHelper Members

        public bool HOSInstalled
        {
            get { return m_HOSInstalled; }          
        }

        public bool COSInstalled
        {
            get { return m_COSInstalled; }
        }

        /// <summary>
        /// Reads the data manager's public SQLConGlobal property by reflection, because
        /// IDataManager does not expose it. Invalid casts or a missing property throw to the
        /// caller.
        /// </summary>
        public SqlConnection GlobalConnection
        {
            get
            {
                return (SqlConnection)this.m_DataManager.GetType().InvokeMember("SQLConGlobal",
                                                                                BindingFlags.GetProperty |
                                                                                BindingFlags.Instance |
                                                                                BindingFlags.Public, null,
                                                                                this.m_DataManager, null);
            }
        }

        public SqlConnection UserConnection
        {
            get
            {
                // Returns the same global connection rather than a separate per-user one.
                return this.GlobalConnection;
            }
        }

        #endregion

        #region IAppServerGlobal Members

        public IAppServerProxyFactory AppServerProxyFactory
        {
            get
            {
                return appServerProxyFactory;
            }            
        }

        public IService GetRemoteService(string serviceType)
        {
            return ServiceManager.Services.GetService(serviceType);
        }

        /// <summary>
        /// Returns an already registered service unchanged. Otherwise it adds the type by full
        /// name, fetches it back and initializes it. Only a newly added service is initialized, so
        /// a second call does not initialize it twice. Null comes back if adding did not produce a
        /// service.
        /// </summary>
        public IService RegisterRemoteService(string FullTypeName)
        {
            IService service = ServiceManager.Services.GetService(FullTypeName);
            if (service != null) return service;//такой сервис уже зарегистрирован
            ServiceManager.Services.AddService(FullTypeName);
            service = ServiceManager.Services.GetService(FullTypeName);
            if (service != null)
                service.InitializeService();
            return service;//здесь возвращается сервис, который будет использоваться
        }

        public int GetLastTicketsData(int PosNumber, out int LastShiftNo, out int LastTicketNo, out int LastMfNo)
        {
            return TorretraDataHelper.Instance.GetLastTicketsData(PosNumber, out LastShiftNo, out LastTicketNo, out LastMfNo);
        }

        public void RestrictNewConnections(bool restricted)
        {
            m_SessionManager.RestrictNewConnections(restricted);
        }

        /// <summary>
        /// Sends a custom command to the local server agent Windows service. A service in any
        /// pending state is left alone and gets no command. A paused one is continued and a stopped
        /// one is started, and then up to 40 seconds are allowed for it to reach Running. Every
        /// failure, including a timeout or a command outside the range Windows accepts for custom
        /// commands, is swallowed. The controller is always disposed.
        /// </summary>
        public void ExecuteServerAgentCommand(int command)
        {
            ServiceController agent = null;
            try
            {
                string hostName = Dns.GetHostName();
                agent = new ServiceController("Torretra.MWS.Server.Agent", hostName);
                switch (agent.Status)
                {
                    case ServiceControllerStatus.ContinuePending:
                    case ServiceControllerStatus.PausePending:
                    case ServiceControllerStatus.StartPending:
                    case ServiceControllerStatus.StopPending:
                        return;
                    case ServiceControllerStatus.Paused:
                        agent.Continue();
                        break;
                    case ServiceControllerStatus.Stopped:
                        agent.Start();
                        break;
                }
                // Reached also when the service is already Running, in which case the wait returns
                // at once.
                agent.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(40));
                agent.ExecuteCommand(command);
            }
            catch
            {
            }
            finally
            {
                if (agent != null)
                    agent.Dispose();
            }
        }

        public CultureInfo ServerCurrentCultureInfo
        {
            get { return CultureInfo.CurrentCulture; }
        }
        #endregion

        #region IFolderTreeBuilder Members

        /// <summary>
        /// The folder-tree overloads pass straight through to the data manager's folder tree
        /// builder.
        /// </summary>
        public IFolderTreeData[] CreateFolderTreeData(int userId, string language)
        {
            return DataManagerObject.FolderTreeBuilderInstance.CreateFolderTreeData(userId, language);
        }

        public IFolderTreeData[] CreateFolderTreeData(int userId, string language, ServerLocation serverLocation)
        {
            return DataManagerObject.FolderTreeBuilderInstance.CreateFolderTreeData(userId, language, serverLocation);
        }

        public IFolderTreeData[] CreateFolderTreeData(string language, string[] configurations)
        {
            return this.m_DataManager.FolderTreeBuilderInstance.CreateFolderTreeData(language, configurations);
        }

        #endregion

        #region IStockServicePOS Members

        /// <summary>
        /// Reads the result of the execution storage entry registered in InitExecutionStorage,
        /// allowing it to refresh. A result that is not an IListSource comes back as null.
        /// </summary>
        public IListSource GetPosComputers()
        {
            return storage.RefreshResult(strGetPosComputersStorage, TimeSpan.FromSeconds(1)).Result as IListSource;
        }

        #endregion

        #region IEODServicePOS Members

        /// <summary>
        /// Forwards to whichever service the service manager registers for IEODServicePOS. It
        /// returns 1 when no such service exists or the call throws, and the exception is logged in
        /// that case.
        /// </summary>
        int IEODServicePOS.StartSilentEndOfDay(string sParms)
        {
            int nRet = 1;
            try
            {
                IEODServicePOS s = Torretra.Core.Services.ServiceManager.Services.GetService(typeof(IEODServicePOS)) as IEODServicePOS;
                if (s != null)
                    nRet = s.StartSilentEndOfDay(sParms);
            }
            catch (Exception e)
            {
                Log.LogException(this, e, true);
            }
            return nRet;
        }

        #endregion

        #region IStockServicePOS Members

        /// <summary>
        /// Calls the item count procedure with two output parameters. A recount flag of 1 is sent
        /// when toMinimal is true. On any exception nResult becomes 1 and the count returned is 0;
        /// this includes a DBNull output value, which Convert rejects with InvalidCastException.
        /// </summary>
        double IStockServicePOS.GetItemCount(string artno, bool toMinimal, out int nResult)
        {   
                double nCount = 0;
                try
                {
                    SqlParameter result = new SqlParameter("result", SqlDbType.BigInt);
                    result.Direction = ParameterDirection.Output;
                    // nResult is read from nErr and the count from result.
                    SqlParameter nErr = new SqlParameter("nErr", SqlDbType.BigInt);
                    nErr.Direction = ParameterDirection.Output;
                    GlobalScalarSet.DataManager.ExecuteSP("sp_GetItemCount", new SqlParameter("artno", artno),
                                                          new SqlParameter("recount", toMinimal ? 1 : 0), nErr, result);
                    nResult = Convert.ToInt32(nErr.Value);
                    nCount = Convert.ToDouble(result.Value);
                }
                catch
                {
                    nResult = 1;
                }
                return nCount;
         
        }

        #endregion

        #region IBackupServicePOS Members

        /// <summary>
        /// When no backup service is registered, s is null and the call throws
        /// NullReferenceException, which is caught, logged and reported as 1. Otherwise the
        /// service's result is returned.
        /// </summary>
        int IBackupServicePOS.RunAsyncBackup(string sParam, IBackupClientPOS cli)
        {
            int result = 0;
            try
            {
                IBackupServicePOS s = Torretra.Core.Services.ServiceManager.Services.GetService(typeof(IBackupServicePOS)) as IBackupServicePOS;
                result = s.RunAsyncBackup(sParam, cli);

            }
            catch (Exception e)
            {
                result = 1;
                Log.LogException(this, e, true);
            }
            return result;
        }

        /// <summary>
        /// Same lookup as the asynchronous backup, but a failure returns 1 without logging, and
        /// fullPath keeps whatever value it had when the failure occurred.
        /// </summary>
        int IBackupServicePOS.RunSyncBackup(string sParam, ref string fullPath)
        {
            int result = 0;
            try
            {
                IBackupServicePOS s = Torretra.Core.Services.ServiceManager.Services.GetService(typeof(IBackupServicePOS)) as IBackupServicePOS;
                result = s.RunSyncBackup(sParam, ref fullPath);
                
            }
            catch
            {
                result = 1;
            }
            return result;
        }

        #endregion

        #region IRestoreServicePOS Members

        /// <summary>
        /// Forwards to the registered restore service. A missing service or an exception gives 1,
        /// and the exception is logged.
        /// </summary>
        int IRestoreServicePOS.RunAsyncRestore(string sParam, int nDeviceType, string sFullPath, bool bRestoreBosExt,
                                               IRestoreClientPOS cli)
        {
            int result = 0;
            try
            {
                IRestoreServicePOS s = Torretra.Core.Services.ServiceManager.Services.GetService(typeof(IRestoreServicePOS)) as IRestoreServicePOS;
                result = s.RunAsyncRestore(sParam, nDeviceType, sFullPath, bRestoreBosExt, cli);

            }
            catch (Exception e)
            {
                result = 1;
                Log.LogException(this, e, true);
            }
            return result;
        }

        /// <summary>
        /// Like the asynchronous restore, but failures are not logged.
        /// </summary>
        int IRestoreServicePOS.RunSyncRestore(string sParms, int nDeviceType, string sFullPath, bool bRestoreBosExt)
        {
            int result = 0;
            try
            {
                IRestoreServicePOS s = Torretra.Core.Services.ServiceManager.Services.GetService(typeof(IRestoreServicePOS)) as IRestoreServicePOS;
                result = s.RunSyncRestore(sParms, nDeviceType, sFullPath, bRestoreBosExt);

            }
            catch
            {
                result = 1;
            }
            return result;
        }

        #endregion

        #region IReportServicePOS Members

        /// <summary>
        /// Returns 1 when no report service is registered or the job throws. Otherwise it returns
        /// the service's own result.
        /// </summary>
        int IReportServicePOS.PerformReportJob(string param, string options)
        {
            int nRet = 1;
            try
            {
                IReportServicePOS s = Torretra.Core.Services.ServiceManager.Services.GetService(typeof(IReportServicePOS)) as IReportServicePOS;
                if (s != null)
                    nRet = s.PerformReportJob(param, options);
            }
            catch (Exception e)
            {
                Log.LogException(this, e, true);
            }
            return nRet;
        }

        /// <summary>
        /// errMsg stays empty when no service is found, and carries the exception message when the
        /// call throws.
        /// </summary>
        int IReportServicePOS.PerformReportJob(string param, string options, out string errMsg)
        {
            int nRet = 1;
            errMsg = string.Empty;
            try
            {
                IReportServicePOS s = Torretra.Core.Services.ServiceManager.Services.GetService(typeof(IReportServicePOS)) as IReportServicePOS;
                if (s != null)
                    nRet = s.PerformReportJob(param, options, out errMsg);
            }
            catch (Exception e)
            {
                errMsg = e.Message;
                Log.LogException(this, e, true);
            }
            return nRet;
        }

        #endregion

        #region IModelManagerOwner Members

        /// <summary>
        /// Calls the model manager's public GetDefaultModel by name with no arguments. An exception
        /// inside it arrives as TargetInvocationException, and a return value that is not an IModel
        /// fails the cast.
        /// </summary>
        public IModel GetCurrentModel()
        {
            return (IModel)ModelManager.GetType().InvokeMember("GetDefaultModel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, ModelManager, null);
        }

        public IModel GetCurrentModel(string cultureName)
        {
            return (IModel)ModelManager.GetType().InvokeMember("GetDefaultModel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, ModelManager, new object[] { cultureName });
        }

        /// <summary>
        /// GetModel is looked up by name, and the argument count decides which overload
        /// InvokeMember binds: one argument for the id alone, two for id plus culture.
        /// </summary>
        public IModel GetModel(Guid ModelID)
        {
            return (IModel)ModelManager.GetType().InvokeMember("GetModel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, ModelManager, new object[] { ModelID });
        }

        public IModel GetModel(Guid ModelID, string cultureName)
        {
            return (IModel)ModelManager.GetType().InvokeMember("GetModel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, ModelManager, new object[2] { ModelID, cultureName });
        }

        public ICollection GetModelInfo
        {
            get
            {
                return (ICollection)ModelManager.GetType().InvokeMember("GetModelInfo", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, ModelManager, null);
            }
        }

        /// <summary>
        /// Only fetches the model; nothing in this method stores it as the current one.
        /// </summary>
        public IModel ChangeModel(Guid ModelID)
        {
            return GetModel(ModelID);
        }

        /// <summary>
        /// A string that is not a valid GUID, or a null, makes the Guid constructor throw. The
        /// error is published through the exception manager and null is returned instead of being
        /// thrown.
        /// </summary>
        public IModel GetModelByStr(string ModelID)
        {
            Guid gModelID;
            try
            {
                gModelID = new Guid(ModelID);
            }
            catch (Exception ex)
            {
                Exception ex2 = new Exception("Parameter of GetModelByStr(ModelID) '" + ModelID + "' is not a valid GUID.", ex);
                ExceptionManager.Publish(ex2);
                return null;
            }
            return GetModel(gModelID);
        }

        public IModel GetModelByStr(string ModelID, string cultureName)
        {
            Guid gModelID;
            try
            {
                gModelID = new Guid(ModelID);
            }
            catch (Exception ex)
            {
                Exception ex2 = new Exception("Parameter of GetModelByStr(ModelID) '" + ModelID + "' is not a valid GUID.", ex);
                ExceptionManager.Publish(ex2);
                return null;
            }
            return GetModel(gModelID, cultureName);
        }

        /// <summary>
        /// Fetches the default model and passes it back to the model manager's SetModel together
        /// with its own ID.
        /// </summary>
        public void UpdateCurrentModel()
        {
            IModel model = GetCurrentModel();
            ModelManager.GetType().GetMethod("SetModel").Invoke(ModelManager, new object[] { model.ID, model });
        }
        #endregion

        /// <summary>
        /// Order: services are unloaded first, then pending storage work is cancelled, and the
        /// activity data is written last, so it includes every change made while services were
        /// still running.
        /// </summary>
        protected override void ObjectDispose()
        {
            ServiceManager.Services.UnloadAllServices();
            storage.CancelAll(true);
            WriteActivity();
            Log.LogMsg(this, "Server global object disposed...");
        }

        public void TryToConnect()
        {
        }
    }
}
