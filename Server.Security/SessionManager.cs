/*
 * Acts as both session manager and security manager. Sessions live in a Hashtable that maps each
 * UserSession to the client callback object given at logon, guarded by the table's SyncRoot; bulk
 * removals work on snapshot lists so that RemoveSession can change the table during the loop.
 * Rights and passwords are read by stored procedures through the DataManager published in
 * GlobalScalarSet, which must be initialized first. A missing row is treated as no user, a denied
 * right or an unlocked function.
 */
namespace Torretra.MWS.Server.Security
{
    using System;
    using System.Collections;
    using System.Data;
    using System.Data.SqlClient;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Messaging;
    using Torretra.MWS.Common.Data;
    using Torretra.MWS.Common.Interfaces;
    using Torretra.MWS.Server.Common;

    /// <summary>
    /// Keeps the sessions of the connected clients and answers the users' rights from the database.
    /// </summary>
    public class SessionManager : MarshalByRefObject, IAppServerObject, ISessionManager, ISecurityManager
    {
        /// <summary>
        /// Name of the CallContext slot from which CurrentSession reads the caller's session.
        /// </summary>
        private const string SessionSlot = "UserSession";

        private readonly Hashtable userSessions = new Hashtable();
        /// <summary>
        /// Marked volatile so that a change made by RestrictNewConnections is seen by logons on
        /// other threads without a lock.
        /// </summary>
        private volatile bool newConnectionsRestricted;

        /// <summary>
        /// A null lease keeps this Remoting object alive for the life of the application domain.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #region IAppServerObject Members

        public void Initialize(IAppServerGlobal appServerGlobal)
        {
        }

        #endregion

        #region ISessionManager Members

        public Hashtable UserSessions
        {
            // The live table is handed out, so code that enumerates it has to lock
            // UserSessions.SyncRoot as this class does.
            get { return userSessions; }
        }

        public IUserSession CurrentSession
        {
            // Null when the logical call context holds nothing in that slot, or something that
            // does not implement IUserSession.
            get { return CallContext.LogicalGetData(SessionSlot) as IUserSession; }
        }

        public IUserSession Logon(ITorretraClient clientObj, UserInfo userInfo)
        {
            if (newConnectionsRestricted)
            {
                // Existing sessions are untouched; only new logons are refused while the
                // restriction is on.
                throw new InvalidOperationException("New connections to the server are restricted");
            }
            // Each logon creates a new session, and UserSession does not override equality, so
            // keys compare by reference and one user can hold several sessions.
            UserSession session = new UserSession(userInfo);
            lock (userSessions.SyncRoot)
            {
                userSessions[session] = clientObj;
            }
            return session;
        }

        public IUserSession GetUserSession(int userId)
        {
            lock (userSessions.SyncRoot)
            {
                // When a user has several sessions, the one the Hashtable enumerates first is
                // returned, and that order is not defined.
                foreach (IUserSession session in userSessions.Keys)
                {
                    if (session.UserID == userId)
                    {
                        return session;
                    }
                }
            }
            return null;
        }

        public void RemoveSession(IUserSession session)
        {
            if (session == null)
            {
                return;
            }
            lock (userSessions.SyncRoot)
            {
                userSessions.Remove(session);
            }
            // Disconnecting the local session object makes clients' proxies to it fail from then
            // on; a transparent proxy is a session living elsewhere, so it is only removed from
            // the table.
            MarshalByRefObject remoted = session as MarshalByRefObject;
            if (remoted != null && !RemotingServices.IsTransparentProxy(remoted))
            {
                RemotingServices.Disconnect(remoted);
            }
        }

        public void RestrictNewConnections(bool restricted)
        {
            newConnectionsRestricted = restricted;
        }

        public void ForciblyDisconnectClient(int userId)
        {
            // Iterates a copy, because RemoveSession changes the table, and enumerating a
            // Hashtable while it changes throws InvalidOperationException.
            foreach (IUserSession session in SessionsExcept(null))
            {
                if (session.UserID == userId)
                {
                    RemoveSession(session);
                }
            }
        }

        public void ForciblyDisconnectAllClient(IUserSession currentSession)
        {
            // Comparison is by reference, so only the very session object passed in survives, and
            // passing null keeps none.
            foreach (IUserSession session in SessionsExcept(currentSession))
            {
                RemoveSession(session);
            }
        }

        #endregion

        #region ISecurityManager Members

        public bool CheckPassword(int userId, string userPasswd)
        {
            DataRow row = FirstRow("sp_CheckPassword", Parameter("@UserID", userId), Parameter("@Password", userPasswd));
            // Any positive value in the first column means the password matched; the procedure is
            // expected to return a row.
            return Convert.ToInt32(row[0]) > 0;
        }

        public bool CheckWindowsAuthentication(string domain, string userName)
        {
            return GetUserId(domain, userName) > 0;
        }

        public int GetUserId(string domain, string userName)
        {
            DataRow row = FirstRow("sp_GetDomainUserId", Parameter("@Domain", domain), Parameter("@UserName", userName));
            // No row gives 0, which CheckWindowsAuthentication reads as an unknown user.
            return row == null ? 0 : Convert.ToInt32(row["ID"]);
        }

        public UserRightState GetRightState(int userId, string right)
        {
            UserRightFlags flags;
            return GetRightState(userId, right, out flags);
        }

        public UserRightState GetRightState(int userId, string right, out UserRightFlags flags)
        {
            DataRow row = GetRight(userId, right);
            // Without a row the right is Denied with no flags; otherwise the integer State and
            // Flags columns are cast to the enums.
            flags = row == null ? UserRightFlags.None : (UserRightFlags)Convert.ToInt32(row["Flags"]);
            return row == null ? UserRightState.Denied : (UserRightState)Convert.ToInt32(row["State"]);
        }

        public bool GetFuctionLocked(int userId, string right)
        {
            DataRow row = GetRight(userId, right);
            // A right with no row counts as not locked.
            return row != null && Convert.ToBoolean(row["Locked"]);
        }

        #endregion

        private ArrayList SessionsExcept(IUserSession kept)
        {
            ArrayList sessions = new ArrayList();
            lock (userSessions.SyncRoot)
            {
                foreach (IUserSession session in userSessions.Keys)
                {
                    if (session != kept)
                    {
                        sessions.Add(session);
                    }
                }
            }
            return sessions;
        }

        private static DataRow GetRight(int userId, string right)
        {
            return FirstRow("sp_GetUserRight", Parameter("@UserID", userId), Parameter("@RightName", right));
        }

        private static SqlParameter Parameter(string name, object value)
        {
            // A null value becomes DBNull, so the procedure receives SQL NULL.
            return new SqlParameter(name, value ?? DBNull.Value);
        }

        private static DataRow FirstRow(string procedure, params SqlParameter[] parameters)
        {
            DataSet data = GlobalScalarSet.DataManager.ExecuteSP(procedure, parameters);
            // Returns null when the procedure yields no table or an empty first table.
            return data.Tables.Count > 0 && data.Tables[0].Rows.Count > 0 ? data.Tables[0].Rows[0] : null;
        }
    }
}
