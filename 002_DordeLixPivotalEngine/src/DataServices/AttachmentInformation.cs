using System;
using System.Data;
using DordeLix.Pivotal.Engine.Types.Searches;
using Pivotal.Core;
using Pivotal.Private.Common;

namespace DordeLix.Pivotal.Engine.DataServices
{
    /// <summary>
    /// Locates the record of a search results row whose attachment column is to be loaded.
    /// </summary>
    internal class AttachmentInformation
    {
        private readonly Id m_rowId;

        internal AttachmentInformation(SearchColumn column, DataRow row)
        {
            // The record is the row's own: its primary key, which must be saved (not temporary).
            DataColumn primaryKeyColumn = CoreDataTable.GetPrimaryKeyColumn(row.Table);
            if (primaryKeyColumn == null || row.IsNull(primaryKeyColumn) || Id.IsIdTemporary(row[primaryKeyColumn]))
            {
                throw new ArgumentException(CoreResource.InvalidAttachmentPrimaryKey, "row");
            }
            m_rowId = Id.Create(row[primaryKeyColumn]);
        }

        internal Id RowId => m_rowId;
    }
}
