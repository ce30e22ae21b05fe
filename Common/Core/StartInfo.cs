/*
 * Keeps the program's command-line arguments in one shared instance so other code, such as the
 * configuration loader, can read them later.
 */
namespace Torretra.Core.Configuration
{
    /// <summary>
    /// The parameters the program was started with.
    /// </summary>
    public class StartInfo
    {
        private static readonly StartInfo currentInfo = new StartInfo();
        private string[] parameters = new string[0];

        public static StartInfo CurrentInfo
        {
            get { return currentInfo; }
        }

        public string[] Parameters
        {
            get { return parameters; }
        }

        public void RegisterParameters(string[] args)
        {
            // Null is stored as an empty array, so Parameters never returns null.
            parameters = args != null ? args : new string[0];
        }
    }
}
