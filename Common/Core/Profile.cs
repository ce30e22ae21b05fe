/*
 * Reads values from a fixed key under HKEY_LOCAL_MACHINE, with one subkey per section, behind an
 * abstract profile base. Both readers open the key, return null or an empty array when it does not
 * exist, and close it at once.
 */
namespace Torretra.Helpers.Profile
{
    using Microsoft.Win32;

    public abstract class Profile
    {
        public abstract object GetValue(string section, string entry);
    }

    /// <summary>
    /// Values under HKLM\SOFTWARE\Torretra\MWS; the section "" is that key itself.
    /// </summary>
    public class Registry : Profile
    {
        private const string rootKey = @"SOFTWARE\Torretra\MWS";

        public override object GetValue(string section, string entry)
        {
            using (RegistryKey key = OpenKey(section))
            {
                return key != null ? key.GetValue(entry) : null;
            }
        }

        public string[] GetEntries(string section)
        {
            using (RegistryKey key = OpenKey(section))
            {
                return key != null ? key.GetValueNames() : new string[0];
            }
        }

        private static RegistryKey OpenKey(string section)
        {
            // A non-empty section becomes a subkey, e.g. "Db" opens SOFTWARE\Torretra\MWS\Db;
            // OpenSubKey returns null for a missing key, which both callers check.
            return Microsoft.Win32.Registry.LocalMachine.OpenSubKey(section.Length == 0 ? rootKey : rootKey + @"\" + section);
        }
    }
}
