/*
 * Encodes values into an in-memory buffer that the caller takes with ToArray, optionally deflated.
 * The Write overloads emit primitives directly. WriteAsVariant first normalises a value (an
 * omitted argument, an Id, an enum) and then writes a tag and its payload. It recurses for arrays,
 * data sets (sent as arrays of tables) and tables (name, typed columns, rows of variants).
 * StreamReaderHelper must read the fields back in the same order.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Pivotal.Private.Core
{
    /// <summary>
    /// Writes the "CR" wire format of the system proxy: little-endian primitives, raw byte arrays,
    /// CR strings (int length, -1 for null, then UTF-16 chars) and tagged variants.
    /// StreamReaderHelper reads it back.
    /// </summary>
    public class StreamWriterHelper : IDisposable
    {
        // Variant tags are COM VARTYPE values; VT_BYREF marks a parameter the server returns.
        internal const ushort VT_EMPTY = 0, VT_NULL = 1, VT_I2 = 2, VT_I4 = 3, VT_R4 = 4, VT_R8 = 5, VT_DATE = 7, VT_BSTR = 8,
            VT_BOOL = 11, VT_VARIANT = 12, VT_UNKNOWN = 13, VT_DECIMAL = 14, VT_I1 = 16, VT_UI1 = 17, VT_UI2 = 18, VT_UI4 = 19,
            VT_I8 = 20, VT_UI8 = 21, VT_ARRAY = 0x2000, VT_BYREF = 0x4000;

        /// <summary>
        /// The buffer belongs to this helper and is disposed along with the writer.
        /// </summary>
        private readonly MemoryStream m_stream = new MemoryStream();
        private readonly BinaryWriter m_writer;

        public StreamWriterHelper()
        {
            m_writer = new BinaryWriter(m_stream, Encoding.Unicode);
        }

        public void Write(int value) { m_writer.Write(value); }
        public void Write(short value) { m_writer.Write(value); }
        public void Write(ushort value) { m_writer.Write(value); }
        public void Write(byte value) { m_writer.Write(value); }
        public void Write(bool value) { m_writer.Write(value); }

        /// <summary>Writes the bytes as they are, without a length.</summary>
        public void Write(byte[] value) { m_writer.Write(value); }

        /// <summary>
        /// The prefix is the char count, and GetBytes gives two bytes per UTF-16 char, which keeps
        /// the reader's length*2 correct. For example, "Hi" gives 2 followed by 4 bytes, and null
        /// gives only -1.
        /// </summary>
        public void WriteAsCRString(string value)
        {
            if (value == null)
            {
                m_writer.Write(-1);
                return;
            }
            m_writer.Write(value.Length);
            m_writer.Write(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>Writes a tag (VARTYPE, plus VT_BYREF when byRef) followed by the value.</summary>
        public void WriteAsVariant(object value, bool byRef)
        {
            // The flag is ORed into the tag of the top value only. Array items and table cells are
            // written with false.
            ushort flag = byRef ? VT_BYREF : (ushort)0;
            if (value is System.Reflection.Missing)
                value = null; // an omitted optional argument (Type.Missing) travels as empty
            if (value is DordeLix.Pivotal.Engine.Id)
                value = ((DordeLix.Pivotal.Engine.Id)value).ToByteArray(); // an id travels as its bytes
            // An enum is sent as its underlying integer and reads back as that number. For
            // example, an int-based value 2 becomes VT_I4 2 and a byte-based one becomes VT_UI1.
            if (value != null && value.GetType().IsEnum)
                value = Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()));

            // Each boxed value matches only its exact type, so the order of these tests matters
            // only where one branch must come before a broader one.
            if (value == null) m_writer.Write((ushort)(VT_EMPTY | flag));
            else if (value is DBNull) m_writer.Write((ushort)(VT_NULL | flag));
            else if (value is short) { m_writer.Write((ushort)(VT_I2 | flag)); m_writer.Write((short)value); }
            else if (value is int) { m_writer.Write((ushort)(VT_I4 | flag)); m_writer.Write((int)value); }
            else if (value is float) { m_writer.Write((ushort)(VT_R4 | flag)); m_writer.Write((float)value); }
            else if (value is double) { m_writer.Write((ushort)(VT_R8 | flag)); m_writer.Write((double)value); }
            else if (value is DateTime) { m_writer.Write((ushort)(VT_DATE | flag)); m_writer.Write(((DateTime)value).ToBinary()); }
            else if (value is string) { m_writer.Write((ushort)(VT_BSTR | flag)); WriteAsCRString((string)value); }
            else if (value is bool) { m_writer.Write((ushort)(VT_BOOL | flag)); m_writer.Write((bool)value); }
            else if (value is decimal) { m_writer.Write((ushort)(VT_DECIMAL | flag)); m_writer.Write((decimal)value); }
            else if (value is sbyte) { m_writer.Write((ushort)(VT_I1 | flag)); m_writer.Write((sbyte)value); }
            else if (value is byte) { m_writer.Write((ushort)(VT_UI1 | flag)); m_writer.Write((byte)value); }
            else if (value is ushort) { m_writer.Write((ushort)(VT_UI2 | flag)); m_writer.Write((ushort)value); }
            else if (value is uint) { m_writer.Write((ushort)(VT_UI4 | flag)); m_writer.Write((uint)value); }
            else if (value is long) { m_writer.Write((ushort)(VT_I8 | flag)); m_writer.Write((long)value); }
            else if (value is ulong) { m_writer.Write((ushort)(VT_UI8 | flag)); m_writer.Write((ulong)value); }
            else if (value is byte[])
            {
                byte[] bytes = (byte[])value;
                // This branch precedes the general Array branch, so a byte[] is sent as raw bytes
                // with a length prefix rather than as an array of variants.
                m_writer.Write((ushort)(VT_ARRAY | VT_UI1 | flag));
                m_writer.Write(bytes.Length);
                m_writer.Write(bytes);
            }
            else if (value is Array)
            {
                // Any other array travels as an array of variants and reads back as object[].
                Array array = (Array)value;
                // Array.Length counts every element and foreach visits them all. A
                // multi-dimensional array therefore arrives flattened, as a single object[].
                m_writer.Write((ushort)(VT_ARRAY | VT_VARIANT | flag));
                m_writer.Write(array.Length);
                foreach (object item in array)
                    WriteAsVariant(item, false);
            }
            else if (value is DataSet)
            {
                // A data set (AddFormData2, SaveFormData2) travels as the array of its tables.
                var tables = new DataTable[((DataSet)value).Tables.Count];
                ((DataSet)value).Tables.CopyTo(tables, 0);
                // The tables go through the array branch with the caller's byRef flag, so a data
                // set reads back as object[] of DataTable, not as a DataSet.
                WriteAsVariant(tables, byRef);
            }
            else if (value is DataTable)
            {
                m_writer.Write((ushort)(VT_UNKNOWN | flag));
                WriteDataTable((DataTable)value);
            }
            else
            {
                // Whatever was written before the throw stays in the buffer. Inside an array or
                // table, that includes the enclosing tags.
                throw new ArgumentException("Unserializable data type: " + value.GetType().FullName, nameof(value));
            }
        }

        // Table name, columns (name and VARTYPE), then the rows as variants.
        private void WriteDataTable(DataTable table)
        {
            // The table name is sent first, then each column's name and tag, then the row count
            // and each cell as a variant.
            WriteAsCRString(table.TableName);
            m_writer.Write(table.Columns.Count);
            foreach (DataColumn column in table.Columns)
            {
                WriteAsCRString(column.ColumnName);
                // The declared column tag feeds TagToType on the reader side. Each cell still
                // carries its own tag.
                m_writer.Write(TypeToTag(column.DataType));
            }
            // The count includes deleted rows. The reader loads them as ordinary rows.
            m_writer.Write(table.Rows.Count);
            foreach (DataRow row in table.Rows)
            {
                // Reading the current value of a deleted row throws, so its Original version is
                // sent instead.
                foreach (DataColumn column in table.Columns)
                    WriteAsVariant(row.RowState == DataRowState.Deleted ? row[column, DataRowVersion.Original] : row[column], false);
            }
        }

        internal static ushort TypeToTag(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Int16: return VT_I2;
                case TypeCode.Int32: return VT_I4;
                case TypeCode.Single: return VT_R4;
                case TypeCode.Double: return VT_R8;
                case TypeCode.DateTime: return VT_DATE;
                case TypeCode.String: return VT_BSTR;
                case TypeCode.Boolean: return VT_BOOL;
                case TypeCode.Decimal: return VT_DECIMAL;
                case TypeCode.SByte: return VT_I1;
                case TypeCode.Byte: return VT_UI1;
                case TypeCode.UInt16: return VT_UI2;
                case TypeCode.UInt32: return VT_UI4;
                case TypeCode.Int64: return VT_I8;
                case TypeCode.UInt64: return VT_UI8;
            }
            // byte[] has TypeCode.Object, so it is checked here by type. Every other remaining
            // type gets VT_VARIANT, which the reader turns into an object column.
            return type == typeof(byte[]) ? (ushort)(VT_ARRAY | VT_UI1) : VT_VARIANT;
        }

        /// <summary>Returns what was written, deflated when compress is true.</summary>
        public byte[] ToArray(bool compress)
        {
            // Flush pushes anything the BinaryWriter still holds into m_stream before it is read.
            m_writer.Flush();
            if (!compress)
                return m_stream.ToArray();

            using (var output = new MemoryStream())
            {
                // The deflate stream must be disposed before output.ToArray so its final block is
                // written. leaveOpen keeps output usable after that.
                using (var deflate = new DeflateStream(output, CompressionMode.Compress, true))
                {
                    // The whole buffer is compressed from its first byte.
                    m_stream.Position = 0;
                    m_stream.CopyTo(deflate);
                }
                // Restores the position to the end so that later writes append rather than
                // overwrite.
                m_stream.Position = m_stream.Length;
                return output.ToArray();
            }
        }

        public void Dispose()
        {
            // Disposing the writer also closes m_stream, after which ToArray can no longer be
            // called.
            m_writer.Dispose();
        }
    }
}
