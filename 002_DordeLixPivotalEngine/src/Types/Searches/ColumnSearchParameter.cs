using DordeLix.Pivotal.Engine.Common;
using Com = Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;
using DordeLix.Pivotal.Engine.Types.Database;

namespace DordeLix.Pivotal.Engine.Types.Searches
{
    /// <summary>
    /// A (optionally) user-supplied value for a column in a search.
    /// </summary>
    public class ColumnSearchParameter : SearchParameter
    {
        #region CONSTRUCTORS
        /// <summary>
        /// Create search using default mode
        /// </summary>
        private ColumnSearchParameter()
        {
        }

        /// <summary>
        /// Create search using Core search object
        /// </summary>
        /// <param name="searchParameter"></param>
        private ColumnSearchParameter(Com.IRSearchParameter searchParameter) : 
            base(searchParameter)
        {
        }

        /// <summary>
        /// Create search using the specified parameters for a normal search
        /// </summary>
        /// <param name="column"></param>
        /// <param name="paramValue"></param>
        /// <param name="isOptional"></param>
        /// <param name="hasDefaultValue"></param>
        /// <param name="defaultValue"></param>
        /// <param name="paramOperator"></param>
        /// <param name="valueChangeDelegate"></param>
        private ColumnSearchParameter(Column column, object paramValue, bool isOptional, bool hasDefaultValue,
            object defaultValue, ParameterOperator paramOperator, ValueChangeDelegate valueChangeDelegate) :
            base(column, paramValue, isOptional, hasDefaultValue, defaultValue, paramOperator, valueChangeDelegate)

        {
        }

        #endregion CONSTRUCTORS

        #region PUBLIC PROPERTIES
        #endregion PUBLIC PROPERTIES

        #region INTERNAL PROPERTIES

        /// <summary>
        /// Parameters read from binary data get their column from the user profile by id.
        /// </summary>
        public Column Column
        {
            get { return InternalColumn; }
        }
        #endregion INTERNAL PROPERTIES


        #region PUBLIC METHODS
        #endregion PUBLIC METHODS

        #region INTERNAL METHODS
        /// <summary>
        /// Create a Search instance from a Com search object
        /// </summary>
        /// <param name="searchParameter"></param>
        /// <returns></returns>
        internal static ColumnSearchParameter Create(Com.IRSearchParameter searchParameter)
        {
            if (searchParameter == null)
            {
                return null;
            }
            // A null COM parameter gives null rather than an exception.
            return new ColumnSearchParameter(searchParameter);
        }

        /// <summary>
        /// Create a Search instance from the specified parameters
        /// </summary>
        /// <param name="column"></param>
        /// <param name="paramValue"></param>
        /// <param name="isOptional"></param>
        /// <param name="hasDefaultValue"></param>
        /// <param name="defaultValue"></param>
        /// <param name="paramOperator"></param>
        /// <param name="valueChangeDelegate"></param>
        /// <returns></returns>
        internal static SearchParameter Create(Column column, object paramValue, bool isOptional, bool hasDefaultValue,
            object defaultValue, ParameterOperator paramOperator, ValueChangeDelegate valueChangeDelegate)
        {
            return new ColumnSearchParameter(column, paramValue, isOptional, hasDefaultValue,
                    defaultValue, paramOperator, valueChangeDelegate);
        }

        /// <summary>
        /// Create a Search instance from binary search data written to a stream
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="userProfile"></param>
        /// <returns></returns>
        internal static SearchParameter Create(StreamReaderHelper reader, UserProfile userProfile)
        {
            // A null reader or profile gives null and reads nothing from the stream.
            if ((reader != null) && (userProfile != null))
            {
                //Fill in the state that we need.
                ParameterOperator paramOperator = (ParameterOperator)reader.ReadInt();
                object paramValue = reader.ReadAsObject();
                bool isOptional = reader.ReadBool();
                // When this is false no default value is stored, so no default is read.
                bool hasDefaultValue = reader.ReadBool(); 
                object defaultValue = null;
                if (hasDefaultValue)
                {
                    defaultValue = reader.ReadAsObject();
                }

                // The column id is always an 8-byte value at the end of the record.
                Id colId = Id.Create(reader.ReadBytes(Id.IdLength));
                Column column = userProfile.GetColumn(colId);

                // Deserialized parameters never have a value-change delegate.
                return new ColumnSearchParameter(column, paramValue, isOptional, hasDefaultValue,
                    defaultValue, paramOperator, null);
            }
            else
            {
                return null;
            }
        }
        #endregion INTERNAL METHODS

        #region PRIVATE METHODS
        #endregion PRIVATE METHODS

        #region PRIVATE PROPERTIES
        #endregion PRIVATE PROPERTIES
    }
}
