/*
 * Exposes one column of a data section as a read-only object that forwards every property to a
 * private helper. SystemHelper reads a COM form field on each access, treats it as a template
 * column when DisconnectedType is set and as a table column otherwise, and converts any
 * COMException through COMExceptionConverter. ProxyHelper deserializes a record once and resolves
 * its Column in one of three ways: a disconnected column built from a data dictionary type, a
 * disconnected string column when the record was created by a proxy, or a lookup by id through the
 * UserProfile. The constructors are private and perform no null checks, so the Create factories,
 * which return null for null input, are the only way in.
 */
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Types.Formulas;
using DordeLix.Pivotal.Engine.Types.Searches;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;

namespace DordeLix.Pivotal.Engine.Types.DataTemplates
{
    /// <summary>
    /// Read-only representation of a data section column.
    /// </summary>
    public class DataSectionColumn
    {
        /// <summary>
        /// Set once by whichever private constructor ran; all public properties delegate to it.
        /// </summary>
        private IHelper m_helper;

        private DataSectionColumn()
        {
        }

        private DataSectionColumn(IRFormField field)
        {
            m_helper = new SystemHelper(field);
        }

        private DataSectionColumn(StreamReaderHelper reader, UserProfile userProfile)
        {
            m_helper = new ProxyHelper(reader, userProfile);
        }

        /// <summary>
        /// A null field yields null rather than an exception.
        /// </summary>
        internal static DataSectionColumn Create(IRFormField field)
        {
            if (field == null)
            {
                return null;
            }

            return new DataSectionColumn(field);
        }

        /// <summary>
        /// Returns null without reading anything if either argument is null.
        /// </summary>
        internal static DataSectionColumn Create(StreamReaderHelper reader, UserProfile userProfile)
        {
            if (reader == null || userProfile == null)
            {
                return null;
            }

            return new DataSectionColumn(reader, userProfile);
        }

        /// <summary>
        /// Null for a column deserialized from a stream; only the COM variant has a form field
        /// behind it.
        /// </summary>
        internal IRFormField IRFormField
        {
            get
            {
                return m_helper.IRFormField;
            }
        }

        /// <summary>
        /// A database-independent, read-only identifier of this object.
        /// </summary>
        public Id Id
        {
            get
            {
                return m_helper.Id;
            }
        }

        /// <summary>
        /// Gets the name of this data section column.
        /// </summary>
        public string Name
        {
            get
            {
                return m_helper.Name;
            }
        }

        /// <summary>
        /// Gets a value indicating whether data must be provided for this field.
        /// </summary>
        public bool IsRequired
        {
            get
            {
                return m_helper.IsRequired;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this field refers to a database column or not.
        /// </summary>
        public DataSectionColumnType DataSectionColumnType
        {
            get
            {
                return m_helper.DataSectionColumnType;
            }
        }

        /// <summary>
        /// Gets the column this formfield refers to, if this is a
        /// database bound field, otherwise this returns null.
        /// </summary>
        public Column Column
        {
            get
            {
                return m_helper.Column;
            }
        }

        /// <summary>
        /// Gets the default value formula.
        /// </summary>
        public Formula DefaultValueFormula
        {
            get
            {
                return m_helper.DefaultValueFormula;
            }
        }

        /// <summary>
        /// Gets the search associated to this foreign key formfield.
        /// </summary>
        public Search ForeignKeySearch
        {
            get
            {
                return m_helper.ForeignKeySearch;
            }
        }

        /// <summary>
        /// Gets the inbound values from the data section to pass
        /// to the search associated to this foreign key formfield.
        /// </summary>
        public IList<string> ForeignKeySearchParameterMapping
        {
            get
            {
                return m_helper.ForeignKeySearchParameterMapping;
            }
        }

        /// <summary>
        /// Live variant: every getter queries the form field at call time, and no value is cached.
        /// </summary>
        private class SystemHelper : IHelper
        {
            private IPrivate_FormField m_field;

            internal SystemHelper(IRFormField field)
            {
                // Explicit cast to IPrivate_FormField; a field that does not implement it raises
                // InvalidCastException at construction.
                m_field = (IPrivate_FormField)field;
            }

            public IRFormField IRFormField
            {
                get
                {
                    return m_field;
                }
            }

            public Id Id
            {
                get
                {
                    try
                    {
                        return Id.Create(m_field.FormFieldId, false);
                    }
                    catch (COMException exception)
                    {
                        throw COMExceptionConverter.Convert(exception);
                    }
                }
            }

            public string Name
            {
                get
                {
                    try
                    {
                        // Name comes from the field's private_UniqueName.
                        return m_field.private_UniqueName;
                    }
                    catch (COMException exception)
                    {
                        throw COMExceptionConverter.Convert(exception);
                    }
                    
                }
            }

            public bool IsRequired
            {
                get
                {
                    try
                    {
                        return m_field.Required;
                    }
                    catch (COMException exception)
                    {
                        throw COMExceptionConverter.Convert(exception);
                    }
                    
                }
            }

            public DataSectionColumnType DataSectionColumnType
            {
                get
                {
                    try
                    {
                        // The DisconnectedType test decides the column type: null gives
                        // TableColumn and any value gives TemplateColumn. Column below uses the
                        // same test, so the two properties always agree.
                        return (m_field.DisconnectedType == null) ? DataSectionColumnType.TableColumn : DataSectionColumnType.TemplateColumn;
                    }
                    catch (COMException exception)
                    {
                        throw COMExceptionConverter.Convert(exception);
                    }
                }
            }

            public Column Column
            {
                get
                {
                    try
                    {
						// A table-bound field takes its column from Field2, and a template field
						// from DisconnectedField. Both are cast to IRField before wrapping.
						if (m_field.DisconnectedType == null)
                        {
                            IRField column = (IRField)m_field.Field2;

                            return Column.Create(column);
                        }
                        else
                        {
                            IRField column = (IRField)m_field.DisconnectedField;

                            return Column.Create(column);
                        }

                    }
                    catch (COMException exception)
                    {
                        throw COMExceptionConverter.Convert(exception);
                    }
                    
                }
            }

            public Formula DefaultValueFormula
            {
                get
                {
                    try
                    {
                        IRFormula formula = m_field.DefaultFormula;

                        // A default formula whose text is null or empty is reported as null rather
                        // than as an empty Formula object.
                        return string.IsNullOrEmpty(formula.Text) ? null : Formula.Create(formula);
                    }
                    catch (COMException exception)
                    {
                        throw COMExceptionConverter.Convert(exception);
                    }
                }
            }

            public Search ForeignKeySearch
            {
                get
                {
                    try
                    {
                        // The foreign-key filter is wrapped as a SystemSearch on every access.
                        return SystemSearch.Create(m_field.private_ForeignKeyFilter);
                    }
                    catch (COMException exception)
                    {
                        throw COMExceptionConverter.Convert(exception);              
                    }
                    
                }
            }

            public IList<string> ForeignKeySearchParameterMapping
            {
                get 
                {
                    try
                    {
                        // Splits the map on single spaces and drops empty pieces, so "a  b " gives
                        // ["a", "b"]. A new read-only list is built on every call.
                        return new ReadOnlyCollection<string>(new List<string>(m_field.FilterParameterMap.Split(new char[]{' '}, 
                                                                                                StringSplitOptions.RemoveEmptyEntries)));
                    }
                    catch (COMException exception)
                    {
                        throw COMExceptionConverter.Convert(exception);
                    }
                }
            }
        }

        /// <summary>
        /// Snapshot variant: all values are read in the constructor, and the getters only return
        /// fields.
        /// </summary>
        private class ProxyHelper : IHelper
        {
            private Id m_id;
            private string m_name;
            private bool m_required;
            private DataSectionColumnType m_columnType;
            private Formula m_defaultFormula;
            private Search m_foreignKeySearch;
            private ReadOnlyCollection<string> m_foreignKeySearchParameters;
           
            private Column m_column;

            /// <summary>
            /// The read order must match the writer: column id, name, sort order, required flag,
            /// default formula, then a flag-guarded search and parameter list, then the proxy flag,
            /// base data type id, column formula, database column id, optional table and column
            /// names, and finally this object's own id.
            /// </summary>
            internal ProxyHelper(StreamReaderHelper reader, UserProfile userProfile)
            {
                // This first id identifies the referenced table column and is used only in the
                // final lookup. The object's own id is read near the end.
                Id columnId = Id.Create(reader.ReadBytes(Id.IdLength)); 
                m_name =  reader.ReadAsCRString();
                // Read and discarded so that the stream position stays correct.
                reader.ReadInt(); // sort order
                m_required = reader.ReadBool();
                m_defaultFormula = Formula.Create(reader, userProfile);

                List<string> mappings = new List<string>();
                // The search and its parameter string are present only when this flag is true.
                // Otherwise the search stays null and the mapping list is empty.
                if (reader.ReadBool())
                {
                    m_foreignKeySearch = SystemSearch.Create(reader, userProfile);

                    string paramList = reader.ReadAsCRString();
                    // The parameter string is split exactly like the COM variant's
                    // FilterParameterMap.
                    mappings.AddRange(paramList.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries));
                }
                m_foreignKeySearchParameters = new ReadOnlyCollection<string>(mappings);

                // Together with baseDataTypeId, this flag decides which optional strings follow
                // and how the column is resolved.
                bool createdByProxy = reader.ReadBool();
                Id baseDataTypeId = Id.Create(reader.ReadBytes(Id.IdLength));
                Formula formula = Formula.Create(reader, userProfile);

                Id dbColumnId = Id.Create(reader.ReadBytes(Id.IdLength));
                // The table name is present only when there is a base data type. The column name
                // is present when there is a base type or the record was created by a proxy. For
                // example, with createdByProxy true and no base type, only the column name is read
                // and tableName stays empty.
                string tableName = (baseDataTypeId != null) ? reader.ReadAsCRString() : String.Empty;
                string columnName = (createdByProxy || baseDataTypeId != null) ? reader.ReadAsCRString() : string.Empty;

                // The column's own id is read only after the optional name strings.
                m_id = Id.Create(reader.ReadBytes(Id.IdLength));

                // Mirrors the COM rule: the presence of a base data type makes this a template
                // column.
                m_columnType = (baseDataTypeId == null) ? DataSectionColumnType.TableColumn : DataSectionColumnType.TemplateColumn;
                if (baseDataTypeId != null)
                {
                    // Looks up the data type by id in the dictionary's indexer, and then builds a
                    // disconnected column from it together with the names, database column id and
                    // formula read above.
                    DataType dataType = userProfile.SystemProxyHelper.DataDictionary[baseDataTypeId];
                    
                    m_column = Column.CreateDisconnectedColumn(userProfile, dataType, tableName, columnName, dbColumnId, formula);
                }
                else 
                {
                    // A proxy-created column with no base type takes the first dictionary entry
                    // whose BaseType is String. It uses the column name as both the table and
                    // column name, with no database id or formula. If no string type exists,
                    // m_column stays null.
                    if (createdByProxy)
                    {
                        foreach (DataType dataType in userProfile.SystemProxyHelper.DataDictionary)
                        {
                            if (dataType.BaseType == BaseType.String)
                            {
                                m_column = Column.CreateDisconnectedColumn(userProfile, dataType, columnName, columnName, null, null);
                                break;
                            }
                        }
                    }
                    else if (columnId != null)
                    {
                        // Otherwise the column is resolved by the leading id. If that id is null
                        // too, m_column stays null.
                        m_column = userProfile.GetColumn(columnId);
                    }
                }
            }

            public IRFormField IRFormField
            {
                get
                {
                    // Always null here, because there is no COM form field behind a deserialized
                    // column.
                    return null;
                }
            }

            public Id Id
            {
                get
                {
                    return m_id;
                }
            }

            public string Name
            {
                get
                {
                    return m_name;
                }
            }

            public bool IsRequired
            {
                get
                {
                    return m_required;
                }
            }

            public DataSectionColumnType DataSectionColumnType
            {
                get
                {
                    return m_columnType;
                }
            }

            public Column Column
            {
                get
                {
                    return m_column;
                }
            }

            public Formula DefaultValueFormula
            {
                get
                {
                    return m_defaultFormula;
                }
            }

            public Search ForeignKeySearch
            {
                get
                {
                    return m_foreignKeySearch;
                }
            }

            public IList<string> ForeignKeySearchParameterMapping
            {
                get
                {
                    return m_foreignKeySearchParameters;
                }
            }
        }

        /// <summary>
        /// The contract both variants fulfil; each DataSectionColumn property maps one-to-one onto
        /// a member here.
        /// </summary>
        private interface IHelper
        {
            IRFormField IRFormField { get;}

            Id Id { get; }

            string Name { get; }

            bool IsRequired { get; }

            DataSectionColumnType DataSectionColumnType { get; }

            Column Column { get; }

            Formula DefaultValueFormula { get; }

            Search ForeignKeySearch { get; }

            IList<string> ForeignKeySearchParameterMapping { get; }
        }
    }
}
