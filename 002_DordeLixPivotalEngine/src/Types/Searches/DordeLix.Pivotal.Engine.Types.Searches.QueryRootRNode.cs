namespace DordeLix.Pivotal.Engine.Types.Searches
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;

    using DordeLix.Pivotal.Engine.Common;
    using global::Pivotal.Private.Common;
    using global::Pivotal.Private.Core;
    using global::Pivotal.Core;
    using DordeLix.Pivotal.Engine.Types.Database;

    /// <summary>
    /// The root node of a query.
    /// </summary>
    public class QueryRootRNode
    {
        /// <summary>
        /// Internal node that <see cref="QueryRootRNode"/> has a reference to.
        /// </summary>
        private QueryRootRNodeInternal m_internalRoot;

        /// <summary>
        /// Serializes an instance of this type. 
        /// </summary>
        /// <param name="writer">A writer to serialize to.</param>
        internal void Serialize(CArchiveWriter writer)
        {
            // Serialization is delegated to the internal root, which throws if no Table has been
            // set.
            this.m_internalRoot.Serialize(writer);
        }

        /// <summary>
        /// Loads the contents of an instance of this type from a stream.
        /// </summary>
        /// <param name="reader">Stream to load the node from.</param>
        /// <param name="userProfile">User profile of the user loading the node.</param>
        internal void Load(CArchiveReader reader, UserProfile userProfile)
        {
            this.m_internalRoot.Load(reader, userProfile);
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="QueryRootRNode"/> class.
        /// </summary>
        public QueryRootRNode()
        {
            // A new root starts with no table, empty custom SQL and no subqueries.
            this.m_internalRoot = new QueryRootRNodeInternal();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QueryRootRNode"/> class.
        /// </summary>
        /// <param name="reader">A reader to load the node from.</param>
        /// <param name="userProfile">User profile of the user loading the root node.</param>
        internal QueryRootRNode(CArchiveReader reader, UserProfile userProfile)
        {
            this.m_internalRoot = new QueryRootRNodeInternal();
            // Loading replaces the defaults set by the internal root's constructor with the values
            // read from the stream.
            this.m_internalRoot.Load(reader, userProfile);
        }

        /// <summary>
        /// Gets or sets the <see cref="Table"/> associated with this tree of nodes.
        /// </summary>
        public Table Table
        {
            get { return this.m_internalRoot.Table; }
            set { this.m_internalRoot.Table = value; }
        }
        
        /// <summary>
        /// Gets a value indicating whether the query node has custom SQL.
        /// </summary>
        public bool HasCustomSql
        {
            get { return this.m_internalRoot.HasCustomSql; }
        }

        /// <summary>
        /// Gets a collection of child nodes.
        /// </summary>
        public QueryChildRNodeCollection ChildNodes
        {
            // A fresh collection wrapper is created on every read, so the result of each call
            // should be reused rather than fetched again inside a loop.
            get { return QueryChildRNodeCollection.Create((global::Pivotal.Private.Common.ChildRNodeList)this.m_internalRoot.ChildNodes); }
        }

        /// <summary>
        /// Gets a collection of search parameter objects representing the parameters in this query node.
        /// </summary>
        public SearchParameterCollection SearchParameters
        {
            // Direct parameters of every child are collected first and subquery parameters second,
            // so the collection order depends on this pass order.
            get
            {
                List<SearchParameter> parameterList = new List<SearchParameter>();

                foreach (QueryChildRNode child in ChildNodes)
                {
                    child.GetParameter(ref parameterList);
                }

                // A second pass is used so that all subquery parameters come after every direct
                // parameter, not interleaved child by child.
                foreach (QueryChildRNode child in ChildNodes)
                {
                    child.GetSubqueryParameters(ref parameterList);
                }

                return SearchParameterCollection.Create(parameterList);
            }
        }

        /// <summary>
        /// Returns a query in a string format.
        /// </summary>
        /// <returns>A query in a string format.</returns>
        internal string GetStringRepresentation()
        {
            string representation;
            representation = "\nQuery definition begin.\n";
            // This throws NullReferenceException when no table has been set.
            representation = representation + string.Format(CultureInfo.InvariantCulture, "Table: {0}\n", this.m_internalRoot.Table.Name);
            representation = representation + string.Format(CultureInfo.InvariantCulture, "Level: {0}\n", this.m_internalRoot.Level);
            representation = representation + string.Format(CultureInfo.InvariantCulture, "Node Version: {0}\n", this.m_internalRoot.NodeVersion);
            representation = representation + string.Format(CultureInfo.InvariantCulture, "Open Image: {0}\n", this.m_internalRoot.OpenImage);

            // Display the child nodes
            foreach (QueryChildRNode childRNode in ChildNodes)
            {
                // Top-level children start at indent level 1, which is four spaces.
                representation = representation + childRNode.GetStringRepresentation(1);
            }

            representation = representation + "Query definition end.\n";
            return representation;
        }
    }
}
