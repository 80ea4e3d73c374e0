/*
 * Builds a collection of graph metadata from rows of a Graph table and filters it by security. The
 * constructor declares which tables and columns to fetch: DataSpec covers graphs, and SecuritySpec
 * covers group-to-graph and group-to-table rows. Assigning SecurityData indexes those security
 * rows into two lookups keyed by login type and then group, and then drops the DataSet.
 * BuildFilteredCollection uses the lookups to keep only graphs that one of the caller's groups is
 * linked to and whose base table one of those groups may read. SecurityData must therefore be
 * assigned before filtering, or the result is empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Types;
using DordeLix.Pivotal.Engine.Types.Graphs;
using Pivotal.Private.Core;

namespace Pivotal.Private.Common
{
	internal class GraphCollectionBuilder : MetadataCollectionBuilderBase
	{

		private const string GRAPH = "Graph";
		private const string GRAPH_ID = "Graph_Id";
		private const string GRAPH_NAME = "Graph_Name";
		private const string GRAPH_TITLE = "Graph_Title";
		private const string GRAPH_BASETABLE = "Table_Id";
		private const string GRAPH_XFIELD = "XField_Id";
		private const string GRAPH_XAXIS_LABEL = "XAxis_Label";
		private const string GRAPH_YFIELD = "YField_Id";
		private const string GRAPH_YAXIS_LABEL = "YAxis_Label";
		private const string GRAPH_XAGGR = "XAggr";
		private const string GRAPH_YAGGR = "YAggr";
		private const string GRAPH_TYPE = "Graph_Type";
		private const string GRAPH_XAXIS_LABEL_STRINGNAME = "XAxis_Label_String_Name";
		private const string GRAPH_YAXIS_LABEL_STRINGNAME = "YAxis_Label_String_Name";
		private const string GRAPH_TITLE_STRINGNAME = "Graph_Title_String_Name";
		private const string GROUP_GRAPHS = "Group_Graphs";
		private const string GROUP_GRAPHS_ID = "Group_Graphs_Id";
		private const string GROUP_GRAPH_ID = "Graph_Id";
		private const string GROUP_TABLES_ID = "Group_Tables_Id";
		private const string GROUP_TABLES = "Group_Tables";
		private const string GROUP_TABLES_GROUPS_ID = "Groups_Id";
		private const string GROUP_TABLES_LOGIN_TYPE = "Login_Type";
		private const string GROUP_TABLES_TABLES_ID = "Tables_Id";
		private const string GROUP_TABLES_READ_ALLOWED = "Read_Allowed";
		private const string GROUP_GRAPHS_TABLES_RELATION = "GroupGraphsGroupTablesRelation";

		/// <summary>
		/// Maps login type, then group id, to the graph ids linked to that group through its
		/// Group_Tables rows. A graph may appear more than once in a list.
		/// </summary>
		private Dictionary<int, Dictionary<Id, List<Id>>> m_graphIdsForGroupForLoginTypeCollection;
		/// <summary>
		/// Maps login type, then group id, to the table ids that group may read. Only rows with
		/// Read_Allowed true are included.
		/// </summary>
		private Dictionary<int, Dictionary<Id, List<Id>>> m_tableIdsForGroupForLoginTypeCollection;

		public GraphCollectionBuilder()
		{
			var graphTableSpec = new TableSpec();
			graphTableSpec.TableName = GRAPH;
			graphTableSpec.ColumnNames.Add(GRAPH_ID);
			graphTableSpec.ColumnNames.Add(GRAPH_NAME);
			graphTableSpec.ColumnNames.Add(GRAPH_TITLE);
			graphTableSpec.ColumnNames.Add(GRAPH_BASETABLE);
			graphTableSpec.ColumnNames.Add(GRAPH_XFIELD);
			graphTableSpec.ColumnNames.Add(GRAPH_XAXIS_LABEL);
			graphTableSpec.ColumnNames.Add(GRAPH_YFIELD);
			graphTableSpec.ColumnNames.Add(GRAPH_YAXIS_LABEL);
			graphTableSpec.ColumnNames.Add(GRAPH_XAGGR);
			graphTableSpec.ColumnNames.Add(GRAPH_YAGGR);
			graphTableSpec.ColumnNames.Add(GRAPH_TYPE);
			graphTableSpec.ColumnNames.Add(GRAPH_XAXIS_LABEL_STRINGNAME);
			graphTableSpec.ColumnNames.Add(GRAPH_YAXIS_LABEL_STRINGNAME);
			graphTableSpec.ColumnNames.Add(GRAPH_TITLE_STRINGNAME);

			var groupGraphTableSpec = new TableSpec();
			groupGraphTableSpec.TableName = GROUP_GRAPHS;
			groupGraphTableSpec.ColumnNames.Add(GROUP_GRAPHS_ID);
			groupGraphTableSpec.ColumnNames.Add(GROUP_TABLES_ID);
			groupGraphTableSpec.ColumnNames.Add(GROUP_GRAPH_ID);

			var groupTableTableSpec = new TableSpec();
			groupTableTableSpec.TableName = GROUP_TABLES;
			groupTableTableSpec.ColumnNames.Add(GROUP_TABLES_ID);
			groupTableTableSpec.ColumnNames.Add(GROUP_TABLES_GROUPS_ID);
			groupTableTableSpec.ColumnNames.Add(GROUP_TABLES_LOGIN_TYPE);
			groupTableTableSpec.ColumnNames.Add(GROUP_TABLES_TABLES_ID);
			groupTableTableSpec.ColumnNames.Add(GROUP_TABLES_READ_ALLOWED);

			// Ties Group_Tables.Tables_Id as child to Graph.Table_Id as parent, with a filter on
			// the Graph side that requires Graph_Id to be not null.
			var linkSpecExpression = new LinkSpecExpression
			{
				Child = new ColumnSpecExpression { TableName = GROUP_TABLES, ColumnName = GROUP_TABLES_TABLES_ID },
				Parent = new ColumnSpecExpression { TableName = GRAPH, ColumnName = GRAPH_BASETABLE },
				ParentFilterExpression = new UnarySpecExpression
				{
					Operand = new ColumnSpecExpression { TableName = GRAPH, ColumnName = GRAPH_ID },
					Operator = SpecExpressionOperator.IsNotNull
				}
			};
			groupTableTableSpec.FilterExpression = linkSpecExpression;

			DataSpec = new DataSpec();
			DataSpec.TableSpecs.Add(graphTableSpec);

			// Group_Graphs is added before Group_Tables. CreateSecurityCollections reads the
			// security tables by position 0 and 1, so this order and the table order of the
			// assigned DataSet must match.
			SecuritySpec = new DataSpec();
			SecuritySpec.TableSpecs.Add(groupGraphTableSpec);
			SecuritySpec.TableSpecs.Add(groupTableTableSpec);
		}

		/// <summary>
		/// Only the setter is overridden. The value is stored just long enough for
		/// CreateSecurityCollections to read it, then cleared, so the builder keeps only the
		/// derived lookups. Each assignment rebuilds both lookups from scratch.
		/// </summary>
		public override DataSet SecurityData
		{
			set
			{
				base.SecurityData = value;
				CreateSecurityCollections();
				base.SecurityData = null;
			}
		}

		public override IMetadataCollection BuildCollection(DataSet dataSet)
		{
			if (dataSet == null)
			{
				throw new ArgumentNullException("dataSet");
			}
			var graphCollection = new GraphCollection();
			BuildGraphs(graphCollection, dataSet);
			return graphCollection;
		}

		private void BuildGraphs(GraphCollection graphCollection, DataSet rawTableData)
		{
			// Text columns turn DBNull into an empty string, but XAggr, YAggr and Graph_Type are
			// cast straight to int, so those three must hold integer values in every row.
			foreach (DataRow row in rawTableData.Tables[GRAPH].Rows)
			{
				Id id = Id.Create(row[GRAPH_ID]);
				string name = (row[GRAPH_NAME] == DBNull.Value ? "" : (string)row[GRAPH_NAME]);
				string title = (row[GRAPH_TITLE] == DBNull.Value ? "" : (string)row[GRAPH_TITLE]);
				Id table = Id.Create(row[GRAPH_BASETABLE]);
				Id xField = Id.Create(row[GRAPH_XFIELD]);
				string xAxisLabel = (row[GRAPH_XAXIS_LABEL] == DBNull.Value ? "" : (string)row[GRAPH_XAXIS_LABEL]);
				Id yField = Id.Create(row[GRAPH_YFIELD]);
				string yAxisLabel = (row[GRAPH_YAXIS_LABEL] == DBNull.Value ? "" : (string)row[GRAPH_YAXIS_LABEL]);
				int xAggr = (int)row[GRAPH_XAGGR];
				int yAggr = (int)row[GRAPH_YAGGR];
				int type = (int)row[GRAPH_TYPE];
				string xAxisLabelStringName = (row[GRAPH_XAXIS_LABEL_STRINGNAME]== DBNull.Value ? "" : (string)row[GRAPH_XAXIS_LABEL_STRINGNAME]);
				string yAxisLabelStringName = (row[GRAPH_YAXIS_LABEL_STRINGNAME] == DBNull.Value ? "" : (string)row[GRAPH_YAXIS_LABEL_STRINGNAME]);
				string titleStringName = (row[GRAPH_TITLE_STRINGNAME]== DBNull.Value ? "" : (string)row[GRAPH_TITLE_STRINGNAME]);

				var graph = new Graph (id, name, title, table, xField, xAxisLabel, yField, yAxisLabel, xAggr,
                    yAggr, type, xAxisLabelStringName, yAxisLabelStringName, titleStringName	);
				graphCollection.Add(graph);
			}
		}

		/// <summary>
		/// Returns the subset of metadataCollection whose ids pass the security lookups for this
		/// login type and these groups. metadataCollection must be a GraphCollection.
		/// </summary>
		public override IMetadataCollection BuildFilteredCollection(IMetadataCollection metadataCollection, int loginTypeIndex, ICollection<Id> groupIds)
		{
			if (metadataCollection == null)
			{
				throw new ArgumentNullException("metadataCollection");
			}
			if (groupIds == null)
			{
				throw new ArgumentNullException("groupIds");
			}
			List<Id> idList = GetFilteredGraphIdListForGroups((GraphCollection)metadataCollection, groupIds, loginTypeIndex);
			return metadataCollection.BuildSubset(idList);
		}

		private void CreateSecurityCollections()
		{
			m_graphIdsForGroupForLoginTypeCollection = new Dictionary<int, Dictionary<Id, List<Id>>>();
			m_tableIdsForGroupForLoginTypeCollection = new Dictionary<int, Dictionary<Id, List<Id>>>();
			if (SecurityData == null)
			{
				throw new InvalidOperationException("Security data not available from the security DataSet.");
			}
			// First pass: index the readable tables per login type and group. Rows with
			// Read_Allowed false are skipped entirely.
			DataTable groupTableTable = SecurityData.Tables[1];
			foreach (DataRow row in groupTableTable.Rows)
			{
				if ((bool)row[GROUP_TABLES_READ_ALLOWED])
				{
					int loginTypeIndex = (int)row[GROUP_TABLES_LOGIN_TYPE];
					Dictionary<Id, List<Id>> tableIdsForGroupCollection;
					if (!m_tableIdsForGroupForLoginTypeCollection.TryGetValue(loginTypeIndex, out tableIdsForGroupCollection))
					{
						tableIdsForGroupCollection = new Dictionary<Id, List<Id>>();
						m_tableIdsForGroupForLoginTypeCollection.Add(loginTypeIndex, tableIdsForGroupCollection);
					}
					Id groupId = Id.Create(row[GROUP_TABLES_GROUPS_ID]);
					List<Id> tableIdList;
					if (!tableIdsForGroupCollection.TryGetValue(groupId, out tableIdList))
					{
						tableIdList = new List<Id>();
						tableIdsForGroupCollection.Add(groupId, tableIdList);
					}
					tableIdList.Add(Id.Create(row[GROUP_TABLES_TABLES_ID]));
				}
			}

			DataTable groupGraphTable = SecurityData.Tables[0];
			// Relates each Group_Graphs row to the Group_Tables rows with the same
			// Group_Tables_Id. The final false means no constraints are created, so duplicate or
			// unmatched ids are allowed.
			var groupGraphTableRelation = new DataRelation(GROUP_GRAPHS_TABLES_RELATION,
				groupTableTable.Columns[GROUP_TABLES_ID],
				groupGraphTable.Columns[GROUP_TABLES_ID], false);
			groupGraphTable.ParentRelations.Add(groupGraphTableRelation);
			foreach (DataRow row in groupGraphTable.Rows)
			{
				Id graphId = Id.Create(row[GROUP_GRAPH_ID]);
				// Login type and group come from the parent Group_Tables row, whatever its
				// Read_Allowed value. Example: a Group_Tables row with Group_Tables_Id 7,
				// Groups_Id G1 and Login_Type 2, plus a Group_Graphs row with Group_Tables_Id 7
				// and Graph_Id R9, adds R9 under login type 2, group G1. A Group_Graphs row with
				// no matching parent adds nothing.
				foreach (DataRow parentRow in row.GetParentRows(GROUP_GRAPHS_TABLES_RELATION))
				{
					int loginTypeIndex = (int)parentRow[GROUP_TABLES_LOGIN_TYPE];
					Dictionary<Id, List<Id>> graphIdsForGroupCollection;
					if (!m_graphIdsForGroupForLoginTypeCollection.TryGetValue(loginTypeIndex, out graphIdsForGroupCollection))
					{
						graphIdsForGroupCollection = new Dictionary<Id, List<Id>>();
						m_graphIdsForGroupForLoginTypeCollection.Add(loginTypeIndex, graphIdsForGroupCollection);
					}
					Id groupId = Id.Create(parentRow[GROUP_TABLES_GROUPS_ID]);
					List<Id> graphIdList;
					if (!graphIdsForGroupCollection.TryGetValue(groupId, out graphIdList))
					{
						graphIdList = new List<Id>();
						graphIdsForGroupCollection.Add(groupId, graphIdList);
					}
					graphIdList.Add(graphId);
				}
			}
		}

		/// <summary>
		/// Collects the union of graph ids linked to any of groupIds for the login type. Each id is
		/// kept once, and only if CanReadFromTable accepts its base table. Example: G1 links R9,
		/// whose base table T5 only G2 may read; with groupIds {G1, G2} R9 is kept, but with {G1}
		/// alone it is dropped. The list follows the order of groupIds, then the order of each
		/// group's list.
		/// </summary>
		private List<Id> GetFilteredGraphIdListForGroups(GraphCollection graphCollection, ICollection<Id> groupIds, int loginTypeIndex)
		{
			var filteredGraphIdList = new List<Id>();
			if (m_graphIdsForGroupForLoginTypeCollection == null)
			{
				return filteredGraphIdList;
			}
			Dictionary<Id, List<Id>> graphIdsForGroupCollection;
			if (!m_graphIdsForGroupForLoginTypeCollection.TryGetValue(loginTypeIndex, out graphIdsForGroupCollection))
			{
				return filteredGraphIdList;
			}
			foreach (Id group in groupIds)
			{
				List<Id> groupGraphIdList;
				if (graphIdsForGroupCollection.TryGetValue(group, out groupGraphIdList))
				{
					foreach (Id graphId in groupGraphIdList)
					{
						if (!filteredGraphIdList.Contains(graphId) && CanReadFromTable(graphCollection[graphId].BaseTable, groupIds,loginTypeIndex))
						{
							filteredGraphIdList.Add(graphId);
						}
					}
				}
			}
			return filteredGraphIdList;
		}

		/// <summary>
		/// Returns true when any group in groupIds has a readable entry for tableId under this
		/// login type. Returns false when the lookups were never built or nothing matches.
		/// </summary>
		private bool CanReadFromTable(Id tableId, ICollection<Id> groupIds, int loginTypeIndex)
		{
			if (m_tableIdsForGroupForLoginTypeCollection != null)
			{
				Dictionary<Id, List<Id>> tableIdsForGroupCollection;
				if (m_tableIdsForGroupForLoginTypeCollection.TryGetValue(loginTypeIndex, out tableIdsForGroupCollection))
				{
					foreach (Id groupId in groupIds)
					{
						List<Id> tableIdList;
						if (tableIdsForGroupCollection.TryGetValue(groupId, out tableIdList))
						{
							if (tableIdList.Contains(tableId))
							{
								return true;
							}
						}
					}
				}
			}
			return false;
		}
	}
}
