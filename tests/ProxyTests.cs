using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DordeLix.Pivotal.Engine.SecurityServices;
using DordeLix.Pivotal.Engine.ServerProxy;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Types.DataTemplates;
using Pivotal.ProxyServer;
using Xunit;

namespace DordeLix.Pivotal.Engine.Tests
{
    // SystemProxy and the engine's other HTTP clients against the loopback stand-in over the shipped sample system.
    public class ProxyTests
    {
        // One stand-in for the class: a port freed by a disposed one could come back with the client's stale connections to it.
        private static readonly SystemProxyServer Server = new SystemProxyServer(FreePort());

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static TokenCredential Token(string user) =>
            TokenCredential.Create(new Uri("http://localhost:9000/"), "h." + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"sub\":\"" + user + "\"}")).TrimEnd('=') + ".s", "refresh", false);

        private SystemProxy Proxy(UserInfo user) => new SystemProxy(Server.Url, "Sample", user);

        [Fact]
        public void StartUp_SignsInWithEachUserInfoForm_AndGivesTheSystemsTables()
        {
            // The process's own account maps to admin (Windows_Account "*"); jane signs in by password (NTLM) and by token.
            Assert.Equal("admin", Proxy(UserInfo.CreateUser("Client")).UserProfile.UserName);
            Assert.Equal("jane", Proxy(UserInfo.CreateUser("Client", new NetworkCredential("jane", "secret"))).UserProfile.UserName);
            SystemProxy proxy = Proxy(UserInfo.CreateUser("Client", Token("jane")));
            Assert.Equal("jane", proxy.UserProfile.UserName);
            Assert.Equal("Company", proxy.UserProfile.GetMetaItem<Table>("Company").Name);
        }

        [Fact]
        public void StartUp_WrongPasswordOrUnknownTokenUser_IsRefused()
        {
            Assert.ThrowsAny<UnauthorizedAccessException>(() => Proxy(UserInfo.CreateUser("Client", new NetworkCredential("jane", "wrong"))));
            Assert.ThrowsAny<UnauthorizedAccessException>(() => Proxy(UserInfo.CreateUser("Client", Token("nobody"))));
        }

        [Fact]
        public void DelegatedSecurity_LoadsGroups_AddsAndRemovesAUser()
        {
            DelegatedSecurityService security = Proxy(UserInfo.CreateUser("Client", Token("admin"))).DelegatedSecurityService;
            DataSet data = security.LoadDelegateSecurityData(SecurityType.Intranet);
            Assert.Contains(data.Tables["Group_Membership"].Rows.Cast<DataRow>(), r => (string)r["User_Name"] == "jane" && (string)r["Group_Name"] == "Everyone");

            security.AddUserToGroup(SecurityType.Intranet, "jane", "Auditors");
            Assert.Equal(GroupMember.Member, security.IsUserInGroup(SecurityType.Intranet, "jane", "Auditors"));
            security.RemoveUserFromGroup(SecurityType.Intranet, "jane", "Auditors");
            Assert.Equal(GroupMember.NotMember, security.IsUserInGroup(SecurityType.Intranet, "jane", "Auditors"));
            Assert.Equal(GroupMember.Unknown, security.IsUserInGroup(SecurityType.Intranet, "jane", "No Such Group"));
        }

        [Fact]
        public void DelegatedSecurity_SaveSetsMembershipsAsTheDataSetHoldsThem()
        {
            DelegatedSecurityService security = Proxy(UserInfo.CreateUser("Client", Token("admin"))).DelegatedSecurityService;
            DataSet data = security.LoadDelegateSecurityData(SecurityType.Intranet);
            data.Tables["Group_Membership"].Rows.Add("jane", "Auditors");
            security.SaveDelegateSecurityData(SecurityType.Intranet, data);
            Assert.Equal(GroupMember.Member, security.IsUserInGroup(SecurityType.Intranet, "jane", "Auditors"));
            security.RemoveUserFromGroup(SecurityType.Intranet, "jane", "Auditors");
        }

        [Fact]
        public void WebPing_EchoComesBack()
        {
            Assert.True(new SystemClient(Server.Url, "Sample").DiagnosticsService.WebPing.Send(4096) >= 0);
        }

        [Fact]
        public void InsightSearch_ReturnsTheMatchingRows()
        {
            var result = new InsightSearchSystemClient(new SystemClient(Server.Url, "Sample")).DoRequest("/Company", "text=acme", "GET");
            Assert.Equal("Acme Ltd", (string)result["rows"].Single()["Company_Name"]);
        }

        [Fact(Skip = "Waits for the merge: the form's record data (MemForm.private_NewData/AddData/SaveData/DeleteData).")]
        public void FormData_RecordAddedSavedAndDeletedOverHttp_ReadsBack()
        {
            SystemProxy proxy = Proxy(UserInfo.CreateUser("Client", Token("admin")));
            DataTemplate person = proxy.UserProfile.GetMetaItem<DataTemplate>("Person");
            DataSet data = proxy.DataService.NewData(person, null, false);
            data.Tables["Person"].Rows[0]["First_Name"] = "Alan";
            data.Tables["Person"].Rows[0]["Last_Name"] = "Turing";
            Id id = proxy.DataService.AddData(person, data, null, false);

            DataSet saved = proxy.DataService.LoadData(person, id, null, false);
            saved.Tables["Person"].Rows[0]["First_Name"] = "Alan M.";
            proxy.DataService.SaveData(person, saved, null, false);
            Assert.Equal("Alan M.", proxy.DataService.LoadData(person, id, null, false).Tables["Person"].Rows[0]["First_Name"]);

            proxy.DataService.DeleteData(person, id, null, false);
            Assert.ThrowsAny<Exception>(() => proxy.DataService.LoadData(person, id, null, false));
        }
    }
}
