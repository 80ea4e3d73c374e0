/*
 * Wraps a QueryChildRNodeInternal as a function node, which applies a test such as empty, defined
 * or current contact to one column. Column and Operation pass straight through to the internal
 * node, and the operation is stored as a string converted through the TypeConverter registered for
 * FunctionChildRNodeOperation. GetAvailableOperators lists the tests a column allows. It starts
 * with a base set chosen by data type. For integer columns that are, or reference, the key of the
 * contacts, users or web-contacts table, it then adds current-contact, current-user or
 * current-web-contact tests.
 */
namespace DordeLix.Pivotal.Engine.Types.Searches
{
    using System.Collections.Generic;
    using System.ComponentModel;

    public class FunctionChildRNode : QueryChildRNode
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public FunctionChildRNode()
        {
            // A fresh node is tagged only with the Function signature, whereas the internal
            // constructor adopts the caller's node as it is.
            InternalNode = new QueryChildRNodeInternal();
            InternalNode.Signature = QueryChildRNodeSignature.Function;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        internal FunctionChildRNode(QueryChildRNodeInternal node)
        {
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

            return new FunctionChildRNode(node);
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
        public FunctionChildRNodeOperation Operation
        {
            get
            {
                // The same converter serves both directions, so the getter and the setter must
                // agree on the string form of every operation.
                TypeConverter converter = TypeDescriptor.GetConverter(typeof(FunctionChildRNodeOperation));
                return (FunctionChildRNodeOperation)converter.ConvertFrom(InternalNode.Operation);
            }

            set
            {
                TypeConverter converter = TypeDescriptor.GetConverter(typeof(FunctionChildRNodeOperation));
                InternalNode.Operation = (string)converter.ConvertTo(value, typeof(string));
            }
        }

        /// <summary>
        /// Gets a list of operators that can operate on the data type of a particular column.
        /// </summary>
        public static IEnumerable<FunctionChildRNodeOperation> GetAvailableOperators(Database.Column column)
        {
            // A new list is built on every call. A null column, or a base type in neither case,
            // yields an empty list.
            IList<FunctionChildRNodeOperation> operatorList = new List<FunctionChildRNodeOperation>();

            if (column != null)
            {
                switch (column.DataType.BaseType)
                {
                    // Text-like columns get only Empty and NotEmpty.
                    case BaseType.String:
                    case BaseType.Memo:
                    case BaseType.Text:
                        {
                            operatorList.Add(FunctionChildRNodeOperation.Empty);
                            operatorList.Add(FunctionChildRNodeOperation.NotEmpty);
                            break;
                        }

                    // The remaining listed types add Defined and NotDefined ahead of Empty and
                    // NotEmpty, four operators in all.
                    case BaseType.AutoInc:
                    case BaseType.BinaryData:
                    case BaseType.Boolean:
                    case BaseType.Currency:
                    case BaseType.Date:
                    case BaseType.DateTime:
                    case BaseType.Double:
                    case BaseType.Float:
                    case BaseType.Integer:
                    case BaseType.Long:
                    case BaseType.Time:
                        {
                            operatorList.Add(FunctionChildRNodeOperation.Defined);
                            operatorList.Add(FunctionChildRNodeOperation.NotDefined);
                            operatorList.Add(FunctionChildRNodeOperation.Empty);
                            operatorList.Add(FunctionChildRNodeOperation.NotEmpty);
                            break;
                        }
                }

                // Add special operators if appropriate.
                if (column.DataType.BaseType == BaseType.Integer)
                {
                    // An integer column gains extra operators when it is itself the contacts,
                    // users or web-contacts key, or a foreign key whose referenced column is. The
                    // checks run in that order and only the first match adds anything. The
                    // foreign-key half is evaluated only when IsForeignKey is true. For example, a
                    // foreign key to the users key ends with six operators: Defined, NotDefined,
                    // Empty, NotEmpty, CurrentUser and NotCurrentUser.
                    if (column.IsContactsTableKeyId(column.Id)
                        || (column.IsForeignKey && column.IsContactsTableKeyId(column.ForeignKey.ReferencedColumn.Id)))
                    {
                        operatorList.Add(FunctionChildRNodeOperation.CurrentContact);
                        operatorList.Add(FunctionChildRNodeOperation.NotCurrentContact);
                    }
                    else if (column.IsUsersTableKeyId(column.Id)
                        || (column.IsForeignKey && column.IsUsersTableKeyId(column.ForeignKey.ReferencedColumn.Id)))
                    {
                        operatorList.Add(FunctionChildRNodeOperation.CurrentUser);
                        operatorList.Add(FunctionChildRNodeOperation.NotCurrentUser);
                    }
                    else if (column.IsWebContactsTableKeyId(column.Id)
                        || (column.IsForeignKey && column.IsWebContactsTableKeyId(column.ForeignKey.ReferencedColumn.Id)))
                    {
                        // The web-contacts case adds only CurrentWebContact, with no negated form
                        // beside it.
                        operatorList.Add(FunctionChildRNodeOperation.CurrentWebContact);
                    }
                }
            }

            return operatorList;
        }
    }
}
