/*
 * Builds the collection of client-side code files. The constructor prepares a data spec on the
 * code file table, filtered to rows flagged as client side. BuildCollection then turns the
 * returned rows into ClientFileInfo entries. The same column-name constants drive both steps, so
 * the spec and the row reader must stay in step.
 */
using System;
using System.Data;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Types;
using DordeLix.Pivotal.Engine.Types.ClientFiles;

namespace Pivotal.Private.Common
{
	#region ClientFileInfoCollectionBuilder
	/// <summary>
	/// This class defines the metadata collection builder for client file info.
	/// </summary>
	internal class ClientFileInfoCollectionBuilder : MetadataCollectionBuilderBase
	{
		#region Constructors and Statics

		public ClientFileInfoCollectionBuilder()
		{
			// Build a data spec which selects all rows from "Code_File" table 
			// which are marked as client side.
			TableSpec tableSpec = new TableSpec();
			tableSpec.TableName = CODE_FILE;
			tableSpec.ColumnNames.Add(CODE_FILE_ID);
			tableSpec.ColumnNames.Add(FILE_NAME);
			tableSpec.ColumnNames.Add(FILE_VERSION);
			tableSpec.ColumnNames.Add(CREATION_TIME);
			tableSpec.ColumnNames.Add(MODIFICATION_TIME);
			tableSpec.ColumnNames.Add(IS_CLIENT_SIDE);
			
			// Only rows whose client-side flag equals true are selected; the flag column is also
			// fetched but never read back.
			BinarySpecExpression nodeBySource = new BinarySpecExpression();
			nodeBySource.LeftOperand = new ColumnSpecExpression() { TableName = CODE_FILE, ColumnName = IS_CLIENT_SIDE };
			nodeBySource.Operator = SpecExpressionOperator.Equal;
			nodeBySource.RightOperand = new ConstantSpecExpression() { Value = true };
			
			tableSpec.FilterExpression = nodeBySource;
			
			this.DataSpec = new DataSpec();
			this.DataSpec.TableSpecs.Add(tableSpec);
		}

		#endregion

		#region ClientFileInfoCollectionBuilder Methods

		public override IMetadataCollection BuildCollection(DataSet dataSet)
		{
			if (dataSet == null)
				throw new ArgumentNullException("dataSet");

			ClientFileInfoCollection clientFileInfoCollection = new ClientFileInfoCollection();
			
			// The data set must contain a table named by CODE_FILE, as requested in DataSpec; an
			// empty table gives an empty collection.
			foreach (DataRow row in dataSet.Tables[CODE_FILE].Rows)
			{
				Id codeFileId = Id.Create(row[CODE_FILE_ID]);
				String fileName = (string)row[FILE_NAME];
				String version = (row.IsNull(FILE_VERSION)) ? (null) : ((string)row[FILE_VERSION]);
				// SpecifyKind only labels the stored values as UTC; it does not shift them.
				DateTime creationTime = DateTime.SpecifyKind((DateTime)row[CREATION_TIME], DateTimeKind.Utc);
				DateTime modificationTime = DateTime.SpecifyKind((DateTime)row[MODIFICATION_TIME], DateTimeKind.Utc);
				Version fileVersion = ((String.IsNullOrEmpty(version)) ? null : new Version(version));

				ClientFileInfo fileInfo = new ClientFileInfo(codeFileId, fileName, fileVersion, creationTime, modificationTime);
				clientFileInfoCollection.Add(fileInfo);
			}
			return (clientFileInfoCollection);
		}

		/// <summary>
		/// Returns the given collection itself, whatever the login type or groups, so no entries
		/// are removed.
		/// </summary>
		public override IMetadataCollection BuildFilteredCollection(IMetadataCollection metadataCollection, int loginTypeIndex, System.Collections.Generic.ICollection<Id> groupIds)
		{
			// No filters needed here
			return (metadataCollection);
		}

		#endregion

		#region Private Constants

		private const String CODE_FILE = "Code_File";
		private const String CODE_FILE_ID = "Code_File_Id";
		private const String FILE_NAME = "File_Name";
		private const String FILE_VERSION = "File_Version";
		private const String CREATION_TIME = "Creation_Time";
		private const String MODIFICATION_TIME = "Modification_Time";
		private const String IS_CLIENT_SIDE = "Is_Client_Side";

		#endregion
	}
	#endregion ClientFileInfoCollectionBuilder
}
