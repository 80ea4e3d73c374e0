#region Using Directives

using System;
using System.Collections.Generic;
using System.Data;

#endregion

namespace DordeLix.Pivotal.Engine.Types
{
	/// <summary>
	/// 	Abstract base class that provides common functionality for all
	/// 	collection builders, especially the common init functions
	/// 	for all collection builders. This class exposes the LoadSpec as a
	/// 	property in addition to the default contructors defined in each
	/// 	specidfic "XXXBuilder
	/// </summary>
	public abstract class MetadataCollectionBuilderBase
	{
		#region Fields

		private DataSpec m_dataSpec;
		private DataSpec m_securitySpec;
		private DataSet m_securityData;

		#endregion

		#region Interface

		/// <summary>
		/// Each MetadataCollectionBuilderBase-derived class must be able to convert a DataSet
		/// into a collection of the nominal item.
		/// </summary>
		/// <param name="dataSet">DataSet received from the Entire Server</param>
		/// <returns>Metadata Collection</returns>
		public abstract IMetadataCollection BuildCollection(DataSet dataSet);

		#endregion

		#region Properties

		/// <summary>
		/// This property gets or defines the load spec.
		/// </summary>
		public DataSpec DataSpec
		{
			get { return m_dataSpec; }
			protected set { m_dataSpec = value; }
		}

		/// <summary>
		/// This property gets or defines the security spec.
		/// </summary>
		public DataSpec SecuritySpec
		{
			get { return m_securitySpec; }
			protected set { m_securitySpec = value; }
		}

		public virtual DataSet SecurityData
		{
			protected get { return m_securityData; }
			set { m_securityData = value; }
		}

		#endregion

		/// <summary>
		/// This base builder class knows how to build the filtered collection. We probably don't
		/// have to reload it from the server because the login type and given groups aren't going
		/// to change frequently since they get attached to the "session id" that gets passed around
		/// on evey C/S call.
		/// </summary>
		/// <param name="metadataCollection"></param>
		/// <param name="loginTypeIndex"></param>
		/// <param name="groupIds"></param>
		/// <returns></returns>
		public virtual IMetadataCollection BuildFilteredCollection(IMetadataCollection metadataCollection, int loginTypeIndex, ICollection<Id> groupIds)
		{
			// validate input
			if (metadataCollection == null)
			{
				throw new ArgumentNullException("metadataCollection");
			}

			// loginTypeIndex is not checked. A login type with no matching rows yields an empty
			// subset.
			if (groupIds == null)
			{
				throw new ArgumentNullException("groupIds");
			}

			//work like this:
			//iterate thru that datatable, finding everytime there's a grp id we can use
			//each time we find one, we copy the Id from the VISIBLE_BY_GROUPS column into our list (if it's not already there)
			//then after we're done with our list, we do this metadataCollection.BuildSubset(idList); thing

			var idList = new List<Id>();

			// Without security data the id list stays empty, so the subset built is empty rather
			// than the full collection.
			if (SecurityData != null)
			{
				string visibleByGroupsColumn = "";
				//loop thru data table and find the one column with type Byte[] (which means this column
				//is the VISIBLE BY GROUPS COLUMN cuz it's the only Byte[] column we load)
				//and its name is NOT "GROUP_ID", which is what we name the GROUP_ID column
				//when we do our load from sql databse

				DataTable theTable = SecurityData.Tables[0];
				// The last byte[] column not named Group_Id is used. If there is none, the name
				// stays empty and indexing a row with it throws ArgumentException.
				foreach (DataColumn col in theTable.Columns)
				{
					if (col.DataType == typeof (byte[])
						&& col.ColumnName != "Group_Id")
					{
						visibleByGroupsColumn = col.ColumnName;
					}
				}

				//find all rows that have the correct login type
				DataRow[] foundRows = theTable.Select(String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} = {1}", "Login_Type", loginTypeIndex));

				//for each row we find, see whether if we're a member of that group
				//we only find one row right now...so shouldn't need the foreach loop...
				foreach (DataRow theRow in foundRows)
				{
					// Rows were picked with an invariant-culture filter such as "Login_Type = 2".
					// Only rows whose Group_Id is among the caller's groups contribute an id.
					bool isAMember = false;
					Id currGroupId = Id.Create(theRow["Group_Id"]);

					isAMember = groupIds.Contains(currGroupId);

					//if we are a member of that group, lets load that VISIBLE_BY_GROUPS blobby bytey thing
					if (isAMember)
					{
						var currVid = Id.Create(theRow[visibleByGroupsColumn]);
						// The same id reached through several groups is kept once.
						if (!idList.Contains(currVid))
						{
							idList.Add(currVid);
						}
					} //end if is a member
				} // end for eachrow find
			}

			return metadataCollection.BuildSubset(idList);
		}
	}
}
