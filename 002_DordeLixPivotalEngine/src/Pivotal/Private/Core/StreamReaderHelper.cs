/*
 * Reads back, field by field, the stream that StreamWriterHelper produces, so callers must read in
 * exactly the order the writer wrote. A compressed input is first inflated whole into a new
 * in-memory stream. Primitives map straight onto BinaryReader calls. ReadAsObject dispatches on a
 * variant tag and recurses for arrays and tables. ReadAsDataTable(s) name and key the tables it
 * rebuilds, and ReadAsException turns the trailing error block into a managed exception through
 * COMExceptionConverter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

using W = Pivotal.Private.Core.StreamWriterHelper;

namespace Pivotal.Private.Core
{
    /// <summary>
    /// Reads the "CR" wire format written by StreamWriterHelper.
    /// </summary>
    public class StreamReaderHelper : IDisposable
    {
        /// <summary>
        /// Reads either the caller's stream or the inflated copy. Dispose disposes this reader, and
        /// with it the stream it reads.
        /// </summary>
        private readonly BinaryReader m_reader;

        /// <summary>
        /// The array is read uncompressed, from its first byte.
        /// </summary>
        public StreamReaderHelper(byte[] data)
            : this(new MemoryStream(data), false)
        {
        }

        /// <summary>Reads from the stream's position; a compressed stream is inflated first.</summary>
        public StreamReaderHelper(MemoryStream stream, bool compressed)
        {
            Stream source = stream;
            // The deflate stream reads from the caller's stream at its current position to the
            // end. leaveOpen is true, so disposing the deflate stream leaves the caller's stream
            // open.
            if (compressed)
            {
                var inflated = new MemoryStream();
                using (var deflate = new DeflateStream(stream, CompressionMode.Decompress, true))
                {
                    deflate.CopyTo(inflated);
                }
                // The copy is left at its end after CopyTo, so it is rewound before any field is
                // read.
                inflated.Position = 0;
                source = inflated;
            }
            // Encoding.Unicode matches the writer. CR strings are still decoded explicitly in
            // ReadAsCRString.
            m_reader = new BinaryReader(source, Encoding.Unicode);
        }

        public int ReadInt() { return m_reader.ReadInt32(); }
        public short ReadShort() { return m_reader.ReadInt16(); }
        public ushort ReadUShort() { return m_reader.ReadUInt16(); }
        public byte ReadByte() { return m_reader.ReadByte(); }
        public bool ReadBool() { return m_reader.ReadBoolean(); }
        public byte[] ReadBytes(int count) { return m_reader.ReadBytes(count); }

        public string ReadAsCRString()
        {
            // The prefix counts UTF-16 chars, not bytes. For example, "AB" has prefix 2 followed
            // by 4 bytes. A prefix of 0 gives an empty string, and any negative prefix gives null.
            int length = m_reader.ReadInt32();
            if (length < 0)
                return null;
            return Encoding.Unicode.GetString(m_reader.ReadBytes(length * 2));
        }

        /// <summary>A date travels as a variant (StreamWriterHelper.WriteAsVariant).</summary>
        public DateTime ReadDate()
        {
            // An empty variant (null) or any tag other than a date makes this unboxing cast throw.
            return (DateTime)ReadAsObject();
        }

        public object ReadAsObject()
        {
            // Clearing VT_BYREF lets by-ref values read like plain ones. For example, tag 0x4003
            // becomes 3 and reads as an int.
            ushort tag = (ushort)(m_reader.ReadUInt16() & ~W.VT_BYREF);
            switch (tag)
            {
                // VT_EMPTY and VT_NULL stay distinct: the first gives null, the second DBNull.
                case W.VT_EMPTY: return null;
                case W.VT_NULL: return DBNull.Value;
                case W.VT_I2: return m_reader.ReadInt16();
                case W.VT_I4: return m_reader.ReadInt32();
                case W.VT_R4: return m_reader.ReadSingle();
                case W.VT_R8: return m_reader.ReadDouble();
                // FromBinary undoes the writer's ToBinary, so the DateTimeKind comes back as well.
                case W.VT_DATE: return DateTime.FromBinary(m_reader.ReadInt64());
                case W.VT_BSTR: return ReadAsCRString();
                case W.VT_BOOL: return m_reader.ReadBoolean();
                case W.VT_DECIMAL: return m_reader.ReadDecimal();
                case W.VT_I1: return m_reader.ReadSByte();
                case W.VT_UI1: return m_reader.ReadByte();
                case W.VT_UI2: return m_reader.ReadUInt16();
                case W.VT_UI4: return m_reader.ReadUInt32();
                case W.VT_I8: return m_reader.ReadInt64();
                case W.VT_UI8: return m_reader.ReadUInt64();
                // A table travels under VT_UNKNOWN.
                case W.VT_UNKNOWN: return ReadDataTableBody();
                case W.VT_ARRAY | W.VT_UI1:
                    // Here a byte array carries an int length prefix.
                    return m_reader.ReadBytes(m_reader.ReadInt32());
                case W.VT_ARRAY | W.VT_VARIANT:
                    {
                        // Items are variants themselves, so nested arrays and tables recurse.
                        var items = new object[m_reader.ReadInt32()];
                        for (int i = 0; i < items.Length; i++)
                            items[i] = ReadAsObject();
                        return items;
                    }
            }
            // An unknown tag has already been consumed and nothing tells how long its value is, so
            // reading stops here.
            throw new InvalidDataException("Unknown variant type " + tag);
        }

        private DataTable ReadDataTableBody()
        {
            var table = new DataTable(ReadAsCRString());
            int columnCount = m_reader.ReadInt32();
            for (int i = 0; i < columnCount; i++)
            {
                string name = ReadAsCRString();
                // The column type comes from its tag. Unlisted tags, such as VT_VARIANT, give
                // object columns.
                table.Columns.Add(name, TagToType(m_reader.ReadUInt16()));
            }
            int rowCount = m_reader.ReadInt32();
            // One buffer serves every row, because LoadDataRow copies the values into the new row.
            var values = new object[columnCount];
            // BeginLoadData suspends notifications, index upkeep and constraints until
            // EndLoadData, which checks the constraints again.
            table.BeginLoadData();
            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < columnCount; c++)
                    values[c] = ReadAsObject() ?? DBNull.Value;
                // With acceptChanges true the rows load as Unchanged. The table has no key yet, so
                // each call adds a new row.
                table.LoadDataRow(values, true);
            }
            table.EndLoadData();
            return table;
        }

        private static Type TagToType(ushort tag)
        {
            switch (tag)
            {
                case W.VT_I2: return typeof(short);
                case W.VT_I4: return typeof(int);
                case W.VT_R4: return typeof(float);
                case W.VT_R8: return typeof(double);
                case W.VT_DATE: return typeof(DateTime);
                case W.VT_BSTR: return typeof(string);
                case W.VT_BOOL: return typeof(bool);
                case W.VT_DECIMAL: return typeof(decimal);
                case W.VT_I1: return typeof(sbyte);
                case W.VT_UI1: return typeof(byte);
                case W.VT_UI2: return typeof(ushort);
                case W.VT_UI4: return typeof(uint);
                case W.VT_I8: return typeof(long);
                case W.VT_UI8: return typeof(ulong);
                case W.VT_ARRAY | W.VT_UI1: return typeof(byte[]);
            }
            return typeof(object);
        }

        /// <summary>Reads a table variant, names it and sets its primary key when the column is given.</summary>
        public DataTable ReadAsDataTable(string tableName, string primaryKeyColumnName)
        {
            // Any non-table variant, an empty one included, is consumed and gives null instead of
            // throwing.
            var table = ReadAsObject() as DataTable;
            if (table == null)
                return null;
            table.TableName = tableName;
            // The key is set only when a column of that name exists. Duplicate values in it make
            // the assignment throw.
            if (!string.IsNullOrEmpty(primaryKeyColumnName) && table.Columns.Contains(primaryKeyColumnName))
                table.PrimaryKey = new[] { table.Columns[primaryKeyColumnName] };
            return table;
        }

        /// <summary>Reads one table per (table name, primary key column) pair, in that order.</summary>
        public DataTable[] ReadAsDataTables(List<KeyValuePair<string, string>> tables)
        {
            // The tables are read in list order, one result slot per pair.
            var result = new DataTable[tables.Count];
            for (int i = 0; i < result.Length; i++)
                result[i] = ReadAsDataTable(tables[i].Key, tables[i].Value);
            return result;
        }

        /// <summary>
        /// The error block: boolsUsed flags, the first telling whether an error follows; then the
        /// HRESULT (int), source and message (CR strings). No error gives null.
        /// </summary>
        public Exception ReadAsException(int boolsUsed)
        {
            bool hasError = false;
            // Every flag is read so the stream stays aligned, but only the first one decides. With
            // boolsUsed 0 nothing is read and null is returned.
            for (int i = 0; i < boolsUsed; i++)
            {
                bool flag = m_reader.ReadBoolean();
                if (i == 0)
                    hasError = flag;
            }
            if (!hasError)
                return null;

            // The order on the wire is HRESULT, then source, then message. The COMException
            // constructor takes the message first.
            int hResult = m_reader.ReadInt32();
            string source = ReadAsCRString();
            var comException = new COMException(ReadAsCRString(), hResult) { Source = source };
            // The converter maps the COM error onto the managed exception that is returned.
            return global::Pivotal.Private.Common.COMExceptionConverter.Convert(comException);
        }

        public void Dispose()
        {
            m_reader.Dispose();
        }
    }
}
