/*
 * Holds a logged-on user's identity, copied from UserInfo at logon and handed to clients by
 * reference through Remoting; SessionManager uses the object itself as its table key.
 */
namespace Torretra.MWS.Server.Security
{
    using System;
    using Torretra.MWS.Common.Data;
    using Torretra.MWS.Common.Interfaces;

    /// <summary>
    /// A client's session; clients hold a proxy to it, so it lives until its session is removed.
    /// </summary>
    public class UserSession : MarshalByRefObject, IUserSession
    {
        private readonly int userId;
        private readonly string userName;
        private readonly string hostName;
        private readonly string ipAddr;

        public UserSession(UserInfo userInfo)
        {
            userId = userInfo.userId;
            // The user name is the numeric user ID when there is no domain user name, and
            // otherwise name@domain: user ID 42 without a domain name gives "42", and domain user
            // "u1" in domain "D1" gives "u1@D1".
            userName = String.IsNullOrEmpty(userInfo.domainUserName) ? userInfo.userId.ToString() : String.Format("{0}@{1}", userInfo.domainUserName, userInfo.userDomain);
            hostName = userInfo.hostName;
            ipAddr = userInfo.ipAddr;
        }

        public override object InitializeLifetimeService()
        {
            // A null lease means no timeout, so the object stays reachable until
            // SessionManager.RemoveSession disconnects it.
            return null;
        }

        #region IUserSession Members

        public int UserID
        {
            get { return userId; }
        }

        public string UserName
        {
            get { return userName; }
        }

        public string HostName
        {
            get { return hostName; }
        }

        public string IPAddr
        {
            get { return ipAddr; }
        }

        #endregion
    }
}
