// Stand-in for the business server's COM coclasses (Pivotal.Interop.Com): the client's descriptors and metadata collections.
using System;
using DordeLix.Pivotal.Engine;
using Pivotal.Interop.ADODBLib;
using Pivotal.Interop.Com.InMemory;

namespace Pivotal.Interop.Com
{
    public partial class RSysClntClass
    {
        object IPrivate_SysClnt.private_GetMetaCollection(string metatypeInfo, bool typeIsCollection) => GetMetaCollection(m_profile, metatypeInfo, typeIsCollection);

        // Shared with the server-side system object.
        internal static IRItems LoadDescriptors(MemProfile profile, byte[] id, object priorId, string startPrefix, int maxCount, SortDirectionEnum sortDirection, bool succeeding, object searchId, object[] searchParameterValues) => throw new NotSupportedException();
        internal static object GetMetaCollection(MemProfile profile, string metatypeInfo, bool typeIsCollection) => throw new NotSupportedException();
        IRItems IPrivate_SysClnt.private_LoadDescriptors(byte[] id, object irPriorId, string startPrefix, int maxCount, SortDirectionEnum irSortDirection, bool retrievalDirectionSucceeding, object searchId, object[] searchParameterValues)
            => LoadDescriptors(m_profile, id, irPriorId, startPrefix, maxCount, irSortDirection, retrievalDirectionSucceeding, searchId, searchParameterValues);
    }
}
