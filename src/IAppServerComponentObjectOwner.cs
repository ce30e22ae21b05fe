/*
 * Exposes the object a component resolves to, which child components use as their invocation
 * target.
 */
namespace Torretra.MWS.Server.Core
{
    public interface IAppServerComponentObjectOwner
    {
		object AppServerComponentObject
		{
			get;
		}
    }
}
