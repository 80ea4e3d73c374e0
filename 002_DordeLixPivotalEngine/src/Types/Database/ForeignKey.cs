/*
 * Represents a dependency between a foreign-key column and the column it references, using one of
 * two helpers behind a private interface. The factory that takes an IRField wraps a live field and
 * reads every property from it on each access, turning COM failures into converted exceptions. The
 * factory that takes two Column objects stores them and answers from memory. The public properties
 * forward to whichever helper the constructor chose, and that helper stays fixed for the life of
 * the instance. Both factories return null, not an exception, when given null input.
 */
#region Namespaces

using System;

using Pivotal.Core;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;

#endregion

namespace DordeLix.Pivotal.Engine.Types.Database
{
    /// <summary>
    /// Contains information about a database dependency between two columns.
    /// </summary>
    public class ForeignKey
    {
        #region Private data

        /// <summary>
        /// Every public property reads through this helper. Only the two constructors that take
        /// arguments assign it.
        /// </summary>
        private IHelper m_helper;

        #endregion

        #region Private Constructors

        private ForeignKey()
        {
        }

        private ForeignKey(IRField field)
        {
            m_helper = new SystemHelper(field);
        }

        private ForeignKey(Column foreignKeyColumn, Column referencedColumn)
        {
            m_helper = new ProxyHelper(foreignKeyColumn, referencedColumn);
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Creates a foreign key instance.
        /// </summary>
        /// <param name="field">The corresponding Pivotal-specific referential field.</param>
        /// <returns>A new instance.</returns>
        internal static ForeignKey Create(IRField field)
        {
            // A null field gives a null result, so callers must check what comes back.
            if (field == null)
            {
                return null;
            }

            return new ForeignKey(field);
        }

        internal static ForeignKey Create(Column foreignKeyColumn, Column referencedColumn)
        {
            // Both columns are required, because the proxy helper answers Column and DeleteAction
            // from the foreign-key column and ReferencedColumn from the other one.
            if (referencedColumn == null || foreignKeyColumn == null)
            {
                return null;
            }

            return new ForeignKey(foreignKeyColumn, referencedColumn);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the column on the "foreign key" side of this dependency.
        /// </summary>
        public Column Column => m_helper.Column;

        /// <summary>
        /// Gets the column that this column is dependent upon.
        /// </summary>
        public Column ReferencedColumn => m_helper.ReferencedColumn;

        /// <summary>
        /// Gets a value indicating what action should be taken whenever
        /// a record is deleted in <see cref="ReferencedColumn"/>.
        /// </summary>
        public ForeignKeyDeleteAction DeleteAction => m_helper.DeleteAction;

        #endregion

        #region Private classes

        /// <summary>
        /// Nothing is cached here: each property makes a fresh call on the stored field and builds
        /// a new Column where one is returned.
        /// </summary>
        private class SystemHelper : IHelper
        {
            private readonly IPrivate_Field m_field;

            internal SystemHelper(IRField field)
            {
                // The field is cast once to the private interface so ForeignField and the delete
                // action can be reached. As a normal C# cast, it throws InvalidCastException if
                // the object does not support that interface.
                m_field = (IPrivate_Field)field;
            }

            public Column Column
            {
                get
                {
                    // The stored field is the foreign-key side itself, so it is cast back to
                    // IRField to build the Column.
                    try
                    {
// ReSharper disable SuspiciousTypeConversion.Global
                        return Column.Create((IRField)m_field);
// ReSharper restore SuspiciousTypeConversion.Global
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public Column ReferencedColumn
            {
                get
                {
                    try
                    {
                        // ForeignField supplies the field on the referenced side of the
                        // dependency.
                        return Column.Create(m_field.ForeignField);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public ForeignKeyDeleteAction DeleteAction
            {
                get
                {
                    // The raw integer is mapped onto the enum case by case, so only the five
                    // listed values pass. Any other number raises InvalidOperationException
                    // instead of becoming an undefined enum value. For example, a raw value equal
                    // to (int)ForeignKeyDeleteAction.Cascade returns Cascade.
                    switch (m_field.private_ForeignKeyDeleteAction)
                    {
                        case (int)ForeignKeyDeleteAction.Unspecified:
                            return ForeignKeyDeleteAction.Unspecified;
                        case (int)ForeignKeyDeleteAction.Cascade:
                            return ForeignKeyDeleteAction.Cascade;
                        case (int)ForeignKeyDeleteAction.SetNull:
                            return ForeignKeyDeleteAction.SetNull;
                        case (int)ForeignKeyDeleteAction.Restrict:
                            return ForeignKeyDeleteAction.Restrict;
                        case (int)ForeignKeyDeleteAction.JointCascade:
                            return ForeignKeyDeleteAction.JointCascade;
                    }

                    throw new InvalidOperationException(CoreResource.UnsupportedForeignKeyDeleteActionValue);
                }
            }
        }

        /// <summary>
        /// Holds the two columns given at creation. The delete action is not stored here.
        /// </summary>
        private class ProxyHelper : IHelper
        {
            private readonly Column m_referencedColumn;
            private readonly Column m_foreignKeyColumn;

            internal ProxyHelper(Column foreignKeyColumn, Column referencedColumn)
            {
                m_foreignKeyColumn = foreignKeyColumn;
                m_referencedColumn = referencedColumn;
            }

            public Column Column => m_foreignKeyColumn;

            public Column ReferencedColumn => m_referencedColumn;

            /// <summary>
            /// The delete action is read from the foreign-key column each time, so it follows that
            /// column rather than a copy taken at creation.
            /// </summary>
            public ForeignKeyDeleteAction DeleteAction => m_foreignKeyColumn.ForeignKeyDeleteAction;
        }


        private interface IHelper
        {
            Column Column { get; }
            Column ReferencedColumn { get; }
            ForeignKeyDeleteAction DeleteAction { get; }
        }
        #endregion
    }
}
