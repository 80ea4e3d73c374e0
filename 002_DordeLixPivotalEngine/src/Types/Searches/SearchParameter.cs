namespace DordeLix.Pivotal.Engine.Types.Searches
{
    using System;

    using DordeLix.Pivotal.Engine.Types.Database;

    using global::Pivotal.Interop.Com;
    using global::Pivotal.Private.Common;

    /// <summary>
    /// A class that allows users to hold on to the parameter definition.
    /// </summary>
    public abstract class SearchParameter
    {
        #region Constructors and Destructors

        internal SearchParameter()
        {
        }

        internal SearchParameter(IRSearchParameter searchParameter)
        {
            try
            {
                // All values are copied when the object is built. Later changes on the COM object
                // are not seen through this instance.
                m_column = Column.Create(searchParameter.Field);
                m_value = searchParameter.Setting;
                m_isOptional = searchParameter.IsOptional;
                m_hasDefaultValue = searchParameter.HasDefault;
                // The default setting is only read when HasDefault is true; otherwise DefaultValue
                // stays null.
                m_defaultValue = m_hasDefaultValue ? searchParameter.DefaultSetting : null;
                m_operator = searchParameter.Operator;
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }
        }

        /// <summary>
        /// The value-change delegate lets an owner mirror each new Value, for example into criteria
        /// that are being built. It may be null.
        /// </summary>
        internal SearchParameter(
            Column column,
            object paramValue,
            bool isOptional,
            bool hasDefaultValue,
            object defaultValue,
            ParameterOperator paramOperator,
            ValueChangeDelegate valueChangeDelegate)
            : base()
        {
            m_column = column;
            m_value = paramValue;
            m_isOptional = isOptional;
            m_hasDefaultValue = hasDefaultValue;
            m_defaultValue = defaultValue;
            m_operator = paramOperator;
            m_valueChangeDelegate = valueChangeDelegate;
        }

        #endregion

        #region Fields

        // ReSharper disable once InconsistentNaming
        private Column m_column;
        // ReSharper disable once InconsistentNaming
        private object m_value;
        // ReSharper disable once InconsistentNaming
        private bool m_isOptional;
        // ReSharper disable once InconsistentNaming
        private bool m_hasDefaultValue;
        // ReSharper disable once InconsistentNaming
        private object m_defaultValue;
        // ReSharper disable once InconsistentNaming
        private ParameterOperator m_operator;
        // ReSharper disable once InconsistentNaming
        private ValueChangeDelegate m_valueChangeDelegate;

        #endregion

        #region Internals

        internal Column InternalColumn
        {
            get
            {
                return m_column;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the column.
        /// </summary>
        /// <value>The column.</value>
        [Obsolete("Use the Column property on the concrete classes inheriting from SearchParameter.")]
        public Column Column
        {
            get
            {
                return m_column;
            }
        }

        /// <summary>
        /// Gets or sets the search parameter value.
        /// </summary>
        /// <value>The search parameter value.</value>
        public object Value
        {
            get
            {
                return m_value;
            }
            set
            {
                // The field is stored before the delegate runs, so the delegate sees the new value
                // both as its argument and through Value.
                m_value = value;
                if (m_valueChangeDelegate != null)
                {
                    m_valueChangeDelegate(m_value);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the search parameter is optional.
        /// </summary>
        /// <value>True if the search parameter is optional; otherwise, False.</value>
        public bool IsOptional
        {
            get
            {
                return m_isOptional;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the search parameter has a default value.
        /// </summary>
        /// <value>True if the search parameter has a default value; otherwise, False.</value>
        public bool HasDefaultValue
        {
            get
            {
                return m_hasDefaultValue;
            }
        }

        /// <summary>
        /// Gets the search parameter default value.
        /// </summary>
        /// <value>The search parameter default value.</value>
        public object DefaultValue
        {
            get
            {
                return m_defaultValue;
            }
        }

        /// <summary>
        /// Gets the search parameter operator.
        /// </summary>
        /// <value>The search parameter operator.</value>
        public ParameterOperator ParameterOperator
        {
            get
            {
                return m_operator;
            }
        }

        #endregion
    }
}
