/*
 * Wraps a QueryChildRNodeInternal as a full-text filter node, which searches a whole table rather
 * than comparing a single column. The table is held indirectly: setting Table stores that table's
 * primary key column on the internal node, and reading Table returns the stored column's table. A
 * fresh node is stamped with the FullTextFilter signature, the SednaSP2 node version and a fixed
 * operator string. GetParameter turns any parameter type other than Fixed into one
 * TableSearchParameter and then defers to the base class.
 */
namespace DordeLix.Pivotal.Engine.Types.Searches
{
    using System.Collections.Generic;

    public class FullTextFilterChildRNode : QueryChildRNode
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public FullTextFilterChildRNode()
        {
            InternalNode = new QueryChildRNodeInternal();
            InternalNode.Signature = QueryChildRNodeSignature.FullTextFilter;
            // Version and operator are written only for fresh nodes; an adopted node keeps
            // whatever it already holds.
            InternalNode.NodeVersion = (int)QueryBinaryVersions.SednaSP2;
            InternalNode.Operation = " FullText Search ";
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        internal FullTextFilterChildRNode(QueryChildRNodeInternal node)
        {
            InternalNode = node;
        }

        /// <summary>
        /// Factory method.
        /// </summary>
        internal static FullTextFilterChildRNode Create(QueryChildRNodeInternal node)
        {
            if (node == null)
            {
                return null;
            }

            return new FullTextFilterChildRNode(node);
        }

        /// <summary>
        /// Gets a list of additional parameters from this query node.
        /// </summary>
        internal override void GetParameter(ref List<SearchParameter> paramList)
        {
            // A Fixed parameter adds nothing. The flags follow the same mapping as on the
            // condition node, so OptionalWithDefault, for instance, gives optional true and
            // useDefault true.
            if (ParameterType != ConditionChildRNodeParameterType.Fixed)
            {
                bool optional = ((ParameterType == ConditionChildRNodeParameterType.Optional)
                    || (ParameterType == ConditionChildRNodeParameterType.OptionalWithDefault));

                bool useDefault = ((ParameterType == ConditionChildRNodeParameterType.Default)
                    || (ParameterType == ConditionChildRNodeParameterType.OptionalWithDefault));

                // The stored operator string is never consulted here: the parameter always uses
                // Contains, converted to a ParameterOperator by the converter for the condition
                // operation enum.
                ConditionChildRNodeOperation conditionOperation = ConditionChildRNodeOperation.Contains;

                // The parameter is built for the column's table rather than the column, which
                // matches the Table property.
                paramList.Add(TableSearchParameter.Create(
                   InternalNode.Column.Table, InternalNode.SearchSavedParameterValue,
                   optional, useDefault, ParameterValue,
                   (ParameterOperator)System.ComponentModel.TypeDescriptor.GetConverter(typeof(ConditionChildRNodeOperation)).ConvertTo(conditionOperation, typeof(ParameterOperator)),
                   new ValueChangeDelegate(InternalNode.ValueChangeDelegateMethod)));
            }

            base.GetParameter(ref paramList);
        }

        /// <summary>
        /// Gets the Table that is associated with this Full Text filter child node.
        /// </summary>
        public Database.Table Table
        {
            get { return InternalNode.Column.Table; }
            set
            {
                // Null is rejected before the column is touched. Otherwise the table is recorded
                // through its primary key column, so reading Table afterwards returns that
                // column's table.
                if (value == null) throw new System.ArgumentNullException("value");
                InternalNode.Column = value.PrimaryKeyColumn;
            }
        }

        /// <summary>
        /// Parameter type property.
        /// </summary>
        public ConditionChildRNodeParameterType ParameterType
        {
            get { return (ConditionChildRNodeParameterType)InternalNode.ParameterType; }
            set { InternalNode.ParameterType = (int)value; }
        }

        /// <summary>
        /// Compare type property.
        /// </summary>
        public FullTextSearchCompareType FullTextSearchCompareType
        {
            // The compare type is stored as an int and cast both ways without a check.
            get { return (FullTextSearchCompareType)InternalNode.SearchCompareType; }
            set { InternalNode.SearchCompareType = (int)value; }
        }

        /// <summary>
        /// Parameter value property.
        /// </summary>
        public object ParameterValue
        {
            get { return InternalNode.ParameterValue; }
            set { InternalNode.ParameterValue = value; }
        }

        /// <summary>
        /// Gets or sets the default Full Text filter value.
        /// </summary>
        public bool DefaultFilterValue
        {
            get { return InternalNode.DefaultQueryNodeValue; }
            set { InternalNode.DefaultQueryNodeValue = value; }
        }
    }
}
