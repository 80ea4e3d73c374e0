// Stands in for the business server's delegated security methods over HTTP: the groups, users and memberships of the in-memory system.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using Pivotal.Interop.Com.InMemory;

namespace Pivotal.ProxyServer
{
    /// <summary>
    /// Security_Groups rows (Security_Type Intranet or Extranet; none is Intranet), Users rows and Group_Members rows;
    /// a membership flag is 1 for a member, 2 for none, 0 when the user or group is unknown.
    /// </summary>
    internal static class ProxySecurity
    {
        private const int Member = 1, NotMember = 2, Unknown = 0;

        private static List<DataRow> Groups(MemSystem sys, string securityType)
        {
            return sys.Rows("Security_Groups").Where(r => string.Equals(MemSystem.Str(r, "Security_Type") ?? "Intranet", securityType, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        private static DataRow Membership(MemSystem sys, DataRow group, DataRow user)
        {
            return sys.Rows("Group_Members", "Users_Id", MemSystem.Bin(user, "Users_Id")).FirstOrDefault(r => MemSystem.Same(r, "Security_Groups_Id", MemSystem.Bin(group, "Security_Groups_Id")));
        }

        /// <summary>{ groups: {id, name, display name, description}, users: {id, login name, one flag per group} }.</summary>
        internal static object[] Load(MemSystem sys, string securityType)
        {
            List<DataRow> groups = Groups(sys, securityType);
            return new object[]
            {
                groups.Select(g => (object)new object[] { MemSystem.Bin(g, "Security_Groups_Id"), MemSystem.Str(g, "Group_Name"), MemSystem.Str(g, "Display_Name"), MemSystem.Str(g, "Description") }).ToArray(),
                sys.Rows("Users").Select(u => (object)new object[] { MemSystem.Bin(u, "Users_Id"), MemSystem.Str(u, "Login_Name"),
                    groups.Select(g => (object)(Membership(sys, g, u) != null ? Member : NotMember)).ToArray() }).ToArray()
            };
        }

        /// <summary>Groups updated or added by id; each user's memberships set by the flags, paired with the groups by position.</summary>
        internal static void Save(MemSystem sys, string securityType, object[] data)
        {
            var groups = new List<DataRow>();
            foreach (object[] g in ((object[])data[0]).Cast<object[]>())
            {
                DataRow row = sys.RowById("Security_Groups", (byte[])g[0]);
                if (row == null)
                {
                    row = sys.Table("Security_Groups").Rows.Add();
                    MemSystem.Set(row, "Security_Groups_Id", g[0]);
                    if (!string.Equals(securityType, "Intranet", StringComparison.OrdinalIgnoreCase))
                        MemSystem.Set(row, "Security_Type", securityType);
                }
                MemSystem.Set(row, "Group_Name", g[1]);
                MemSystem.Set(row, "Display_Name", g[2]);
                MemSystem.Set(row, "Description", g[3]);
                groups.Add(row);
            }
            foreach (object[] u in ((object[])data[1]).Cast<object[]>())
            {
                DataRow user = sys.RowById("Users", (byte[])u[0]) ?? throw MemSystem.NotFound(u[0]);
                object[] flags = (object[])u[2];
                for (int i = 0; i < groups.Count; i++)
                    Set(sys, groups[i], user, Convert.ToInt32(flags[i]) == Member);
            }
        }

        private static void Set(MemSystem sys, DataRow group, DataRow user, bool member)
        {
            DataRow row = Membership(sys, group, user);
            if (member && row == null)
            {
                row = sys.Table("Group_Members").Rows.Add();
                MemSystem.Set(row, "Security_Groups_Id", MemSystem.Bin(group, "Security_Groups_Id"));
                MemSystem.Set(row, "Users_Id", MemSystem.Bin(user, "Users_Id"));
            }
            else if (!member && row != null)
                row.Delete();
        }

        private static DataRow Group(MemSystem sys, string securityType, string name) => Groups(sys, securityType).FirstOrDefault(g => MemSystem.Same(g, "Group_Name", name));

        internal static void SetMember(MemSystem sys, string securityType, string userName, string groupName, bool member)
        {
            DataRow group = Group(sys, securityType, groupName) ?? throw MemSystem.NotFound(groupName);
            DataRow user = MemProfile.FindUser(sys, userName) ?? throw MemSystem.NotFound(userName);
            Set(sys, group, user, member);
        }

        internal static int IsMember(MemSystem sys, string securityType, string userName, string groupName)
        {
            DataRow group = Group(sys, securityType, groupName);
            DataRow user = MemProfile.FindUser(sys, userName);
            return group == null || user == null ? Unknown : Membership(sys, group, user) != null ? Member : NotMember;
        }
    }
}
