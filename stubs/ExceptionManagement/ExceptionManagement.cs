// Stand-in for Microsoft's Exception Management Application Block, which no package registry serves:
// only the members this project calls, publishing to standard error.
using System;

namespace Microsoft.ApplicationBlocks.ExceptionManagement
{
    [Serializable]
    public class BaseApplicationException : ApplicationException
    {
        public BaseApplicationException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected BaseApplicationException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }

    public sealed class ExceptionManager
    {
        private ExceptionManager()
        {
        }

        public static void Publish(Exception exception)
        {
            Console.Error.WriteLine(exception.ToString());
        }
    }
}
