/*
 * Loads the server's XML configuration and answers XPath queries against it, and also reads
 * registry settings and the caller's language from the call context. Initialize picks the file
 * path, loads it into a new document and swaps it in under the lock; SelectNodes loads it lazily
 * on first use. AppSetting, PublicAppSettings and GlobalAppSettings all read
 * /Server/AppSettings/add elements through SelectNodes. Start parameters must be registered in
 * StartInfo before the first load for -config= to take effect.
 */
namespace Torretra.Core.Configuration
{
    using System;
    using System.Collections;
    using System.Runtime.Remoting.Messaging;
    using System.Xml;

    /// <summary>
    /// The server's configuration: Torretra.config beside the executable, or the file given as
    /// -config=PATH, and the registry key of the product.
    /// </summary>
    public sealed class ConfigTree
    {
        private const string configParameter = "-config=";
        private static readonly object syncRoot = new object();
        private static XmlDocument document;

        private ConfigTree()
        {
        }

        public static void Initialize()
        {
            string path = AppDomain.CurrentDomain.BaseDirectory + "Torretra.config";
            // Every matching parameter overwrites path, so the last -config= wins; the prefix
            // ignores case, e.g. -CONFIG=x.xml yields x.xml.
            foreach (string parameter in StartInfo.CurrentInfo.Parameters)
            {
                if (parameter.StartsWith(configParameter, StringComparison.OrdinalIgnoreCase))
                {
                    path = parameter.Substring(configParameter.Length);
                }
            }
            XmlDocument newDocument = new XmlDocument();
            // Load throws for a missing or malformed file; the field is assigned only after
            // loading, so the previous document stays in place then.
            newDocument.Load(path);
            lock (syncRoot)
            {
                document = newDocument;
            }
        }

        internal static XmlNodeList SelectNodes(string xpath)
        {
            lock (syncRoot)
            {
                if (document == null)
                {
                    // Initialize locks syncRoot again while it is already held here; this works
                    // because Monitor locks are re-entrant on the same thread.
                    Initialize();
                }
                return document.SelectNodes(xpath);
            }
        }

        public static object AppSetting(string key)
        {
            foreach (XmlElement node in SelectNodes("/Server/AppSettings/add"))
            {
                // The first element with a matching key wins; null is returned only when no
                // element matches.
                if (node.GetAttribute("key") == key)
                {
                    return node.GetAttribute("value");
                }
            }
            return null;
        }

        public static string[] PublicAppSettings
        {
            get
            {
                ArrayList keys = new ArrayList();
                foreach (XmlElement node in SelectNodes("/Server/AppSettings/add[@public='true']"))
                {
                    keys.Add(node.GetAttribute("key"));
                }
                return (string[])keys.ToArray(typeof(string));
            }
        }

        public static Hashtable GlobalAppSettings()
        {
            Hashtable settings = new Hashtable();
            foreach (XmlElement node in SelectNodes("/Server/AppSettings/add"))
            {
                // A key that appears twice ends up with its later value here, whereas AppSetting
                // returns the first.
                settings[node.GetAttribute("key")] = node.GetAttribute("value");
            }
            return settings;
        }

        public static object RegAppSetting(string key)
        {
            // The empty section reads the product's root key; a missing key or value gives null.
            return ((Torretra.Helpers.Profile.Profile)new Torretra.Helpers.Profile.Registry()).GetValue(string.Empty, key);
        }

        public static Hashtable RegAppSettings()
        {
            Torretra.Helpers.Profile.Registry registry = new Torretra.Helpers.Profile.Registry();
            Hashtable settings = new Hashtable();
            // Each value name under the root key maps to its value; a missing root key gives an
            // empty table.
            foreach (string entry in registry.GetEntries(string.Empty))
            {
                settings[entry] = registry.GetValue(string.Empty, entry);
            }
            return settings;
        }

        /// <summary>
        /// The language the remote caller put into its logical call context, or null.
        /// </summary>
        public static string ContextLangId
        {
            get { return CallContext.LogicalGetData("ContextLangId") as string; }
        }
    }
}
