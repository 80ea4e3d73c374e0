/*
 * Wraps a QueryChildRNodeInternal as a filter node of a search query. A filter node created fresh
 * is marked as having a subquery from the start. Column, Operation and ParameterValue read and
 * write straight through to the internal node, and the operation is stored there as a string.
 * FilterChildRNodeOperationConverter translates between that string, the FilterChildRNodeOperation
 * enum, ParameterOperator and LookupOperatorType using seven fixed tables of two entries each,
 * covering In and NotIn. When a table lookup misses, conversion from a value falls back to None,
 * and conversion to a type falls back to the base TypeConverter.
 */
namespace DordeLix.Pivotal.Engine.Types.Searches
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using global::Pivotal.Interop.Com;

    public class FilterChildRNode : QueryChildRNode
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public FilterChildRNode()
        {
            // A condition node sets HasSubquery in its Operation setter, but a fresh filter node
            // sets it here, and the Operation setter below never changes it.
            InternalNode = new QueryChildRNodeInternal();
            InternalNode.Signature = QueryChildRNodeSignature.Filter;
            InternalNode.HasSubquery = true;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        internal FilterChildRNode(QueryChildRNodeInternal node)
        {
            // Adopts the caller's node unchanged, including its signature and its subquery flag.
            InternalNode = node;
        }

        /// <summary>
        /// Factory method.
        /// </summary>
        internal static QueryChildRNode Create(QueryChildRNodeInternal node)
        {
            // A null internal node gives null instead of a wrapper.
            if (node == null)
            {
                return null;
            }

            return new FilterChildRNode(node);
        }

        /// <summary>
        /// Table column property.
        /// </summary>
        public Database.Column Column
        {
            get { return InternalNode.Column; }
            set { InternalNode.Column = value; }
        }

        /// <summary>
        /// Operation property.
        /// </summary>
        public FilterChildRNodeOperation Operation
        {
            get
            {
                // The stored string is read back through the converter registered for
                // FilterChildRNodeOperation. The setter writes through that same converter, so
                // both directions must agree on the string form.
                TypeConverter converter = TypeDescriptor.GetConverter(typeof(FilterChildRNodeOperation));
                return (FilterChildRNodeOperation)converter.ConvertFrom(InternalNode.Operation);
            }

            set
            {
                TypeConverter converter = TypeDescriptor.GetConverter(typeof(FilterChildRNodeOperation));
                // Only the stored operator string is replaced; HasSubquery keeps whatever value it
                // had.
                InternalNode.Operation = (string)converter.ConvertTo(value, typeof(string));
            }
        }

        /// <summary>
        /// Parameter value property.
        /// </summary>
        public object ParameterValue
        {
            get { return InternalNode.ParameterValue; }
            set { InternalNode.ParameterValue = value; }
        }
    }

    /// <summary>
    /// Class to convert filter operator between various formats.
    /// </summary>
    internal class FilterChildRNodeOperationConverter : TypeConverter
    {
        /// <summary>
        /// These padded strings are the stored forms of the two operators, spaces included. The
        /// tables below repeat the same literals, so a lookup matches only these exact strings.
        /// </summary>
        private const string IN = " In ";
        private const string NOTIN = " Not In ";

        /// <summary>
        /// Constructor.
        /// </summary>
        public FilterChildRNodeOperationConverter()
        {
        }

        /// <summary>
        /// Returns whether this converter can convert an object of the given type to the type of this converter, using the specified context.
        /// </summary>
        public override bool CanConvertFrom(ITypeDescriptorContext context, System.Type sourceType)
        {
            // Strings and LookupOperatorType values are accepted as sources; any other source type
            // is left to the base class.
            if (sourceType == typeof(string))
            {
                return true;
            }

            if (sourceType == typeof(LookupOperatorType))
            {
                return true;
            }

            return base.CanConvertFrom(context, sourceType);
        }

        /// <summary>
        /// Returns whether this converter can convert the object to the specified type, using the specified context.<br/>
        /// </summary>
        public override bool CanConvertTo(ITypeDescriptorContext context, System.Type destinationType)
        {
            // Three targets are supported: string, ParameterOperator and LookupOperatorType.
            // ConvertTo serves each of them from its own table.
            if (destinationType == typeof(string))
            {
                return true;
            }

            if (destinationType == typeof(ParameterOperator))
            {
                return true;
            }

            if (destinationType == typeof(LookupOperatorType))
            {
                return true;
            }

            return base.CanConvertTo(context, destinationType);
        }

        /// <summary>
        /// Converts the given value to the type of this converter.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            // Both accepted source types go through an exact-match dictionary lookup that uses the
            // default comparer. A string must therefore match in case and keep its surrounding
            // spaces: "In" without padding misses.
            FilterChildRNodeOperation operation;

            if (typeof(string).IsInstanceOfType(value))
            {
                string stringValue = value as string;

                if ((stringValue != null)
                    && s_StringToFilterOperation.TryGetValue(stringValue, out operation))
                {
                    return operation;
                }
            }
            else if (typeof(LookupOperatorType).IsInstanceOfType(value))
            {
                LookupOperatorType lookupOperatorValue = (LookupOperatorType)value;

                if (s_LookupOperatorToFilterOperation.TryGetValue(lookupOperatorValue, out operation))
                {
                    return operation;
                }
            }

            // A table miss, an unsupported source type or a null value all end here with None
            // instead of an exception, so a bad input looks the same as an explicit None.
            return FilterChildRNodeOperation.None;
        }

        /// <summary>
        /// Converts the given value object to the specified type, using the specified context and culture information.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, System.Type destinationType)
        {
            // The branch is chosen first by the runtime type of value and then by the target type.
            // For example, FilterChildRNodeOperation.NotIn converts to " Not In " when the target
            // is string, and to ParameterOperator.NotIn when the target is ParameterOperator.
            if (typeof(FilterChildRNodeOperation).IsInstanceOfType(value))
            {
                FilterChildRNodeOperation filterOperation = (FilterChildRNodeOperation)value;

                if (destinationType == typeof(string))
                {
                    string operatorString;

                    if (s_FilterOperationToString.TryGetValue(filterOperation, out operatorString))
                    {
                        return operatorString;
                    }
                }
                else if (destinationType == typeof(ParameterOperator))
                {
                    ParameterOperator parameterOperator;

                    if (s_FilterOperationToParameterOperator.TryGetValue(filterOperation, out parameterOperator))
                    {
                        return parameterOperator;
                    }
                }
                else if (destinationType == typeof(LookupOperatorType))
                {
                    LookupOperatorType lookupOperator;

                    if (s_FilterOperationToLookupOperator.TryGetValue(filterOperation, out lookupOperator))
                    {
                        return lookupOperator;
                    }
                }
            }
            else if (typeof(LookupOperatorType).IsInstanceOfType(value))
            {
                // From a LookupOperatorType this branch produces only a string; for example,
                // lOperatorNotIN becomes " Not In ".
                if ((value != null) && (destinationType == typeof(string)))
                {
                    LookupOperatorType lookupOperatorValue = (LookupOperatorType)value;
                    string operatorString;

                    if (s_LookupOperatorToString.TryGetValue(lookupOperatorValue, out operatorString))
                    {
                        return operatorString;
                    }
                }
            }
            else if (typeof(string).IsInstanceOfType(value))
            {
                // From a string this branch produces only a LookupOperatorType; for example, " In
                // " becomes lOperatorIN.
                if ((value != null) && (destinationType == typeof(LookupOperatorType)))
                {
                    string operatorString = (string)value;
                    LookupOperatorType lookupOperator;

                    if (s_StringToLookupOperator.TryGetValue(operatorString, out lookupOperator))
                    {
                        return lookupOperator;
                    }
                }
            }

            // Every miss falls through to the base TypeConverter, which turns a value into a
            // string with ToString and throws NotSupportedException for other targets. For
            // example, None converted to string gives "None", while None converted to
            // ParameterOperator throws.
            return base.ConvertTo(context, culture, value, destinationType);
        }

        /// <summary>
        /// The seven tables must stay consistent with each other. Each table and its reverse have
        /// to list the same two operators with the same strings, or a round trip through the stored
        /// string changes the operation.
        /// </summary>
        private static IDictionary<string, LookupOperatorType> s_StringToLookupOperator =
            new Dictionary<string, LookupOperatorType>()
            {
                { " In ", LookupOperatorType.lOperatorIN },
                { " Not In ", LookupOperatorType.lOperatorNotIN }
            };

        private static IDictionary<string, FilterChildRNodeOperation> s_StringToFilterOperation =
            new Dictionary<string, FilterChildRNodeOperation>()
            {
                { " In ", FilterChildRNodeOperation.In },
                { " Not In ", FilterChildRNodeOperation.NotIn }
            };

        private static IDictionary<LookupOperatorType, FilterChildRNodeOperation> s_LookupOperatorToFilterOperation =
            new Dictionary<LookupOperatorType, FilterChildRNodeOperation>()
            {
                { LookupOperatorType.lOperatorIN, FilterChildRNodeOperation.In },
                { LookupOperatorType.lOperatorNotIN, FilterChildRNodeOperation.NotIn }
            };

        private static IDictionary<LookupOperatorType, string> s_LookupOperatorToString =
            new Dictionary<LookupOperatorType, string>()
            {
                { LookupOperatorType.lOperatorIN, " In " },
                { LookupOperatorType.lOperatorNotIN, " Not In " }
            };

        private static IDictionary<FilterChildRNodeOperation, string> s_FilterOperationToString =
            new Dictionary<FilterChildRNodeOperation, string>()
            {
                { FilterChildRNodeOperation.In, " In " },
                { FilterChildRNodeOperation.NotIn, " Not In " }
            };

        /// <summary>
        /// This table feeds the ParameterOperator target that CanConvertTo advertises; an operation
        /// missing from it falls through to the base converter and throws.
        /// </summary>
        private static IDictionary<FilterChildRNodeOperation, ParameterOperator> s_FilterOperationToParameterOperator =
            new Dictionary<FilterChildRNodeOperation, ParameterOperator>()
            {
                { FilterChildRNodeOperation.In, ParameterOperator.In },
                { FilterChildRNodeOperation.NotIn, ParameterOperator.NotIn }
            };

        private static IDictionary<FilterChildRNodeOperation, LookupOperatorType> s_FilterOperationToLookupOperator =
            new Dictionary<FilterChildRNodeOperation, LookupOperatorType>()
            {
                { FilterChildRNodeOperation.In, LookupOperatorType.lOperatorIN },
                { FilterChildRNodeOperation.NotIn, LookupOperatorType.lOperatorNotIN }
            };
    }
}
