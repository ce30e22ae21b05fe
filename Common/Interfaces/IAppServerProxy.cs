/*
 * Contracts for proxies to the kinds of application server named by AppServerType and for the
 * components they host. A factory yields a proxy by type or from a parameter table; a proxy
 * creates, registers, looks up and serializes components, and converts between a component and a
 * typed proxy for it. Each component carries an ID, its parent, its proxy and executor, the name,
 * type, flags and arguments it was created with, and named data slots; its executor runs commands
 * by name.
 */
namespace Torretra.MWS.Common.Interfaces
{
    using System;
    using System.Collections;

    public interface IAppServerProxyFactory
    {
        IAppServerProxy GetAppServerProxyFromType(AppServerType type);
        IAppServerProxy GetAppServerProxyFromParameters(Hashtable parameters);
    }

    public interface IAppServerTypeProvider
    {
        AppServerType AppServerType { get; }
    }

    public interface IAppServerComponentFactory
    {
        IAppServerTypeProvider AppServerTypeProvider { get; }
    }

    public interface IAppServerProxy
    {
        IAppServerComponent GetOnlineComponent(Guid componentID);
        IAppServerComponent GetCurrentOnlineComponent();
        void RegisterOnlineComponent(IAppServerComponent component);
        void UnregisterOnlineComponent(IAppServerComponent component);
        object SerializeAppServerComponent(IAppServerComponent component);
        IAppServerComponent DeserializeAppServerComponent(object component);
        IAppServerComponent GetAppServerComponent(string name, string type, int flags, params object[] arguments);
        ComponentInterface GetComponentProxy<ComponentInterface>(IAppServerComponent component);
        IAppServerComponent GetComponentReal<ComponentInterface>(ComponentInterface proxy);
    }

    public interface IAppServerComponent
    {
        Guid ComponentID { get; }
        IAppServerTypeProvider AppServerTypeProvider { get; }
        IAppServerComponent ParentComponent { get; }
        IAppServerComponentExecutor ComponentExecutor { get; }
        IAppServerProxy ComponentServer { get; }
        string ComponentName { get; }
        string ComponenType { get; }
        int ComponenFlags { get; }
        object[] ComponentArguments { get; }
        IAppServerComponent GetAppServerComponent(string name, string type, int flags, params object[] arguments);
        void SetAppServerComponentData(string name, object value);
        object GetAppServerComponentData(string name);
    }

    public interface IAppServerComponentExecutor
    {
        /// <summary>
        /// arguments is passed by ref so the command can replace the array, and executionData
        /// carries extra output alongside the returned result.
        /// </summary>
        object ExecuteCommand(string name, int flags, ref object[] arguments, out object[] executionData);
        bool CommandExists(string name);
    }
}
