// Stand-in for the business server's COM coclasses (Pivotal.Interop.Com): the client signs in to an in-memory system.
using System;
using System.Data;
using System.Runtime.InteropServices;
using DordeLix.Pivotal.Engine;
using Pivotal.Interop.ADODBLib;
using Pivotal.Interop.Com.InMemory;

namespace Pivotal.Interop.Com
{
    /// <summary>The in-process client: signs a user in to an in-memory system (see InMemory/MemSystem.cs).</summary>
    public partial class RSysClntClass : IPrivate_SysClnt
    {
        private MemSystem m_system;
        private MemProfile m_profile;
        private readonly MemStatistics m_statistics = new MemStatistics();

        private MemSystem System => m_system ?? throw new COMException("The client is not initialised.", global::Pivotal.Private.Common.COMExceptionConverter.E_UNEXPECTED);

        private void SignIn(string systemName, DataRow user, bool refused)
        {
            MemSystem system = MemSystem.Open(systemName);
            if (user == null || refused)
                throw new COMException("Logon failed: unknown user name or bad password.", MemSystem.E_ACCESSDENIED);
            m_system = system;
            m_profile = new MemProfile(system, user);
        }

        // The process's Windows account, mapped to a user by Users.Windows_Account.
        void IPrivate_SysClnt.private_Initialize(string systemName, string localUrl, string arg2)
        {
            SignIn(systemName, MemProfile.FindWindowsUser(MemSystem.Open(systemName), Environment.UserDomainName, Environment.UserName), false);
        }

        void IPrivate_SysClnt.private_Initialize2(string systemName, string localUrl, string arg2, string localFullUserName, string password)
        {
            DataRow user = MemProfile.FindUser(MemSystem.Open(systemName), localFullUserName);
            SignIn(systemName, user, !string.Equals(MemSystem.Str(user, "Password") ?? string.Empty, password, StringComparison.Ordinal));
        }

        // The credential is called back for its token and user name; a user without a valid token is refused.
        void IPrivate_SysClnt.private_Initialize3(string systemName, string url, string kind, IRTokenCredential credential)
        {
            string token = credential.private_GetValidAccessToken();
            bool refused = string.IsNullOrEmpty(token) || new global::Pivotal.Authentication.Client.TokenManager(null, token, null, false).ExpiresUtc <= DateTimeOffset.UtcNow;
            SignIn(systemName, MemProfile.FindUser(MemSystem.Open(systemName), credential.private_GetUsername()), refused);
        }

        /// <summary>The server-side system object of the signed-in user, for what runs beside it (a report's runner).</summary>
        internal IRSystem ServerSystem => new MemServer(m_profile ?? throw new COMException("The client is not initialised.", global::Pivotal.Private.Common.COMExceptionConverter.E_UNEXPECTED));

        IRUserSecurity IPrivate_SysClnt.GetUserSecurity() => m_profile ?? throw new COMException("The client is not initialised.", global::Pivotal.Private.Common.COMExceptionConverter.E_UNEXPECTED);
        IRStatisticsControl IPrivate_SysClnt.GetStatisticsControl() => m_statistics;
        string IPrivate_SysClnt.private_GetReleaseVersion() => MemSystem.Str(System.Info, "Release_Version");
        object IPrivate_SysClnt.private_GetServerBuildDate() => MemSystem.Date(System.Info, "Build_Date");
        IRSystemFlags IRSysClnt.BMSystemFlags => new MemSystemFlags(System, "BM");
        IRSystemFlags IRSysClnt.EDSystemFlags => new MemSystemFlags(System, "ED");
        int IRSysClnt.ServerVersion => MemSystem.Int(System.Info, "Server_Version");
        string IRSysClnt.SystemName => System.Name;
        bool IRSysClnt.IsMobile() => MemSystem.Bool(System.Info, "Is_Mobile");
    }
}
