/*
 * Serializable data exchanged with the server: the identity and host details a client sends at
 * logon, and enums for rights, right flags and server location.
 */
namespace Torretra.MWS.Common.Data
{
    using System;

    /// <summary>
    /// What a client tells about itself at logon.
    /// </summary>
    [Serializable]
    public class UserInfo
    {
        public int userId;
        public string domainUserName;
        public string userDomain;
        public string hostName;
        public string ipAddr;
    }

    [Serializable]
    public enum UserRightState
    {
        Denied,
        Allowed
    }

    [Serializable]
    [Flags]
    public enum UserRightFlags
    {
        None = 0
    }

    [Serializable]
    public enum ServerLocation
    {
        HeadOffice,
        Store
    }
}
