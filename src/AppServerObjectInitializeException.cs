/*
 * Reports that an object of a given type failed to initialize, carrying the causing exception.
 */
using System;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace Torretra.MWS.Server.Core
{
    public class AppServerObjectInitializeException : BaseApplicationException
    {
        /// <summary>
        /// A null type throws here, because its assembly-qualified name builds the message.
        /// </summary>
        public AppServerObjectInitializeException(Type type,Exception ex)
            : base("Object of type " + type.AssemblyQualifiedName + " failed to initialize", ex)
        {
        }
    }
}
