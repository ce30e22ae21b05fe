/*
 * Exposes facts about the running environment through a replaceable shared instance: by default a
 * client whose language is the current UI culture, and a subclass installed with SetupCurrentInfo
 * can override these. Installation flags and configuration names are read from the XML
 * configuration through ConfigTree.
 */
namespace Torretra.Core.Information
{
    using System;
    using System.Globalization;
    using System.Xml;
    using Torretra.Core.Configuration;

    public enum EnvironmentState
    {
        Client,
        Server
    }

    /// <summary>
    /// What the running program knows of its environment; set up once at start.
    /// </summary>
    public class SystemInfo
    {
        private static SystemInfo currentInfo = new SystemInfo();

        public static SystemInfo CurrentInfo
        {
            get { return currentInfo; }
        }

        public static bool SetupCurrentInfo(SystemInfo info)
        {
            // A null argument is stored too, leaving CurrentInfo null; the return value only
            // reports whether the argument was non-null.
            currentInfo = info;
            return info != null;
        }

        public virtual EnvironmentState EnvironmentState
        {
            get { return EnvironmentState.Client; }
        }

        public virtual string DefaultLanguage
        {
            get { return CultureInfo.CurrentUICulture.Name; }
        }

        public bool HosInstalled
        {
            get { return IsSet("HOSInstalled"); }
        }

        public bool CosInstalled
        {
            get { return IsSet("COSInstalled"); }
        }

        public bool IsConfigurationDefined(string name)
        {
            // True when any /Server/Configurations/add element has a name attribute equal to the
            // argument, compared case-sensitively.
            foreach (XmlElement node in ConfigTree.SelectNodes("/Server/Configurations/add"))
            {
                if (node.GetAttribute("name") == name)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsSet(string key)
        {
            string value = ConfigTree.AppSetting(key) as string;
            // Only "1" or "true" in any case counts as set, e.g. "TRUE" gives true while "yes" or
            // a missing key gives false.
            return value != null && (value == "1" || String.Equals(value, "true", StringComparison.OrdinalIgnoreCase));
        }
    }
}
