namespace DordeLix.Pivotal.Engine.Types.Searches
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;

    using DordeLix.Pivotal.Engine.Common;
    using DordeLix.Pivotal.Engine.Types.Database;
    using global::Pivotal.Core;
    using global::Pivotal.Private.Common;
    using global::Pivotal.Private.Core;

    using Interop = global::Pivotal.Interop;

    /// <summary>
    /// The base node of a query.
    /// </summary>
    internal class QueryRootRNodeInternal : RootRNode
    {
        /// <summary>
        /// Custom SQL information included in the query node.
        /// </summary>
        private const string CUSTOM_SQL = "/*Custom SQL*/";

        /// <summary>
        /// The table associated with this tree of nodes.
        /// </summary>
        private string m_tableString;
        
        /// <summary>
        /// Custom SQL in the definition of the query node.
        /// </summary>
        private string m_customSQL;
        
        /// <summary>
        /// Whether this node has custom SQL in the definition of the query node.
        /// </summary>
        private bool m_hasCustomSql;
        
        /// <summary>
        /// A list of <see cref="SearchReferenceParameter"/>s that represent subqueries.
        /// </summary>
        private IList<SearchReferenceParameter> m_subqueries;
        
        /// <summary>
        /// The current query version.
        /// </summary>
        private int m_queryVersion = 1;
        
        /// <summary>
        /// The current level of the query.
        /// </summary>
        private int m_level = 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="QueryRootRNodeInternal"/> class.
        /// </summary>
        public QueryRootRNodeInternal()
        {
            // Empty strings are used here so the header writer never receives null.
            this.m_tableString = string.Empty;
            this.m_customSQL = string.Empty;
            // Open and closed images both start as the default image for a new query root.
            this.OpenImage = (int)RNodeImage.ImageDefault;
            this.ClosedImage = (int)RNodeImage.ImageDefault;
            this.Level = this.m_level;            
            this.m_subqueries = new List<SearchReferenceParameter>();
            // 1281 is at least 1280, so a new root writes and reads the eight extra bytes in the
            // id block.
            this.NodeVersion = (int)QueryBinaryVersions.ElmerFuddUnicode;
        }
        
        /// <summary>
        /// Adds an internal subquery to the query.
        /// </summary>
        /// <param name="subQuery">The new subquery.</param>
        /// <returns>The new index of the subquery.</returns>
        internal int AddSubQuery(SearchReferenceParameter subQuery)
        {
            // A null subquery is rejected here because the footer writer dereferences the Column
            // of every entry.
            if (subQuery == null)
            {
                throw new ArgumentNullException("subQuery");
            }

            this.m_subqueries.Add(subQuery);

            // The returned index is 1-based and equals the new count; for example, the first
            // subquery added returns 1, which GetSubQuery maps to slot 0.
            return this.m_subqueries.Count;
        }
        
        /// <summary>
        /// Gets whether this node has custom SQL in the definition of the query node.
        /// </summary>
        internal bool HasCustomSql
        {
            get { return this.m_hasCustomSql; }
        }
        
        /// <summary>
        /// Finds a <see cref="SearchReferenceParameter"/> at the given index.
        /// </summary>
        /// <param name="index">The index to find at.</param>
        /// <returns>The search reference parameter.</returns>
        internal SearchReferenceParameter GetSubQuery(int index)
        {
            // Valid indexes run from 1 to Count; 0, negative or out-of-range indexes return null
            // instead of throwing.
            if (index > 0 && index <= this.m_subqueries.Count)
            {
                return this.m_subqueries[index - 1];
            }

            return null;
        }
        
        /// <summary>
        /// Serializes an instance of this type.  This method traverses the node tree serializing each node in turn.
        /// </summary>
        /// <param name="writer">A writer to serialize to.</param>
        internal override void Serialize(CArchiveWriter writer)
        {
            // The table is checked before any state changes, so a missing table leaves the
            // subquery list unchanged.
            if (this.Table == null)
            {
                throw new InvalidOperationException(CoreResource.TableNotSet);
            }
            // The label always follows the table's display name when the node is saved.
            this.Label = this.Table.DisplayName;

            // The list is cleared before the child nodes are written, because the children add
            // their subqueries during base.Serialize and the footer then writes what they added.
            this.m_subqueries.Clear();

            // The write order is header, node tree, footer, and Load reads in the same order.
            this.SerializeQueryRootHeader(writer);

            base.Serialize(writer);

            this.SerializeQueryRootFooter(writer);
        }

        /// <summary>
        /// Loads the node tree from the specified stream.  This method traverses the node tree loading each node off the
        /// stream in turn.
        /// </summary>
        /// <param name="reader">Stream to load the node tree from.</param>
        /// <param name="profile">User profile of the user loading the node tree.</param>
        internal override void Load(CArchiveReader reader, UserProfile profile)
        {
            this.LoadQueryRootHeader(reader);

            base.Load(reader, profile);

            // The footer is read after the tree, so UpdateSubqueries can link subqueries to child
            // nodes that are already loaded.
            this.LoadQueryRootFooter(reader, profile);
        }
        
        /// <summary>
        /// Serializes information from the root node to the provided stream.
        /// </summary>
        /// <param name="writer">Stream to serialize to.</param>
        internal override void SerializeIds(CArchiveWriter writer)
        {
            if (this.Table == null)
            {
                throw new InvalidOperationException(CoreResource.TableNotSet);
            }
            // This writes an id count of one, matching the single table id.
            writer.Write(1);

            // These eight zero bytes are written only for node versions from 1280 up, and LoadIds
            // skips eight bytes under the same condition.
            if (NodeVersion >= (int)QueryBinaryVersions.ElmerFudd)
            {
                for (int i = 0; i < 8; i++)
                {
                    writer.Write((byte)0);
                }
            }

            // The table id is expected to be eight bytes, the same size LoadIds reads for each id.
            writer.Write(this.Table.Id.ToByteArray());
        }

        /// <summary>
        /// Loads information from the provided stream to the root node.
        /// </summary>
        /// <param name="reader">Stream to load from.</param>
        /// <param name="profile">User profile of the user loading the root node.</param>
        internal override void LoadIds(CArchiveReader reader, UserProfile profile)
        {
            // The count is read from the stream; only the first id sets the table, and any further
            // ids are read and discarded to keep the stream aligned.
            int idCount = reader.ReadInt32();
            byte[] idToLoad;

            if (NodeVersion >= (int)QueryBinaryVersions.ElmerFudd)
            {
                // These eight bytes are a leading block that is skipped; it pairs with the zeros
                // that SerializeIds writes.
                idToLoad = reader.ReadBytes(8);
            }

            for (int i = 0; i < idCount; i++)
            {
                idToLoad = reader.ReadBytes(8);

                if (i == 0)
                {
                    // Without a COM user profile the table comes from the managed metadata, and
                    // otherwise it is fetched through the COM profile.
                    if (profile.IRUserProfile == null)
                    {
                        this.Table = (Table)profile.GetMetaItem<Table>(Id.Create(idToLoad));
                    }
                    else
                    {
                        try
                        {
                            this.Table = Table.Create(((Interop.Com.IPrivate_UserProfile)profile.IRUserProfile).private_GetTable(idToLoad));
                        }
                        catch (System.Runtime.InteropServices.COMException comException)
                        {
                            // A COM failure is converted to the engine's own exception type before
                            // it is rethrown.
                            throw COMExceptionConverter.Convert(comException);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads a <see cref="ChildRNode"/> of type <see cref="QueryChildRNode"/> from the supplied stream.
        /// </summary>
        /// <param name="reader">Stream to load from.</param>
        /// <param name="profile">User profile of the user loading the node.</param>
        /// <returns>A ChildRNode of type QueryChildRNode.</returns>
        internal override ChildRNode LoadChildNode(CArchiveReader reader, UserProfile profile)
        {
            QueryChildRNodeInternal child = new QueryChildRNodeInternal();

            // The parent is set before Load so the child can reach the root, for example to look
            // up subqueries, while it is loading.
            child.ParentNode = this;

            child.Load(reader, profile);

            return child;
        }

        /// <summary>
        /// Serializes the header information. This header information is in the root node.
        /// </summary>
        /// <param name="writer">The stream to serialize to.</param>
        private void SerializeQueryRootHeader(CArchiveWriter writer)
        {
            writer.Write(this.m_queryVersion);
            // The table string and custom SQL are written back exactly as they were loaded;
            // Serialize never updates them from Table.
            writer.Write(this.m_tableString);
            writer.Write(this.m_customSQL);
        }

        /// <summary>
        /// Loads the header information from the stream. This header information is in the root node.
        /// </summary>
        /// <param name="reader">Stream to load from.</param>
        private void LoadQueryRootHeader(CArchiveReader reader)
        {
            this.m_queryVersion = reader.ReadInt32();
            this.m_tableString = reader.ReadString();
            this.m_customSQL = reader.ReadString();

            // Custom SQL is detected only by the marker text anywhere in the string, compared
            // without regard to case; the flag is never reset to false here.
            if (this.m_customSQL.IndexOf(CUSTOM_SQL, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                this.m_hasCustomSql = true;
            }
        }

        /// <summary>
        /// Serializes the footer information from the subqueries in the query.
        /// </summary>
        /// <param name="writer">The stream to serialize to.</param>
        private void SerializeQueryRootFooter(CArchiveWriter writer)
        {
            // 3 is the footer marker that LoadQueryRootFooter checks for before reading the
            // subqueries.
            writer.Write(3);
            writer.Write(this.m_subqueries.Count);

            for (int i = 0; i < this.m_subqueries.Count; i++)
            {
                if (this.m_subqueries[i].Search != null)
                {
                    // Ids are written in list order, because children refer to subqueries by their
                    // 1-based position.
                    writer.Write(this.m_subqueries[i].Search.Id.ToByteArray());
                }
                else
                {
                    // Write an empty id if no search
                    for (int index = 0; index < 8; index++)
                    {
                        writer.Write(Convert.ToByte(0x0));
                    }
                }

                // Column must be set on every subquery, otherwise this line throws.
                writer.Write(this.m_subqueries[i].Column.Id.ToByteArray());
                // The three zero integers fill each subquery record; the loader reads three
                // integers and ignores them.
                writer.Write(0);
                writer.Write(0);
                writer.Write(0);
            }
        }

        /// <summary>
        /// Loads the footer information from the subqueries in the query.
        /// </summary>
        /// <param name="reader">Stream to load from.</param>
        /// <param name="userProfile">User profile of the user loading the query.</param>
        private void LoadQueryRootFooter(CArchiveReader reader, UserProfile userProfile)
        {
            int identifier = reader.ReadInt32();

            // Any other marker skips the footer, and the subquery list keeps whatever it held
            // before.
            if (identifier == 3)
            {
                int subQueryCount = reader.ReadInt32();

                this.m_subqueries.Clear();

                // Load the subqueries
                for (int i = 0; i < subQueryCount; i++)
                {
                    Search search = null;
                    byte[] idBytes = reader.ReadBytes(8);
                    Id id = Id.Create(idBytes);
                    // A search the user may not access is left null, so the subquery keeps its
                    // column but has no search.
                    if (id != null)
                    {
                        if (userProfile.IRUserProfile == null)
                        {
                            try
                            {
                                if (!id.IsSystemId)
                                {
                                    search = userProfile.GetMetaItem<UserSearch>(id);
                                }
                                else
                                {
                                    search = userProfile.GetMetaItem<SystemSearch>(id);
                                }
                            }
                            catch (UnauthorizedAccessException)
                            {
                            }
                        }
                        else
                        {
                            try
                            {
                                if (!id.IsSystemId)
                                {
                                    search = UserSearch.Create(((Interop.Com.IPrivate_UserProfile)userProfile.IRUserProfile).private_GetUserSearch(idBytes));
                                }
                                else
                                {
                                    search = SystemSearch.Create(((Interop.Com.IPrivate_UserProfile)userProfile.IRUserProfile).private_GetSystemSearch(idBytes));
                                }
                            }
                            catch (UnauthorizedAccessException)
                            {
                                // The user does not have permission to access the search; the subquery keeps no search.
                            }
                            catch (COMException e)
                            {
                                throw COMExceptionConverter.Convert(e);
                            }
                        }
                    }

                    idBytes = reader.ReadBytes(8);

                    // The column id is read even when the search could not be resolved, so the
                    // stream position stays aligned.
                    SearchReferenceParameter subQuery = new SearchReferenceParameter(userProfile.GetColumn(Id.Create(idBytes)), search);
                    
                    this.m_subqueries.Add(subQuery);

                    // These three integers are read only to advance past the record and are not
                    // used.
                    reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadInt32();
                }
                
                // Children are linked to their subqueries only after every subquery has been read,
                // so their indexes resolve.
                this.UpdateSubqueries();
            }
        }

        /// <summary>
        /// Updates the subqueries in relation to the nodes that implement them.
        /// </summary>
        private void UpdateSubqueries()
        {
            foreach (QueryChildRNodeInternal child in this.ChildNodes)
            {
                child.UpdateSubqueries();
            }
        }
    }
}
