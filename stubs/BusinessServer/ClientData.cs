// Stand-in for the business server's COM coclasses (Pivotal.Interop.Com): the client's descriptors and metadata collections.
using System;
using DordeLix.Pivotal.Engine;
using Pivotal.Interop.ADODBLib;

namespace Pivotal.Interop.Com
{
    public partial class RSysClntClass
    {
        object IPrivate_SysClnt.private_GetMetaCollection(string metatypeInfo, bool typeIsCollection) => throw new NotSupportedException();
        IRItems IPrivate_SysClnt.private_LoadDescriptors(byte[] id, object irPriorId, string startPrefix, int maxCount, SortDirectionEnum irSortDirection, bool retrievalDirectionSucceeding, object searchId, object[] searchParameterValues) => throw new NotSupportedException();
    }
}
