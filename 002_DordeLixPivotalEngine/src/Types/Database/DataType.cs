#region Namespaces

using System.Runtime.InteropServices;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;

#endregion

namespace DordeLix.Pivotal.Engine.Types.Database
{
    /// <summary>
    /// Contains information about a data type.
    /// </summary>
    /// <remarks>A data type describes the basic nature of the
    /// data in a column and its appearance when viewed in an application.
    /// <para>Users will not create instances of this class. Instances already exist for
    /// each of the different data types used in Engine.
    /// </para>
    /// </remarks>
    public class DataType
    {
        #region Data members

        /// <summary>
        /// Set once by a private constructor. It reads either live from COM or from a fixed
        /// snapshot taken when the stream was read.
        /// </summary>
        private IHelper m_helper;

        #endregion

        #region Private constructors

        private DataType()
        {
        }

        private DataType(IRDataDictionary dataDictionary)
        {
            m_helper = new SystemHelper(dataDictionary);
        }

        /// <summary>
        /// The reader must be positioned at the start of a data-type record, because the proxy
        /// reads the fields in a fixed order.
        /// </summary>
        private DataType(StreamReaderHelper reader)
        {
            m_helper = new ProxyHelper(reader);
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// Creates a data type instance.
        /// </summary>
        /// <param name="dataDictionary">The corresponding Pivotal-specific data dictionary.</param>
        /// <returns>A new instance.</returns>
        internal static DataType Create(IRDataDictionary dataDictionary)
        {
            if (dataDictionary == null)
            {
                return null;
            }

            return new DataType(dataDictionary);
        }

        internal static DataType Create(StreamReaderHelper reader)
        {
            if (reader == null)
            {
                return null;
            }

            return new DataType(reader);
        }

        /// <summary>
        /// Null for types read from a stream.
        /// </summary>
        internal IRDataDictionary IRDataDictionary => m_helper.IRDataDictionary;

        #endregion

        #region Public properties

        /// <summary>
        /// Gets the Pivotal-generated ID for this data type.
        /// </summary>
        public Id Id => m_helper.Id;

        /// <summary>
        /// Gets the name of this data type.
        /// </summary>
        public string Name => m_helper.Name;

        /// <summary>
        /// Gets the basic data type.
        /// </summary>
        public BaseType BaseType => m_helper.BaseType;

        /// <summary>
        /// Gets the sub-data type, indicating the appearance of the data.
        /// </summary>
        public SubType SubType => m_helper.SubType;

        /// <summary>
        /// Gets the total length of the data (all that can be stored).
        /// </summary>
        public int Length => m_helper.Length;

        /// <summary>
        /// Gets the (usually smaller) number of columns of a display area.
        /// </summary>
        public int DisplayLength => m_helper.DisplayLength;

        /// <summary>
        /// Gets the number of lines of data to display (in a multi-line edit control).
        /// </summary>
        public int LineCount => m_helper.LineCount;

        /// <summary>
        /// Gets the number of characters to the right of the decimal.
        /// <para>Valid only for float, currency, date or date/time data types.</para>
        /// </summary>
        public int DecimalPlaces => m_helper.DecimalPlaces;

        /// <summary>
        /// Gets the input mask for the data.
        /// </summary>
        /// <remarks>An input mask is a set of characters that prompts the user about the
        /// format in which he must enter data in order for the data to be entered correctly.
        /// </remarks>
        public string InputMask => m_helper.InputMask;

        /// <summary>
        /// Gets how the data is horizontally aligned within a display area.
        /// </summary>
        public Alignment Alignment => m_helper.Alignment;

        #endregion

        /// <summary>
        /// Each property calls COM on every access and converts COM failures to engine exceptions,
        /// so repeated reads can be costly.
        /// </summary>
        private class SystemHelper : IHelper
        {
            private readonly IRDataDictionary m_dataDictionary;

            internal SystemHelper(IRDataDictionary dataDictionary)
            {
                m_dataDictionary = dataDictionary;
            }

            public IRDataDictionary IRDataDictionary => m_dataDictionary;

            public Id Id
            {
                get
                {
                    try
                    {
                        // The second argument is passed as false. Its meaning lies in Id.Create.
                        return Id.Create(m_dataDictionary.Id, false);
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public string Name
            {
                get
                {
                    try
                    {
                        return m_dataDictionary.Name;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public BaseType BaseType
            {
                get
                {
                    try
                    {
                        return m_dataDictionary.Type;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public SubType SubType
            {
                get
                {
                    try
                    {
                        // The COM DataAttribute value is exposed as SubType.
                        return m_dataDictionary.DataAttribute;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public int Length
            {
                get
                {
                    try
                    {
                        return m_dataDictionary.Length;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public int DisplayLength
            {
                get
                {
                    try
                    {
                        return m_dataDictionary.DisplayLength;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public int LineCount
            {
                get
                {
                    try
                    {
                        return m_dataDictionary.LineCount;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public int DecimalPlaces
            {
                get
                {
                    try
                    {
                        return m_dataDictionary.DecimalPlaces;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public string InputMask
            {
                get
                {
                    try
                    {
                        return m_dataDictionary.Mask;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public Alignment Alignment
            {
                get
                {
                    try
                    {
                        // The COM Justification value is exposed as Alignment.
                        return m_dataDictionary.Justification;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }
        }

        private class ProxyHelper : IHelper
        {
            private readonly Id m_id;
            private readonly string m_name;
            private readonly BaseType m_baseType;
            private readonly int m_length;
            private readonly int m_displayLength;
            private readonly int m_lineCount;
            private readonly int m_decimalPlaces;
            private readonly string m_mask;
            private readonly Alignment m_alignment;
            private readonly SubType m_subType;

            /// <summary>
            /// The field order here is the wire format and must match the writer exactly. It is: an
            /// 8-byte id, name, one byte of base type, four ints (length, display length, line
            /// count, decimal places), mask, then one byte each for alignment and subtype. Unlike
            /// the getters, subtype is read last.
            /// </summary>
            internal ProxyHelper(StreamReaderHelper reader)
            {
                m_id = Id.Create(reader.ReadBytes(Id.IdLength));
                m_name = reader.ReadAsCRString();
                // These byte values are cast to enums without range checks, so an unknown byte
                // becomes an undefined enum value rather than an error.
                m_baseType = (BaseType)reader.ReadByte();
                m_length = reader.ReadInt();
                m_displayLength = reader.ReadInt();
                m_lineCount = reader.ReadInt();
                m_decimalPlaces = reader.ReadInt();
                m_mask = reader.ReadAsCRString();
                m_alignment = (Alignment)reader.ReadByte();
                m_subType = (SubType)reader.ReadByte();
            }

            /// <summary>
            /// Null because a stream-read type has no COM object behind it.
            /// </summary>
            public IRDataDictionary IRDataDictionary => null;

            public Id Id => m_id;

            public string Name => m_name;

            public BaseType BaseType => m_baseType;

            public SubType SubType => m_subType;

            public int Length => m_length;

            public int DisplayLength => m_displayLength;
            public int LineCount => m_lineCount;

            public int DecimalPlaces => m_decimalPlaces;

            public string InputMask => m_mask;

            public Alignment Alignment => m_alignment;
        }

        private interface IHelper
        {
            IRDataDictionary IRDataDictionary { get; }

            Id Id { get; }

            string Name { get; }

            BaseType BaseType { get; }

            SubType SubType { get; }

            int Length { get; }

            int DisplayLength { get; }

            int LineCount { get; }

            int DecimalPlaces { get; }

            string InputMask { get; }

            Alignment Alignment { get; }
        }
    }
}
