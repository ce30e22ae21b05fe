/*
 * Creates objects by reflection from an assembly name and a type name, and keeps one instance per
 * type name so repeated requests return the same object. GetNetObjectCashed loads the type and
 * builds it through CreateNetObjectFromType, which hands off to the virtual GetNetObjectFromType
 * so a subclass can change how instances are made.
 */
namespace Torretra.Helpers.Reflection
{
    using System;
    using System.Collections;
    using System.Reflection;

    /// <summary>
    /// Makes objects of types named by assembly and type name, one kept for each type.
    /// </summary>
    public class BaseNetFactory
    {
        /// <summary>
        /// Keyed by type name alone, so the same full type name from two assemblies shares one
        /// cached object.
        /// </summary>
        private readonly Hashtable cashedObjects = new Hashtable();

        public object GetNetObjectCashed(string assemblyName, string typeName)
        {
            lock (cashedObjects.SyncRoot)
            {
                // A null lookup means not created yet; load and creation both run under the lock,
                // so concurrent callers for one type get a single instance.
                object result = cashedObjects[typeName];
                if (result == null)
                {
                    // GetType with true throws for a missing type, and Load throws for an unknown
                    // assembly, so nothing is cached for a bad name.
                    Type type = Assembly.Load(assemblyName).GetType(typeName, true);
                    // No constructor arguments are passed, so under the default implementation the
                    // type needs a public parameterless constructor.
                    result = CreateNetObjectFromType(type, true, null);
                    cashedObjects[typeName] = result;
                }
                return result;
            }
        }

        public object CreateNetObjectFromType(Type usertype, bool isCashedObject, object[] args)
        {
            return GetNetObjectFromType(usertype, isCashedObject, args);
        }

        protected virtual object GetNetObjectFromType(Type usertype, bool isCashedObject, object[] args)
        {
            return Activator.CreateInstance(usertype, args);
        }
    }
}
