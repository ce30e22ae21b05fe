/*
 * Routes calls made on component interfaces to executors chosen by the application-server kind,
 * and tracks which component is active on each thread. The factory builds one AppServerProxy per
 * kind. A proxy creates parent-linked AppServerComponent chains, can flatten a chain into a
 * DataSet and rebuild it, and wraps a component in a transparent remoting proxy. A call on that
 * proxy reaches AppServerComponentProxy.Invoke, which asks the component for an executor (the
 * singleton executor factory builds a new one per request) and runs the command by method name.
 * The executor base's nested registrator marks a component online for the calling thread when it
 * is constructed and removes the mark on Dispose.
 */
namespace Torretra.MWS.Server.Core
{
    using System;
    using System.Data;
    using System.ComponentModel;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.IO;
    using Torretra.MWS.Common.Interfaces;
    using Torretra.Core.Logger;

    /// <summary>
    /// Holds one AppServerProxy for each of the three server kinds, created eagerly. Every lookup
    /// for a kind returns the same instance, so all callers of that kind share its online-component
    /// state.
    /// </summary>
    internal class AppServerProxyFactory : MarshalByRefObject, IAppServerProxyFactory
    {
        /// <summary>
        /// Read on each lookup, so a change to COSInstalled takes effect on the next call.
        /// </summary>
        private IAppServerGlobal appServerGlobal;
        private Dictionary<AppServerType, IAppServerProxy> appServerProxies =
            new Dictionary<AppServerType, IAppServerProxy>();

        internal AppServerProxyFactory(Global appServerGlobal)
        {
            this.appServerGlobal = appServerGlobal;

            appServerProxies.Add(AppServerType.Client, new AppServerProxy(AppServerType.Client));
            appServerProxies.Add(AppServerType.Server, new AppServerProxy(AppServerType.Server));
            appServerProxies.Add(AppServerType.AutomationManager, new AppServerProxy(AppServerType.AutomationManager));
        }

        #region IAppServerProxyFactory Members

        public virtual IAppServerProxy GetAppServerProxyFromType(AppServerType type)
        {
            IAppServerProxy result = null;

            // A kind that is not among the three keys yields null.
            if (appServerProxies.ContainsKey(type))
            {
                // When COSInstalled is true, the Client proxy is withheld. For example,
                // COSInstalled true with type Client returns null, while type Server still returns
                // its proxy.
                if (appServerGlobal.COSInstalled == false || type != AppServerType.Client)
                {
                    result = appServerProxies[type];
                }
            }

            return result;
        }

        public virtual IAppServerProxy GetAppServerProxyFromParameters(Hashtable parameters)
        {
           
            return null;
        }

        #endregion
    }

    /// <summary>
    /// Lazily created process-wide instance that picks an executor class from the server kind of a
    /// component.
    /// </summary>
    internal class AppServerComponentExecutorFactory
    {
        #region Constructors
        private static AppServerComponentExecutorFactory current;
        private static object syncObject = new object();
        public static AppServerComponentExecutorFactory Current
        {
            get
            {
                // The check and the creation run under one lock, so concurrent first reads of
                // Current all get the same instance.
                lock (syncObject)
                {   
                    if(current == null)
                    {
                        current = new AppServerComponentExecutorFactory();
                    }

                    return current;
                }
             }
        }
        #endregion

        #region IAppServerComponentExecutorFactory Members

        /// <summary>
        /// Returns a new executor on every call and null for a null component. The cast to
        /// IAppServerComponentFactory throws if the component does not implement it. A server kind
        /// not handled below also yields null.
        /// </summary>
        public virtual IAppServerComponentExecutor GetAppServerComponentExecutor(IAppServerComponent component)
        {
            IAppServerComponentExecutor result = null;

            if (component != null)
            {
                // The Server kind runs commands dynamically and the Client kind goes through the
                // remoting client.
                if (((IAppServerComponentFactory)component).AppServerTypeProvider.AppServerType == AppServerType.Server)
                {
                    result = new AppServerComponentExecutorDynamic(component);
                }
                else if (((IAppServerComponentFactory)component).AppServerTypeProvider.AppServerType == AppServerType.Client)
                {
                    result = new AppServerComponentExecutorRemotingClient(component);
                }
                else if (((IAppServerComponentFactory)component).AppServerTypeProvider.AppServerType == AppServerType.AutomationManager)
                {
                    //dynamic execution in the context of the automation manager [in the server] (without the dev environment)
                    if (Torretra.Core.Information.SystemInfo.CurrentInfo.IsConfigurationDefined("Configuration_DE"))
                    {
                        result = new AppServerComponentExecutorDynamic(component);
                    }
                    else
                    {
                        // Without the "Configuration_DE" configuration, an AutomationManager
                        // component goes through the remoting client like a Client component.
                        result = new AppServerComponentExecutorRemotingClient(component);
                    }
                }
            }

            return result;
        }
        #endregion
    }

    /// <summary>
    /// RealProxy whose transparent proxy poses as the given interface and forwards every method
    /// call, by name, to the executor of the wrapped component.
    /// </summary>
    internal class AppServerComponentProxy : System.Runtime.Remoting.Proxies.RealProxy
    {
        private System.Type type;
        private IAppServerComponent component;

        /// <summary>
        /// Private, so instances come only from GetComponentProxy. That method passes the interface
        /// type to the base constructor, which RealProxy requires to be an interface or a
        /// MarshalByRefObject type.
        /// </summary>
        private AppServerComponentProxy(System.Type type, IAppServerComponent component) : base(type)
        {
            this.type = type;
            this.component = component;
        }

        internal IAppServerComponent Component
        {
            get
            {
                return this.component;
            }
        }

        /// <summary>
        /// Reads ComponentExecutor once per call, and for AppServerComponent each read builds a new
        /// executor. The method name comes from the "__MethodName" message property and the
        /// arguments from "__Args". It passes flags 0 and drops executionData.
        /// </summary>
        public override System.Runtime.Remoting.Messaging.IMessage Invoke(System.Runtime.Remoting.Messaging.IMessage msg)
        {
            object result = null;
            IAppServerComponentExecutor componentExecutor = component.ComponentExecutor;
            string name = (string) msg.Properties["__MethodName"];
            object[] executionData = null;
            object[] arguments = null;

            // The base executor's CommandExists returns true for any name, so the exception below
            // is raised only when a subclass overrides it.
            if (componentExecutor.CommandExists(name))
            {
                arguments = (object[]) msg.Properties["__Args"];
                result = componentExecutor.ExecuteCommand(name, 0, ref arguments, out executionData);
            }
            else
            {
                throw new Exception(string.Format("AppServerProxyComponent for [{0}] cannot execute command [{1}]",type.FullName, name));
            }
            // The arguments array is passed back as the out-argument list, so values that
            // ExecuteCommand wrote into it reach the caller's ref and out parameters. The count is
            // 0 when there were no arguments.
            System.Runtime.Remoting.Messaging.ReturnMessage returnMessage = new System.Runtime.Remoting.Messaging.ReturnMessage(result, arguments, arguments != null ? arguments.Length  : 0, null, msg as System.Runtime.Remoting.Messaging.IMethodCallMessage);

            return returnMessage;
        }

        internal static ComponentInterface GetComponentProxy<ComponentInterface>(IAppServerComponent component)
		{
            // The transparent proxy is created for typeof(ComponentInterface), so the cast
            // succeeds.
            return (ComponentInterface)new AppServerComponentProxy(typeof(ComponentInterface), component).GetTransparentProxy();
        }
    }

    /// <summary>
    /// Serves one server kind. It also acts as its own type provider, so components built here
    /// report that kind and get their executors chosen by it.
    /// </summary>
    internal class AppServerProxy : MarshalByRefObject, IAppServerProxy, IAppServerComponentFactory, IAppServerTypeProvider
    {
        /// <summary>
        /// The serializer and the deserializer must use the same table and column names. Renaming
        /// one breaks reading DataSets written with the other.
        /// </summary>
        private const string strComponentsTableName = "AppServerComponents";
        private const string strArgumentsTableName = "AppServerArguments";
        private const string strCurrentComponentTableName = "CurrentAppServerComponent";
        private const string strComponentIDColumnName = "ComponentID";
        private const string strParentIDColumnName = "ParentID";
        private const string strComponentNameColumnName = "ComponentName";
        private const string strComponentTypeColumnName = "ComponentType";
        private const string strComponentFlagsColumnName = "ComponentFlags";
        private const string strArgumentIndexColumnName = "ArgumentIndex";
        private const string strArgumentDataColumnName = "ArgumentData";

        /// <summary>
        /// Every component registered as online, keyed by ComponentID. Registering the same ID
        /// again keeps the first object.
        /// </summary>
        private Dictionary<Guid, IAppServerComponent> onlineComponents =
            new Dictionary<Guid, IAppServerComponent>();
        /// <summary>
        /// Managed thread id to the ID of the component currently registered on that thread.
        /// </summary>
        private Dictionary<int, Guid> onlineComponentsCurrent =
           new Dictionary<int, Guid>();
        /// <summary>
        /// Reverse of onlineComponentsCurrent. The two are kept as exact inverses, so a thread has
        /// at most one current component and a component is current on at most one thread.
        /// </summary>
        private Dictionary<Guid, int> onlineComponentsThread =
            new Dictionary<Guid, int>();
        /// <summary>
        /// A single lock guards all three dictionaries, so updates to the pair of maps are never
        /// seen half-done.
        /// </summary>
        private readonly object syncObjOnlineComponents = new object();

        private AppServerType type;

        public AppServerProxy(AppServerType type)
        {
            this.type = type;
        }

        #region IAppServerComponentFactory Members

        public IAppServerTypeProvider AppServerTypeProvider
        {
            get { return this; }
        }

        #endregion

        #region IAppServerTypeProvider Members

        public AppServerType AppServerType
        {
            get { return this.type; }
        }

        #endregion

        #region IAppServerProxy Members

        /// <summary>
        /// Returns null when the ID has not been registered or has been unregistered.
        /// </summary>
        public IAppServerComponent GetOnlineComponent(Guid componentID)
        {
            IAppServerComponent result = null;

            lock (syncObjOnlineComponents)
            {
                if(onlineComponents.ContainsKey(componentID))
			    {
				    result = onlineComponents[componentID];
                }
            }
            return result;
        }

        /// <summary>
        /// Looks up the calling thread's component ID and then the component. It returns null if
        /// the thread has no pairing or the component entry is gone.
        /// </summary>
        public IAppServerComponent GetCurrentOnlineComponent()
        {
            IAppServerComponent result = null;
            int currentThreadId;
            Guid currentComponentID;

            lock (syncObjOnlineComponents)
            {
                currentThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;

                if (onlineComponentsCurrent.ContainsKey(currentThreadId))
                {
                    currentComponentID = onlineComponentsCurrent[currentThreadId];

                    if (onlineComponents.ContainsKey(currentComponentID))
                    {
                        result = onlineComponents[currentComponentID];
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Pairs the component with the calling thread. It first clears the thread's old pairing
        /// and the component's old pairing, because Dictionary.Add throws on a duplicate key.
        /// </summary>
        public void RegisterOnlineComponent(IAppServerComponent component)
        {
            int currentThreadId;
            Guid currentComponentID;
            int formerThreadId;

            lock (syncObjOnlineComponents)
            {
                 currentThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;

                //online component collection
                if(onlineComponents.ContainsKey(component.ComponentID) == false)
                {
                    // An ID that is already present keeps its existing component object.
                    onlineComponents.Add(component.ComponentID, component);
                }
          
                //online component threads
                if (onlineComponentsCurrent.ContainsKey(currentThreadId))
                {
                    // The component this thread pointed to loses its reverse entry. It stays in
                    // onlineComponents.
                    currentComponentID = onlineComponentsCurrent[currentThreadId];

                    if (onlineComponentsThread.ContainsKey(currentComponentID) == true)
                    {
                        onlineComponentsThread.Remove(currentComponentID);
                    }

                    onlineComponentsCurrent.Remove(currentThreadId);
                }

                //online component threads
                if (onlineComponentsThread.ContainsKey(component.ComponentID) == true)
                {
                    // Example: A is on thread 5 and now registers from thread 7. The entries 5→A
                    // and A→5 are removed here, then 7→A and A→7 are added.
                    formerThreadId = onlineComponentsThread[component.ComponentID];

                    if (onlineComponentsCurrent.ContainsKey(formerThreadId))
                    {
                        onlineComponentsCurrent.Remove(formerThreadId);
                    }

                    onlineComponentsThread.Remove(component.ComponentID);
                }

                //online component threads
                onlineComponentsCurrent.Add(currentThreadId, component.ComponentID);
                // Afterwards GetCurrentOnlineComponent on this thread returns this component.
                onlineComponentsThread.Add(component.ComponentID, currentThreadId);
            }
        }

        /// <summary>
        /// Removes the component and its thread pairing. An unknown component changes nothing. The
        /// thread's earlier component is not made current again, so that thread has no current
        /// component until the next registration.
        /// </summary>
        public void UnregisterOnlineComponent(IAppServerComponent component)
        {
            int formerThreadId;

            lock (syncObjOnlineComponents)
            {
                //online components collection
                if (onlineComponents.ContainsKey(component.ComponentID))
                {
                    onlineComponents.Remove(component.ComponentID);
                }

                //online components threads
                if (onlineComponentsThread.ContainsKey(component.ComponentID))
                {
                    formerThreadId = onlineComponentsThread[component.ComponentID];

                    if (onlineComponentsCurrent.ContainsKey(formerThreadId))
                    {
                        onlineComponentsCurrent.Remove(formerThreadId);
                    }

                    onlineComponentsThread.Remove(component.ComponentID);
                }
            }
        }

        /// <summary>
        /// Builds a DataSet with three tables. CurrentAppServerComponent holds the ID of the
        /// component passed in. AppServerComponents gets one row per component on the walk from it
        /// up to the root. AppServerArguments gets one row per argument, holding its
        /// BinaryFormatter bytes.
        /// </summary>
        public object SerializeAppServerComponent(IAppServerComponent component)
        {
            DataSet data = new DataSet();
            DataTable componentTable = data.Tables.Add(AppServerProxy.strComponentsTableName);
            DataTable argumentTable = data.Tables.Add(AppServerProxy.strArgumentsTableName);
            DataTable currentComponentTable = data.Tables.Add(AppServerProxy.strCurrentComponentTableName);

            componentTable.Columns.AddRange(new DataColumn[] { new DataColumn(AppServerProxy.strComponentIDColumnName, typeof(Guid)) 
                                                                , new DataColumn(AppServerProxy.strParentIDColumnName, typeof(Guid)) 
                                                                , new DataColumn(AppServerProxy.strComponentNameColumnName, typeof(string)) 
                                                                , new DataColumn(AppServerProxy.strComponentTypeColumnName, typeof(string)) 
                                                                , new DataColumn(AppServerProxy.strComponentFlagsColumnName, typeof(int)) });
            argumentTable.Columns.AddRange(new DataColumn[] { new DataColumn(AppServerProxy.strComponentIDColumnName, typeof(Guid)) 
                                                                , new DataColumn(AppServerProxy.strArgumentIndexColumnName, typeof(int)) 
                                                                , new DataColumn(AppServerProxy.strArgumentDataColumnName, typeof(byte[]))});
            currentComponentTable.Columns.AddRange(new DataColumn[] { new DataColumn(AppServerProxy.strComponentIDColumnName, typeof(Guid))});

            // Only the starting component's ID goes into this table. The rows for its ancestors go
            // only into the components table.
            currentComponentTable.Rows.Add(new object[]{component.ComponentID});

            // Follows ParentComponent upward. Example: component C with root parent P gives the
            // rows C (ParentID = P) and then P (ParentID = DBNull).
            for (IAppServerComponent currentComponent = component; currentComponent != null; currentComponent = currentComponent.ParentComponent)
            {
                componentTable.Rows.Add(new object[]{currentComponent.ComponentID
                                                        , currentComponent.ParentComponent != null ? (object) currentComponent.ParentComponent.ComponentID : System.DBNull.Value
                                                        , currentComponent.ComponentName != null ? (object) currentComponent.ComponentName : System.DBNull.Value 
                                                        , currentComponent.ComponenType != null ? (object) currentComponent.ComponenType : System.DBNull.Value
                                                        , currentComponent.ComponenFlags });
                
                // Null or empty argument arrays add no rows. Either way the deserializer gives the
                // component a null argument array.
                if (currentComponent.ComponentArguments != null && currentComponent.ComponentArguments.Length > 0)
                {
                    for (int argumentIndex = 0; argumentIndex < currentComponent.ComponentArguments.Length; argumentIndex++)
                    {
                        byte[] argumentData = null;

                        // A null argument is stored as DBNull but keeps its index, so argument
                        // positions survive. Non-null arguments must be serializable or Serialize
                        // throws.
                        if (currentComponent.ComponentArguments[argumentIndex] != null)
                        {
                            BinaryFormatter binaryFormatter= new BinaryFormatter();
                            MemoryStream memoryStream= new MemoryStream();

                            binaryFormatter.Serialize(memoryStream, currentComponent.ComponentArguments[argumentIndex]);
                            argumentData = memoryStream.ToArray();
                        }
                        argumentTable.Rows.Add(new object[]{currentComponent.ComponentID, argumentIndex, argumentData != null ? (object) argumentData : System.DBNull.Value});
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// Returns null for anything that is not a DataSet. Otherwise it rebuilds the chain from
        /// the root down and returns the deepest component, which has all the rebuilt ancestors
        /// attached.
        /// </summary>
        public IAppServerComponent DeserializeAppServerComponent(object component)
        {
            AppServerComponent result = null;
            DataSet data = component as DataSet;

            if (data != null)
            {
                DataTable componentTable = data.Tables[AppServerProxy.strComponentsTableName];
                DataTable argumentTable = data.Tables[AppServerProxy.strArgumentsTableName];
                DataTable currentComponentTable = data.Tables[AppServerProxy.strCurrentComponentTableName];
                AppServerComponent currentComponent = null;
                // The root is the row with no ParentID. If there is no such row, or more than one,
                // the loop does not run and the result is null.
                DataRow[] childRows = componentTable.Select(string.Format("{0} IS NULL", AppServerProxy.strParentIDColumnName));

                // Continues only while exactly one child row matches. A level with zero or several
                // children ends the chain at the component built last.
                while (childRows != null && childRows.Length == 1)
                {
                    ArrayList arguments = new ArrayList();
                    // Sorting by ArgumentIndex returns the arguments in their original order.
                    DataRow[] argumentRows = argumentTable.Select(string.Format("{0}='{1}'", AppServerProxy.strComponentIDColumnName, childRows[0][AppServerProxy.strComponentIDColumnName]), AppServerProxy.strArgumentIndexColumnName);

                    if (argumentRows != null && argumentRows.Length > 0)
                    {
                        foreach (DataRow argumentRow in argumentRows)
                        {
                            object argument = null;

                            if (argumentRow.IsNull(AppServerProxy.strArgumentDataColumnName) == false)
                            {
                                BinaryFormatter binaryFormatter = new BinaryFormatter();
                                MemoryStream memoryStream = new MemoryStream();
                                byte[] argumentData = (byte[]) argumentRow[AppServerProxy.strArgumentDataColumnName];

                                memoryStream.Write(argumentData, 0, argumentData.Length);
                                // Writing leaves the stream at its end, so it is rewound before
                                // Deserialize reads it.
                                memoryStream.Position = 0;
                                argument = binaryFormatter.Deserialize(memoryStream);
                            }
                            arguments.Add(argument);
                        }
                    }

                    // Uses the constructor that takes an explicit ID, so ComponentIDs survive the
                    // round trip. Each new component takes the previously built one as its parent,
                    // and this proxy as its owner.
                    currentComponent = new AppServerComponent(this
                        , currentComponent
                        , (Guid) childRows[0][AppServerProxy.strComponentIDColumnName]
                        , childRows[0].IsNull(AppServerProxy.strComponentNameColumnName) ? null : (string) childRows[0][AppServerProxy.strComponentNameColumnName]
                        , childRows[0].IsNull(AppServerProxy.strComponentTypeColumnName) ? null : (string) childRows[0][AppServerProxy.strComponentTypeColumnName]
                        , (int) childRows[0][AppServerProxy.strComponentFlagsColumnName]
                        , arguments.Count > 0 ? arguments.ToArray() : null);
                    // Takes the children of the row just consumed as the next level.
                    childRows = componentTable.Select(string.Format("{0}='{1}'", AppServerProxy.strParentIDColumnName, childRows[0][AppServerProxy.strComponentIDColumnName]));
                }
                result = currentComponent;
            }
            return result;
        }

        /// <summary>
        /// Creates a root component with a new Guid, owned by this proxy.
        /// </summary>
        public IAppServerComponent GetAppServerComponent(string name, string type, int flags, params object[] arguments)
        {
            IAppServerComponent result = null;

            result = new AppServerComponent(this, null, name, type, flags, arguments);

            return result;
        }

        /// <summary>
        /// A null component yields default(ComponentInterface), which is null for interfaces.
        /// </summary>
        public ComponentInterface GetComponentProxy<ComponentInterface>(IAppServerComponent component)
        {
            ComponentInterface result;

            result = default(ComponentInterface);
            if(component != null)
            {
                result = AppServerComponentProxy.GetComponentProxy<ComponentInterface>(component);
            }
            return result;
        }

        /// <summary>
        /// Reverses GetComponentProxy. It returns null when the proxy is null or when its real
        /// proxy is not an AppServerComponentProxy.
        /// </summary>
        public IAppServerComponent GetComponentReal<ComponentInterface>(ComponentInterface proxy)
        {
            IAppServerComponent result = null;

            if (proxy != null)
            {
                AppServerComponentProxy componentProxy = System.Runtime.Remoting.RemotingServices.GetRealProxy(proxy) as AppServerComponentProxy;

                if (componentProxy != null)
                {
                    result = componentProxy.Component;
                }
            }
            return result;
        }

        #endregion
    }

    /// <summary>
    /// One node in a parent-linked component chain. It holds the ID, name, type, flags and
    /// arguments, plus a name-to-value store guarded by its own lock.
    /// </summary>
    internal class AppServerComponent : MarshalByRefObject, IAppServerComponent, IAppServerComponentFactory
    {
        private IAppServerProxy appServerProxy;
        private IAppServerComponent parentComponent;
        private Guid componentID;
        private string componentName;
        private string componentType;
        private int componentFlags;
        private object[] componentArguments;

        private Hashtable componentData = new Hashtable();
        private readonly object syncObjComponentData = new object();

        #region Constructors
        /// <summary>
        /// Used when the ID must be kept, as in deserialization. The overload below generates a new
        /// Guid.
        /// </summary>
        protected internal AppServerComponent(IAppServerProxy appServerProxy, IAppServerComponent parentComponent, Guid componentID, string name, string type, int flags, params object[] arguments)
        {
            this.appServerProxy = appServerProxy;
            this.parentComponent = parentComponent;
            this.componentID = componentID;
            this.componentName = name;
            this.componentType = type;
            this.componentFlags = flags;
            this.componentArguments = arguments;
        }
        protected internal AppServerComponent(IAppServerProxy appServerProxy, IAppServerComponent parentComponent, string name, string type, int flags, params object[] arguments)
            : this(appServerProxy, parentComponent, Guid.NewGuid(), name, type, flags, arguments)
        {

        }
        #endregion

        #region IAppServerComponent Members

        public virtual Guid ComponentID
        {
            get { return this.componentID; }
        }

        /// <summary>
        /// Delegates to the owning proxy, which must implement IAppServerComponentFactory or the
        /// cast throws. This is the kind the executor factory switches on.
        /// </summary>
        public IAppServerTypeProvider AppServerTypeProvider
        {
            get { return ((IAppServerComponentFactory)this.appServerProxy).AppServerTypeProvider; }
        }

        public virtual IAppServerComponent ParentComponent
        {
            get { return this.parentComponent; }
        }

        /// <summary>
        /// Builds a new executor on every read and does not cache it.
        /// </summary>
        public virtual IAppServerComponentExecutor ComponentExecutor
        {
            get { return AppServerComponentExecutorFactory.Current.GetAppServerComponentExecutor(this); }
        }

        public virtual IAppServerProxy ComponentServer
        {
            get { return this.appServerProxy; }
        }

        public virtual string ComponentName
        {
            get { return this.componentName; }
        }

        public virtual string ComponenType
        {
            get { return this.componentType; }
        }

        public virtual int ComponenFlags
        {
            get { return this.componentFlags; }
        }

        public virtual object[] ComponentArguments
        {
            get { return this.componentArguments; }
        }

        /// <summary>
        /// The child shares this component's proxy, has this component as its parent, and gets a
        /// new ID.
        /// </summary>
        public virtual IAppServerComponent GetAppServerComponent(string name, string type, int flags, params object[] arguments)
        {
            return new AppServerComponent(this.appServerProxy, this, name, type, flags, arguments);
        }

        /// <summary>
        /// A null value removes an existing key. For a missing key it stores null, which reads back
        /// as null just the same. A null name makes Hashtable throw.
        /// </summary>
        public virtual void SetAppServerComponentData(string name, object value)
        {
            lock (syncObjComponentData)
            {
                if (value == null && this.componentData.ContainsKey(name))
                {
                    this.componentData.Remove(name);
                }
                else
                {
                    this.componentData[name] = value;
                }
            }
        }

        /// <summary>
        /// A missing name returns null, because the Hashtable indexer returns null for absent keys.
        /// </summary>
        public virtual object GetAppServerComponentData(string name)
        {
            object result;

            lock (syncObjComponentData)
            {
                result = this.componentData[name];
            }

            return result;
        }

        #endregion
    }

    internal abstract class AppServerComponentExecutorBase : MarshalByRefObject, IAppServerComponentExecutor
    {
        private IAppServerComponent component;

        #region Constructors
        protected internal AppServerComponentExecutorBase(IAppServerComponent component)
        {
            this.component = component;
        }
        #endregion

        #region IAppServerComponentExecutor Members

        public abstract object ExecuteCommand(string name, int flags, ref object[] arguments, out object[] executionData);

        protected virtual IAppServerComponent Component
        {
            get { return this.component; }
        }

        /// <summary>
        /// Accepts any command name unless a subclass overrides this.
        /// </summary>
        public virtual bool CommandExists(string name)
        {
            return true;
        }
        #endregion

        #region AppServerComponentExecutorRegistrator
        /// <summary>
        /// Scope object: constructing it registers the executor's component as online for the
        /// calling thread, and Dispose unregisters it. Both steps go through the proxy for the
        /// component's server kind, skip the work when that proxy is null, and swallow every
        /// exception.
        /// </summary>
        protected internal class AppServerComponentExecutorRegistrator : IDisposable
        {
            private AppServerComponentExecutorBase executor;

            public AppServerComponentExecutorRegistrator(AppServerComponentExecutorBase executor)
            {
                try
                {
                    this.executor = executor;

                    if(this.executor != null)
                    {
                        IAppServerProxy currentAppServerProxy;

                        // The nested class reads the outer executor's private component field
                        // directly. For a Client component with COSInstalled true, the factory
                        // returns null and no registration happens.
                        currentAppServerProxy = Global.GetInstance().AppServerProxyFactory.GetAppServerProxyFromType(((IAppServerComponentFactory)this.executor.component).AppServerTypeProvider.AppServerType);
                        
                        if (currentAppServerProxy != null)
                        {
                            currentAppServerProxy.RegisterOnlineComponent(this.executor.component);
                        }
                    }
                }
                catch
                { }
            }

            public void Dispose()
            {
                try
                {
                    if (this.executor != null)
                    {
                        IAppServerProxy currentAppServerProxy;
                        
                        currentAppServerProxy = Global.GetInstance().AppServerProxyFactory.GetAppServerProxyFromType(((IAppServerComponentFactory)this.executor.component).AppServerTypeProvider.AppServerType);
                        
                        if (currentAppServerProxy != null)
                        {
                            currentAppServerProxy.UnregisterOnlineComponent(this.executor.component);
                        }
                        // Clearing the executor makes a second Dispose do nothing.
                        this.executor = null;
                    }
                }
                catch
                { }
            }
        }
        #endregion
    }
}
