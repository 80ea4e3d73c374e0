/*
 * Wraps a QueryChildRNodeInternal as a condition node of a search query. Its column, operator,
 * parameter type and value are typed properties that read and write straight through to that
 * internal node. The operator is kept on the internal node as a string and translated both ways
 * through the TypeConverter registered for ConditionChildRNodeOperation; choosing In or NotIn also
 * sets the node's subquery flag. GetParameter and GetSubqueryParameters each append this node's
 * contribution to a list the caller passes in, then hand the same list to the base class. Two
 * static helpers list the operators and the built-in parameters that a column's base type allows.
 */
namespace DordeLix.Pivotal.Engine.Types.Searches
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;

    public class ConditionChildRNode : QueryChildRNode
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public ConditionChildRNode()
        {
            // A fresh node starts from a new internal node tagged with the Condition signature,
            // whereas the internal constructor below adopts a node supplied by the caller as it
            // is.
            InternalNode = new QueryChildRNodeInternal();
            InternalNode.Signature = QueryChildRNodeSignature.Condition;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        internal ConditionChildRNode(QueryChildRNodeInternal node)
        {
            // Keeps the caller's node without touching its signature or any other field, so every
            // property set through this wrapper changes that same node.
            InternalNode = node;
        }

        /// <summary>
        /// Factory method.
        /// </summary>
        internal static QueryChildRNode Create(QueryChildRNodeInternal node)
        {
            // A null internal node yields null instead of a wrapper, so a missing node maps to a
            // missing wrapper.
            if (node == null)
            {
                return null;
            }

            return new ConditionChildRNode(node);
        }

        /// <summary>
        /// Gets a list of additional parameters from this query node.
        /// </summary>
        internal override void GetParameter(ref List<SearchParameter> paramList)
        {
            // A Fixed parameter adds nothing here, and every other parameter type becomes exactly
            // one ColumnSearchParameter. The two flags follow from the type: Optional gives
            // optional true and useDefault false, Default gives false and true,
            // OptionalWithDefault gives true and true, and any other non-Fixed value gives false
            // and false.
            if (ParameterType != ConditionChildRNodeParameterType.Fixed)
            {
                bool optional = ((ParameterType == ConditionChildRNodeParameterType.Optional)
                    || (ParameterType == ConditionChildRNodeParameterType.OptionalWithDefault));

                bool useDefault = ((ParameterType == ConditionChildRNodeParameterType.Default)
                    || (ParameterType == ConditionChildRNodeParameterType.OptionalWithDefault));

                // The operation takes two conversions. The Operation getter turns the stored
                // string into a ConditionChildRNodeOperation, and this converter then turns that
                // enum into the ParameterOperator the search parameter expects.
                TypeConverter operatorConverter = TypeDescriptor.GetConverter(typeof(ConditionChildRNodeOperation));

                // The new parameter gets the internal node's saved value, the current
                // ParameterValue, and a delegate over the internal node's
                // ValueChangeDelegateMethod, which gives it a link back to this node.
                paramList.Add(ColumnSearchParameter.Create(
                    Column, InternalNode.SearchSavedParameterValue,
                    optional, useDefault, ParameterValue,
                    (ParameterOperator)operatorConverter.ConvertTo(Operation, typeof(ParameterOperator)),
                    new ValueChangeDelegate(InternalNode.ValueChangeDelegateMethod)));
            }

            // This runs after this node's own entry has been added, so that entry sits ahead of
            // anything the base class appends.
            base.GetParameter(ref paramList);
        }

        /// <summary>
        /// Gets any additional parameters from any subqueries in this node.
        /// </summary>
        internal override void GetSubqueryParameters(ref List<SearchParameter> paramList)
        {
            // Note: Reference parameters are actually subqueries, so any parameters from
            // those subqueries must be recorded so that the parent query can use them
            // to get results.

            if (typeof(SearchReferenceParameter).IsInstanceOfType(ParameterValue))
            {
                // This is reached only when the value is a SearchReferenceParameter. Any other
                // value, null included, fails the type test and adds nothing. A reference whose
                // Search is null is skipped; otherwise all of that search's parameters are
                // appended unchanged.
                Search search = ((SearchReferenceParameter)ParameterValue).Search;

                if (search != null)
                {
                    paramList.AddRange(search.SearchParameters);
                }
            }

            // The base call runs whatever the value is, after any subquery parameters have been
            // appended.
            base.GetSubqueryParameters(ref paramList);
        }

        /// <summary>
        /// Table column property.
        /// </summary>
        public Database.Column Column
        {
            // Column, ParameterType, ParameterValue and DefaultConditionValue hold no state of
            // their own. Each one passes through to the matching field of the internal node.
            get { return InternalNode.Column; }
            set { InternalNode.Column = value; }
        }

        /// <summary>
        /// Operation property.
        /// </summary>
        public ConditionChildRNodeOperation Operation
        {
            get
            {
                // The stored string is parsed back with the same converter the setter writes with,
                // so the two directions must agree on the string form of every operation.
                TypeConverter converter = TypeDescriptor.GetConverter(typeof(ConditionChildRNodeOperation));
                return (ConditionChildRNodeOperation)converter.ConvertFrom(InternalNode.Operation);
            }

            set
            {
                TypeConverter converter = TypeDescriptor.GetConverter(typeof(ConditionChildRNodeOperation));
                InternalNode.Operation = (string)converter.ConvertTo(value, typeof(string));

                // HasSubquery follows the operation on every set: it becomes true for In or NotIn
                // and false for anything else. Switching an operation from In to Equal therefore
                // clears a flag that was set earlier.
                if ((value == ConditionChildRNodeOperation.In) || (value == ConditionChildRNodeOperation.NotIn))
                {
                    InternalNode.HasSubquery = true;
                }
                else
                {
                    InternalNode.HasSubquery = false;
                }
            }
        }

        /// <summary>
        /// Parameter type property.
        /// </summary>
        public ConditionChildRNodeParameterType ParameterType
        {
            // The internal node keeps the parameter type as an int. The casts in both directions
            // are unchecked, so an int outside the enum comes back as an unnamed enum value.
            get { return (ConditionChildRNodeParameterType)InternalNode.ParameterType; }
            set { InternalNode.ParameterType = (int)value; }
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
        /// Gets or sets the Default conditional value
        /// </summary>
        public bool DefaultConditionValue
        {
            // This reads and writes the same DefaultQueryNodeValue field that the full-text filter
            // node exposes as DefaultFilterValue.
            get { return InternalNode.DefaultQueryNodeValue; }
            set { InternalNode.DefaultQueryNodeValue = value; }
        }

        /// <summary>
        /// Gets a list of operators that can operate on the data type of a particular column.
        /// </summary>
        public static IEnumerable<ConditionChildRNodeOperation> GetAvailableOperators(Database.Column column)
        {
            // A new list is built on every call. A null column, or a base type with no case below,
            // yields an empty list rather than null.
            IList<ConditionChildRNodeOperation> operatorList = new List<ConditionChildRNodeOperation>();

            if (column != null)
            {
                switch (column.DataType.BaseType)
                {
                    // Binary data allows only equality and list membership, with no ordering: four
                    // operators.
                    case BaseType.BinaryData:
                        {
                            operatorList.Add(ConditionChildRNodeOperation.Equal);
                            operatorList.Add(ConditionChildRNodeOperation.NotEqual);
                            operatorList.Add(ConditionChildRNodeOperation.NotIn);
                            operatorList.Add(ConditionChildRNodeOperation.In);
                            break;
                        }

                    // These types allow equality, the four ordering comparisons and list
                    // membership, eight operators in all.
                    case BaseType.Boolean:
                    case BaseType.Currency:
                    case BaseType.Date:
                    case BaseType.DateTime:
                    case BaseType.Double:
                    case BaseType.Float:
                    case BaseType.Integer:
                    case BaseType.Time:
                        {
                            operatorList.Add(ConditionChildRNodeOperation.Equal);
                            operatorList.Add(ConditionChildRNodeOperation.NotEqual);
                            operatorList.Add(ConditionChildRNodeOperation.LessThan);
                            operatorList.Add(ConditionChildRNodeOperation.LessThanOrEqual);
                            operatorList.Add(ConditionChildRNodeOperation.GreaterThan);
                            operatorList.Add(ConditionChildRNodeOperation.GreaterThanOrEqual);
                            operatorList.Add(ConditionChildRNodeOperation.NotIn);
                            operatorList.Add(ConditionChildRNodeOperation.In);
                            break;
                        }

                    // String and Text add prefix and substring matches and their negations to the
                    // eight above, giving twelve operators.
                    case BaseType.String:
                    case BaseType.Text:
                        {
                            operatorList.Add(ConditionChildRNodeOperation.Equal);
                            operatorList.Add(ConditionChildRNodeOperation.NotEqual);
                            operatorList.Add(ConditionChildRNodeOperation.LessThan);
                            operatorList.Add(ConditionChildRNodeOperation.LessThanOrEqual);
                            operatorList.Add(ConditionChildRNodeOperation.GreaterThan);
                            operatorList.Add(ConditionChildRNodeOperation.GreaterThanOrEqual);
                            operatorList.Add(ConditionChildRNodeOperation.BeginsWith);
                            operatorList.Add(ConditionChildRNodeOperation.NotBeginsWith);
                            operatorList.Add(ConditionChildRNodeOperation.Contains);
                            operatorList.Add(ConditionChildRNodeOperation.NotContains);
                            operatorList.Add(ConditionChildRNodeOperation.NotIn);
                            operatorList.Add(ConditionChildRNodeOperation.In);
                            break;
                        }

                    // Memo keeps equality and the prefix and substring matches, but has no
                    // ordering and no In or NotIn: six operators.
                    case BaseType.Memo:
                        {
                            operatorList.Add(ConditionChildRNodeOperation.Equal);
                            operatorList.Add(ConditionChildRNodeOperation.NotEqual);
                            operatorList.Add(ConditionChildRNodeOperation.BeginsWith);
                            operatorList.Add(ConditionChildRNodeOperation.NotBeginsWith);
                            operatorList.Add(ConditionChildRNodeOperation.Contains);
                            operatorList.Add(ConditionChildRNodeOperation.NotContains);
                            break;
                        }
                }
            }

            return operatorList;
        }

        /// <summary>
        /// Gets a list of parameters that are applicable for use on the data type of a particular column.
        /// </summary>
        public static IEnumerable<ConditionChildRNodeParameter> GetAvailableParameters(Database.Column column)
        {
            // Only Date and DateTime columns offer a built-in parameter, Today. Every other
            // column, and a null one, gets an empty list.
            IList<ConditionChildRNodeParameter> parameterList = new List<ConditionChildRNodeParameter>();

            if (column != null)
            {
                switch (column.DataType.BaseType)
                {
                    case BaseType.Date:
                    case BaseType.DateTime:
                        {
                            parameterList.Add(ConditionChildRNodeParameter.Today);
                            break;
                        }
                }
            }

            return parameterList;
        }
    }
}
