/*
 * Holds the program's services in one shared registry, in the order they were added, and drives
 * their lifecycle. SetupServiceManager must run before Services is used, since Services is null
 * until then. InitializeServicesSubsystem creates each service listed in the configuration, then
 * calls InitializeService on every registered service, including ones added earlier by hand;
 * UnloadAllServices disposes the disposable ones and empties the list.
 */
namespace Torretra.Core.Services
{
    using System;
    using System.Collections;
    using System.Xml;
    using Torretra.Core.Configuration;
    using Torretra.Core.Interfaces;

    /// <summary>
    /// The services of the running program, in the order they were added.
    /// </summary>
    public class ServiceManager
    {
        private static ServiceManager services;
        private readonly ArrayList list = new ArrayList();

        public static ServiceManager Services
        {
            get { return services; }
        }

        public static void SetupServiceManager()
        {
            services = new ServiceManager();
        }

        public void AddService(IService service)
        {
            lock (list.SyncRoot)
            {
                list.Add(service);
            }
        }

        public void AddService(string typeName)
        {
            // GetType with true throws for an unresolved name, and a name that is not
            // assembly-qualified is searched only in this assembly and mscorlib. The type needs a
            // public parameterless constructor and must implement IService, or the cast throws.
            AddService((IService)Activator.CreateInstance(Type.GetType(typeName, true)));
        }

        public IService GetService(Type type)
        {
            lock (list.SyncRoot)
            {
                foreach (IService service in list)
                {
                    // Matches base classes and interfaces as well, and the first registered match
                    // wins.
                    if (type.IsInstanceOfType(service))
                    {
                        return service;
                    }
                }
            }
            return null;
        }

        public IService GetService(string typeName)
        {
            // When the name does not resolve, the full type names of the registered services are
            // compared instead, which finds services from assemblies an unqualified name cannot
            // reach.
            Type type = Type.GetType(typeName, false);
            if (type != null)
            {
                return GetService(type);
            }
            lock (list.SyncRoot)
            {
                foreach (IService service in list)
                {
                    if (service.GetType().FullName == typeName)
                    {
                        return service;
                    }
                }
            }
            return null;
        }

        public void InitializeServicesSubsystem(string path)
        {
            foreach (XmlElement node in ConfigTree.SelectNodes(path + "/add"))
            {
                AddService(node.GetAttribute("type"));
            }
            IService[] all;
            lock (list.SyncRoot)
            {
                // Initializing from a snapshot lets a service add services during
                // InitializeService without breaking the enumeration; services added during this
                // loop are not initialized by it.
                all = (IService[])list.ToArray(typeof(IService));
            }
            foreach (IService service in all)
            {
                service.InitializeService();
            }
        }

        public void UnloadAllServices()
        {
            lock (list.SyncRoot)
            {
                foreach (IService service in list)
                {
                    IDisposable disposable = service as IDisposable;
                    if (disposable != null)
                    {
                        // Dispose runs with the lock held, so other threads calling this manager
                        // wait until unloading finishes.
                        disposable.Dispose();
                    }
                }
                list.Clear();
            }
        }
    }
}
