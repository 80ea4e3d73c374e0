#region Using Directives


#endregion

namespace DordeLix.Pivotal.Engine.Types
{
	/// <summary>
	/// Identifies a row in a table and is intended
	/// to be used in conjunction with IAddRelated
	/// interface. Is used to help facilitate architecinal
	/// independency between the Rule and Common projects.
	/// </summary>
	public class RelatedItem
	{
		/// <summary>
		/// Both ids can be changed after construction, and nothing checks that the row belongs to
		/// the table.
		/// </summary>
		private Id m_tableId;
		private Id m_rowId;

		#region Interface
		/// <summary>
		/// Identifies the table Id that the items belongs to
		/// </summary>
		/// <value></value>
		public Id TableId
		{
			get { return m_tableId; }
			set { m_tableId = value; }
		}

		/// <summary>
		/// Identifies the row # within the table that
		/// the related item is to be attached to.
		/// </summary>
		/// <value></value>
		public Id RowId
		{
			get { return m_rowId; }
			set { m_rowId = value; }
		}
		/// <summary>
		/// Constructor accepting the table and row numbers.
		/// </summary>
		public RelatedItem(Id tableId, Id rowId)
		{
			m_tableId = tableId;
			m_rowId = rowId;
		}
		#endregion
	}
}
