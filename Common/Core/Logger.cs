/*
 * Defines the logging contract and one process-wide implementation that prints each entry as
 * timestamp, kind, sender's type name and message on standard output. The instance is a
 * MarshalByRefObject with no lease, so it can be handed to remote callers and lives as long as the
 * process.
 */
namespace Torretra.Core.Logger
{
    using System;

    public interface ILogger
    {
        void LogMsg(object sender, string msg);
        void LogError(object sender, string msg);
        void LogException(object sender, Exception ex, bool publish);
        void Notify(object sender, int level, string msg);
    }

    /// <summary>
    /// Hands out the logger, which writes one line for each entry to standard output.
    /// </summary>
    public sealed class CLoggerManager : MarshalByRefObject, ILogger
    {
        private static readonly CLoggerManager logger = new CLoggerManager();

        private CLoggerManager()
        {
        }

        public static ILogger GetLogger()
        {
            return logger;
        }

        /// <summary>
        /// Returning null gives the remoted singleton an infinite lease, so remote references to it
        /// never expire.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #region ILogger Members

        public void LogMsg(object sender, string msg)
        {
            Write("INFO", sender, msg);
        }

        public void LogError(object sender, string msg)
        {
            Write("ERROR", sender, msg);
        }

        public void LogException(object sender, Exception ex, bool publish)
        {
            // Newlines in the exception text become " | " so the whole stack trace stays on one
            // output line.
            Write("EXCEPTION", sender, ex.ToString().Replace(Environment.NewLine, " | "));
        }

        public void Notify(object sender, int level, string msg)
        {
            // The level is appended to the kind, e.g. level 2 prints as NOTIFY2.
            Write("NOTIFY" + level, sender, msg);
        }

        #endregion

        private static void Write(string kind, object sender, string msg)
        {
            // A null sender prints as "-"; otherwise only the sender's type name is shown.
            Console.Out.WriteLine(String.Format("{0:yyyy-MM-dd HH:mm:ss} {1} [{2}] {3}", DateTime.Now, kind, sender != null ? sender.GetType().Name : "-", msg));
        }
    }
}
