/*
 * Contracts for sessions and security. A client logs on with a callback object and gets an
 * IUserSession back; the session manager keeps each session with its client object and can remove
 * sessions or block new logons. The security manager answers password, domain-logon and rights
 * questions by user ID, and SessionManager implements both managers.
 */
namespace Torretra.MWS.Common.Interfaces
{
    using System;
    using System.Collections;
    using Torretra.MWS.Common.Data;

    public delegate void MessageEventHandler(string msg, string caption);

    public delegate void FormattedMessageEventHandler(string msg, string caption, params object[] args);

    /// <summary>
    /// Callback object a client hands over at logon.
    /// </summary>
    public interface ITorretraClient
    {
        void ReceiveMessage(string msg, string caption);
        void ReceiveMessage(string msg, string caption, params object[] args);
        void ReceiveEvent(object sender, EventArgs data);
    }

    public interface IUserSession
    {
        int UserID { get; }
        string UserName { get; }
        string HostName { get; }
        string IPAddr { get; }
    }

    public interface ISessionManager
    {
        /// <summary>
        /// Sessions as keys, their client objects as values.
        /// </summary>
        Hashtable UserSessions { get; }
        IUserSession CurrentSession { get; }
        IUserSession Logon(ITorretraClient clientObj, UserInfo userInfo);
        IUserSession GetUserSession(int userId);
        void RemoveSession(IUserSession session);
        void RestrictNewConnections(bool restricted);
        /// <summary>
        /// SessionManager removes every session of the given user, not only the first one.
        /// </summary>
        void ForciblyDisconnectClient(int userId);
        /// <summary>
        /// The session passed in is kept and all others are removed; passing null removes all of
        /// them.
        /// </summary>
        void ForciblyDisconnectAllClient(IUserSession currentSession);
    }

    public interface ISecurityManager
    {
        bool CheckPassword(int userId, string userPasswd);
        bool CheckWindowsAuthentication(string domain, string userName);
        int GetUserId(string domain, string userName);
        UserRightState GetRightState(int userId, string right);
        UserRightState GetRightState(int userId, string right, out UserRightFlags flags);
        bool GetFuctionLocked(int userId, string right);
    }
}
