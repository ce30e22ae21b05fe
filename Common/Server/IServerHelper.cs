/*
 * Server facts for other components: whether HOS and COS are installed, plus the SqlConnection
 * objects GlobalConnection and UserConnection.
 */
namespace Torretra.MWS.Server.Common
{
    using System.Data.SqlClient;

    public interface IServerHelper
    {
        bool HOSInstalled { get; }
        bool COSInstalled { get; }
        SqlConnection GlobalConnection { get; }
        SqlConnection UserConnection { get; }
    }
}
