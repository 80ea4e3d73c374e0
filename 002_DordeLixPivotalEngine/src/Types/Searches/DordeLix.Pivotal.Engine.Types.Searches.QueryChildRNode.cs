namespace DordeLix.Pivotal.Engine.Types.Searches
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    using DordeLix.Pivotal.Engine.Common;
    using DordeLix.Pivotal.Engine.Types.Database;
    using global::Pivotal.Core;
    using global::Pivotal.Private.Common;

    /// <summary>
    /// The base class for all query nodes.
    /// </summary>
    public abstract class QueryChildRNode
    {
        /// <summary>
        /// Represents the internal <see cref="QueryChildRNode"/>.
        /// </summary>
        private QueryChildRNodeInternal m_internalNode;

        /// <summary>
        /// Initializes a new instance of the <see cref="QueryChildRNode"/> class.
        /// </summary>
        internal QueryChildRNode()
        {
        }

        /// <summary>
        /// Creates the appropriate concrete derived type of <see cref="QueryChildRNode"/> based on the signature of the
        /// query node.
        /// </summary>
        /// <param name="node">Node that may be a Condition, Filter, Function, QuickFilter or FullTextFilter node.</param>
        /// <returns>The concrete <see cref="QueryChildRNode"/> matching the signature of the node.</returns>
        internal static QueryChildRNode CreateConcrete(QueryChildRNodeInternal node)
        {
            // The node signature decides which public wrapper is created; an unknown signature
            // throws instead of returning a generic node.
            switch (node.Signature)
            {
                case QueryChildRNodeSignature.Condition:
                    return ConditionChildRNode.Create(node);
                case QueryChildRNodeSignature.Filter:
                    return FilterChildRNode.Create(node);
                case QueryChildRNodeSignature.Function:
                    return FunctionChildRNode.Create(node);
                case QueryChildRNodeSignature.QuickFilter:
                    return QuickFilterChildRNode.Create(node);
                case QueryChildRNodeSignature.FullTextFilter:
                    return FullTextFilterChildRNode.Create(node);
                default:
                    throw new System.ComponentModel.InvalidEnumArgumentException("node", (int)node.Signature, typeof(QueryChildRNodeSignature));
            }
        }

        #region Internal Members
        /// <summary>
        /// Gets or sets the internal node.
        /// </summary>
        internal QueryChildRNodeInternal InternalNode
        {
            get
            {
                return this.m_internalNode;
            }

            set
            {
                this.m_internalNode = value;
            }
        }

        /// <summary>
        /// Gets a <see cref="SearchParameter"/> for the <paramref name="paramList"/>.
        /// </summary>
        /// <param name="paramList">Parameter list.</param>
        internal virtual void GetParameter(ref List<SearchParameter> paramList)
        {
            foreach (QueryChildRNode child in ChildNodes)
            {
                child.GetParameter(ref paramList);
            }
        }

        /// <summary>
        /// Gets a <see cref="SearchParameter"/> from all the subqueries in the <paramref name="paramList"/>.
        /// </summary>
        /// <param name="paramList">Parameter list.</param>
        internal virtual void GetSubqueryParameters(ref List<SearchParameter> paramList)
        {
            foreach (QueryChildRNode child in ChildNodes)
            {
                child.GetSubqueryParameters(ref paramList);
            }
        }
        #endregion
        
        /// <summary>
        /// Gets or sets the <see cref="Column"/> this <see cref="QueryChildRNode"/> corresponds to.
        /// </summary>
        [Obsolete("\n==============================\nUse Column property on the concrete types that inherit from QueryChildRNode instead.\nNote that the newly available QuickFilterChildRNode and FullTextFilterChildRNode do not operate on a Column but rather on a Table.\nTherefore, a Column property is not available for the new types.\n==============================\n", false)]
        public Column Column
        {
            get { return this.m_internalNode.Column; }
            set { this.m_internalNode.Column = value; }
        }

        /// <summary>
        /// Gets the join path that this node takes.
        /// </summary>
        public IList<Column> JoinPath
        {
            get { return this.m_internalNode.JoinPath; }
        }
        
        /// <summary>
        /// Gets the child nodes of this node.
        /// </summary>
        public QueryChildRNodeCollection ChildNodes
        {
            get
            {
                return QueryChildRNodeCollection.Create((global::Pivotal.Private.Common.ChildRNodeList)this.m_internalNode.ChildNodes);
            }
        }

        /// <summary>
        /// Gets or sets the type of node.
        /// </summary>
        public LogicalOperatorType NodeType
        {
            // The logical operator is stored as the closed image number and converted back and
            // forth through the LogicalOperatorType converter.
            get { return (LogicalOperatorType)TypeDescriptor.GetConverter(typeof(LogicalOperatorType)).ConvertFrom(this.m_internalNode.ClosedImage); }
            set { this.m_internalNode.ClosedImage = (int)TypeDescriptor.GetConverter(typeof(LogicalOperatorType)).ConvertTo(value, typeof(RNodeImage)); }
        }

        #region Private Methods
        /// <summary>
        /// Returns a string representation of this query node.
        /// </summary>
        /// <param name="index">Used to indicate level used for tabbing.</param>
        /// <returns>A query in string format.</returns>
        internal string GetStringRepresentation(int index)
        {
            string representation = string.Empty;
            string indent = string.Empty;
            string conditionText;
            int count;

            for (count = 0; count < index; count++)
            {
                indent = indent + "    ";
            }

            representation = indent;

            // Only And and Or add a prefix; any other node type prints its indent and nothing
            // else.
            switch (this.NodeType)
            {
                case LogicalOperatorType.And:
                    representation = representation + "AND";
                    break;
                case LogicalOperatorType.Or:
                    representation = representation + "OR";
                    break;
            }

            // A node with no column, for example a table-based node that does not operate on a
            // column, prints no column name.
            conditionText = (this.m_internalNode.Column != null ? this.m_internalNode.Column.UntranslatedDisplayName : string.Empty) + this.m_internalNode.Operation;
            switch (this.m_internalNode.ParameterType)
            {
                // User and Date parameters print as "?", and Normal and List parameters print the
                // stored value unless the node has a subquery.
                case (int)QueryParameterType.User:
                case (int)QueryParameterType.Date:
                    conditionText += "?";
                    break;
                case (int)QueryParameterType.Normal:
                case (int)QueryParameterType.List:
                    if (!this.m_internalNode.HasSubquery)
                    {
                        // This throws when ParameterValue is null, because that case is not
                        // checked the way it is below.
                        conditionText += this.m_internalNode.ParameterValue.ToString();
                    }

                    break;
            }

            representation = representation + string.Format(CultureInfo.InvariantCulture, " {0}\n", conditionText);

            representation = representation + string.Format(CultureInfo.InvariantCulture, "-->{0}Closed Image: {1}\n", indent, this.m_internalNode.ClosedImage.ToString(CultureInfo.InvariantCulture));
            representation = representation + string.Format(CultureInfo.InvariantCulture, "-->{0}Default Condition Value: {1}\n", indent, this.m_internalNode.DefaultQueryNodeValue.ToString());
            representation = representation + string.Format(CultureInfo.InvariantCulture, "-->{0}Has Subquery: {1}\n", indent, this.m_internalNode.HasSubquery.ToString());
            representation = representation + string.Format(CultureInfo.InvariantCulture, "-->{0}Join Path: {1}\n", indent, this.m_internalNode.BuildJoinString());
            representation = representation + string.Format(CultureInfo.InvariantCulture, "-->{0}Label: {1}\n", indent, this.m_internalNode.Label);
            representation = representation + string.Format(CultureInfo.InvariantCulture, "-->{0}Level: {1}\n", indent, this.m_internalNode.Level.ToString(CultureInfo.InvariantCulture));
            representation = representation + string.Format(CultureInfo.InvariantCulture, "-->{0}Node Version: {1}\n", indent, this.m_internalNode.NodeVersion.ToString(CultureInfo.InvariantCulture));
            representation = representation + string.Format(CultureInfo.InvariantCulture, "-->{0}Open Image: {1}\n", indent, this.m_internalNode.OpenImage.ToString(CultureInfo.InvariantCulture));
            representation = representation + string.Format(CultureInfo.InvariantCulture, "-->{0}Operation: {1}\n", indent, this.m_internalNode.Operation);
            representation = representation + string.Format(CultureInfo.InvariantCulture, "-->{0}Parameter Type: {1}\n", indent, this.m_internalNode.ParameterType.ToString(CultureInfo.InvariantCulture));

            // The parameter value is only displayed for condition and filter nodes
            if (this.m_internalNode.Signature == QueryChildRNodeSignature.Condition 
             || this.m_internalNode.Signature == QueryChildRNodeSignature.Filter)
            {
                if (this.m_internalNode.ParameterValue != null)
                {
                    representation = representation + string.Format(CultureInfo.InvariantCulture, "-->{0}Parameter Value: {1}\n", indent, this.m_internalNode.ParameterValue.ToString());
                }
            }

            representation = representation + string.Format(CultureInfo.InvariantCulture, "-->{0}Signature: {1}\n", indent, this.m_internalNode.Signature.ToString());

            foreach (QueryChildRNode childnode in ChildNodes)
            {
                // Each nesting level adds four more spaces of indent.
                representation = representation + childnode.GetStringRepresentation(index + 1);
            }

            return representation;
        }
        #endregion
    }
}
