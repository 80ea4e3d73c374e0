// Stands in for the report renderer's COM+ partition helper (DordeLix.Pivotal.Applications.Foundation.ServerCore).
// Partitioned systems are listed in the appSettings key "PivotalSystemPartitions" as "system=partitionGuid;...".
using System;
using System.Configuration;

namespace DordeLix.Pivotal.Applications.Foundation.ServerCore
{
    public class PartitionAssistant
    {
        public bool IsPartitionEnabledForSystem(string systemName)
        {
            return GetPartitionId(systemName) != null;
        }

        // The COM+ partition moniker: "partition:{partition id}/new:{class id}".
        public string GetMonikerDisplayName(string systemName, ref Guid classId)
        {
            string partitionId = GetPartitionId(systemName);
            if (partitionId == null)
            {
                throw new ArgumentException("System " + systemName + " is not partitioned.", "systemName");
            }
            return "partition:" + new Guid(partitionId).ToString("B") + "/new:" + classId.ToString("B");
        }

        private static string GetPartitionId(string systemName)
        {
            foreach (string entry in (ConfigurationManager.AppSettings["PivotalSystemPartitions"] ?? string.Empty).Split(';'))
            {
                int equals = entry.IndexOf('=');
                if (equals > 0 && string.Equals(entry.Substring(0, equals).Trim(), systemName, StringComparison.OrdinalIgnoreCase))
                {
                    return entry.Substring(equals + 1).Trim();
                }
            }
            return null;
        }
    }
}
