#region Using Directives

using System;
using DordeLix.Pivotal.Engine.Common;

#endregion

namespace DordeLix.Pivotal.Engine.Types
{
	/// <summary>
	/// Serves as a Base for  all metadata classes
	/// </summary>
	[Serializable]
	public abstract class MetadataBase : IMetadataItem
	{
		private String m_name;
		private Id m_id;

		/// <summary>
		/// Not serialized, so after deserialization the delegate is null until a collection or
		/// service assigns it again.
		/// </summary>
		[NonSerialized]
		private GetUserProfile m_getUserProfile;

		#region Properties
		/// <summary>
		/// Name of the metadata item, possibly a logical name such as a table's Logical Name
		/// </summary>
		public virtual String Name
		{
			get { return m_name; }
			protected set { m_name = value; }
		}

		/// <summary>
		/// A unique read-only identifier for the metadata item
		/// </summary>
		/// <value></value>
		public virtual Id Id
		{
			get { return m_id; }
			protected set { m_id = value; }
		}

        protected internal virtual GetUserProfile GetUserProfileDelegate
		{
            get { return m_getUserProfile; }
            set { m_getUserProfile = value; }
		}

	    /// <summary>
	    /// Calls the delegate on every access and throws NullReferenceException if no delegate has
	    /// been assigned.
	    /// </summary>
	    protected UserProfile UserProfile
	    {
	        get { return GetUserProfileDelegate(); }
	    }
		#endregion
	}
}
