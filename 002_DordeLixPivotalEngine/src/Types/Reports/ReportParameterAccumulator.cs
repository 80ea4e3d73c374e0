using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.IO.Compression;

using DordeLix.Pivotal.Engine;

namespace DordeLix.Pivotal.Engine.Types.Reports
{
    /// <summary>
    /// Accumulates report parameters for client-server reporting.
    /// </summary>
    internal class ReportParameterAccumulator : IDisposable
    {
        /// <summary>
        /// These are OLE VARIANT type codes written as a UInt16 tag before each value. VT_ARRAY is
        /// combined with an element type.
        /// </summary>
        private enum VariantTypes : ushort
        {
            VT_NULL = 1,
            VT_R8 = 5,
            VT_DATE = 7,
            VT_BSTR = 8,
            VT_BOOL = 11,
            VT_UI1 = 17,
            VT_INT = 22,
            VT_ARRAY = 0x2000
        }

        private bool m_disposed = false;
        private MemoryStream m_store = null;
        private BinaryWriter m_storeWriter = null;

        #region Object Overrides

        internal ReportParameterAccumulator()
        {
            m_store = new MemoryStream();
            m_storeWriter = new BinaryWriter(m_store);
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Each value is written as a tag and then a payload. Null writes only the VT_NULL tag, and
        /// types not listed throw InvalidDataException.
        /// </summary>
        internal void WriteAsVariant(object value)
        {
            #region Preconditions.

            if (value == null)
            {
                m_storeWriter.Write((UInt16)ReportParameterAccumulator.VariantTypes.VT_NULL);
                return;
            }

            Type type = value.GetType();

            #endregion Preconditions.

            #region String

            if (type == typeof(string))
            {
                m_storeWriter.Write((UInt16)ReportParameterAccumulator.VariantTypes.VT_BSTR);
                // A terminating NUL is added and the byte count covers it. For example, "ab" gives
                // 6 bytes of UTF-16.
                string str = (string)value + '\0';
                byte[] buffer = Encoding.Unicode.GetBytes(str);
                m_storeWriter.Write(buffer.Length);
                m_storeWriter.Write(buffer);
                return;
            }

            #endregion String

            #region Id

            if (type == typeof(Id))
            {
                // NOTE: This is just easier than using Pivotal.Interop.Com.IRMiscUtils.GUIDToVARIANT
                //       due to the inline marshalling and other quirky bits.
                m_storeWriter.Write((UInt16)(ReportParameterAccumulator.VariantTypes.VT_ARRAY | ReportParameterAccumulator.VariantTypes.VT_UI1));
                // This writes a one-dimension byte array header (type, dimension count, element
                // count) and then the raw id bytes.
                m_storeWriter.Write((byte)1); //type
                m_storeWriter.Write((UInt16)1); // cdims
                byte[] id = ((Id)value).ToByteArray();
                m_storeWriter.Write((UInt32)id.Length); //bounds
                m_storeWriter.Write(id);
                return;
            }

            #endregion Id

            #region Double

            if (type == typeof(double))
            {
                m_storeWriter.Write((UInt16)ReportParameterAccumulator.VariantTypes.VT_R8);
                m_storeWriter.Write((double)value);
                return;
            }

            #endregion Double

            #region DateTime

            if (type == typeof(DateTime))
            {
                m_storeWriter.Write((UInt16)ReportParameterAccumulator.VariantTypes.VT_DATE);
                // The date goes as an OLE Automation double: days since 30 Dec 1899 plus a
                // fraction of a day.
                m_storeWriter.Write(((DateTime)value).ToOADate());
                return;
            }

            #endregion DateTime

            #region Int

            if (type == typeof(Int32))
            {
                m_storeWriter.Write((UInt16)ReportParameterAccumulator.VariantTypes.VT_INT);
                m_storeWriter.Write((Int32)value);
                return;
            }

            #endregion Int

            #region Bool

            if (type == typeof(Boolean))
            {
                m_storeWriter.Write((UInt16)ReportParameterAccumulator.VariantTypes.VT_BOOL);
                // The bool is written as a 16-bit 0 or 1.
                m_storeWriter.Write(Convert.ToInt16((Boolean)value));
                return;
            }

            #endregion Bool

            // We're here because we don't know how to handle the type, or because the type
            // is custom to the execution environment at the server.
            throw new InvalidDataException(string.Format(CultureInfo.InvariantCulture, global::Pivotal.Core.CoreResource.UnserializableDataType, type.FullName));
        }

        /// <summary>
        /// The length is a byte count of UTF-8, not a character count. A null string throws in
        /// GetBytes.
        /// </summary>
        internal void WriteAsCRString(string str)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(str);
            m_storeWriter.Write(buffer.Length);
            m_storeWriter.Write(buffer);
        }

        internal void Write(Int32 value)
        {
            m_storeWriter.Write(value);
        }

        internal void Write(Byte value)
        {
            m_storeWriter.Write(value);
        }       

        /// <summary>
        /// The output is the deflated, framed store written as uppercase hex, two characters per
        /// byte.
        /// </summary>
        internal string Serialize()
        {
            return HexEncodeToString(Deflate());
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// The frame is a length word, then a two-byte zlib header, the raw deflate data, and the
        /// Adler-32 checksum in big-endian order.
        /// </summary>
        private MemoryStream Deflate()
        {
            MemoryStream outputStream = null;
            try
            {
                outputStream = new MemoryStream();

                using (BinaryWriter writer = new BinaryWriter(outputStream))
                {
                    // NOTE: We're disposing this, it will close the underlying stream. Make
                    //       sure we don't also try to dispose it.            
                    outputStream = null;

                    m_storeWriter.Flush();
                    // The writer is flushed and the stream rewound first, so every accumulated
                    // byte is read and compressed.
                    m_store.Seek(0, SeekOrigin.Begin);

                    byte[] storeBytes = new byte[m_store.Length];

                    m_store.Read(storeBytes, 0, storeBytes.Length);

                    // Lengths over 0x10000000 would collide with the flag bit. They get a separate
                    // 0x20000000 marker and then the full length. Smaller ones carry the flag bit
                    // ORed in, so 100 bytes gives 0x10000064.
                    if (storeBytes.Length > 0x10000000) // Cross the 256 MB barrier?
                    {
                        writer.Write(0x20000000);        // Then we set both flags.
                        writer.Write(storeBytes.Length);
                    }
                    else
                    {
                        writer.Write(storeBytes.Length | 0x10000000);  // Pivotal compression flag.
                    }

                    // The bytes 0x58 and 0x09 make a zlib header, since DeflateStream writes raw
                    // deflate with none.
                    writer.Write((byte)'X');  // zLib standard headers for default compression.
                    writer.Write((byte)9);    // We can't tell JAVA to make us one non-WBITS
                                              // compression. So just strip off the header bytes at the server.

                    writer.Flush();

                    // leaveOpen is true so the writer can still append the checksum after the
                    // deflater closes.
                    using (DeflateStream deflater = new DeflateStream(writer.BaseStream, CompressionMode.Compress, true))
                    {
                        deflater.Write(storeBytes, 0, storeBytes.Length);
                    }

                    byte[] adlerBytes = BitConverter.GetBytes(ComputeAdler(storeBytes));

                    // Write the Adler32 checksum LSB-MSB.
                    for (int index = adlerBytes.Length - 1; index >= 0; index--)
                    {
                        writer.Write(adlerBytes[index]);
                    }
                    
                    writer.Flush();
                    MemoryStream stm = (MemoryStream)writer.BaseStream;
                    // The result wraps the written part of the buffer, not its spare capacity.
                    // Position is 0, ready for HexEncodeToString.
                    return new MemoryStream(stm.GetBuffer(), 0, (int)stm.Length);
                }
            }
            finally
            {
                // This is only non-null if building the writer failed. Once the using block owns
                // the stream it is set to null.
                if (outputStream != null)
                {
                    outputStream.Dispose();
                }
            }
        }

        /// <summary>
        /// This is Adler-32. For example, the bytes "a" (97) give sum1 = 98 and sum2 = 98, which
        /// yields 0x00620062.
        /// </summary>
        private static UInt32 ComputeAdler(byte[] bytes)
        {
            const uint LARGEST_PRIME = 65521;

            // The NMAX constant is used to delay the modulus operator.
            const uint NMAX = 3800;

            uint sum1 = 1;
            uint sum2 = 0;

            int length = bytes.Length;
            int byteIndex = 0;
            int localMax;

            while (length > 0)
            {
                // Postpone performing the modulus operation as long as possible.
                localMax = ((int)NMAX <= length) ? (int)NMAX : length;
                length -= localMax;

                while ((--localMax) >= 0)
                {
                    sum1 += bytes[byteIndex++];
                    sum2 += sum1;
                }

                sum1 %= LARGEST_PRIME;
                sum2 %= LARGEST_PRIME;
            }

            return ((sum2 << 16) | sum1);
        }

        private static string HexEncodeToString(Stream stream)
        {
            StringBuilder encodedString = new StringBuilder();

            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);

            for (int index = 0; index < buffer.Length; index++)
            {
                // A single hex digit gets a leading zero so every byte takes exactly two
                // characters. For example, 0x0A gives "0A".
                string hex = buffer[index].ToString("X", NumberFormatInfo.InvariantInfo);

                if (hex.Length == 1)
                {
                    encodedString.Append('0');
                }

                encodedString.Append(hex);
            }

            return encodedString.ToString();
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Releases all resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the unmanaged resources used by this instance and optionally releases
        /// the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged
        /// resources; false to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    // Closing the writer also closes m_store. The second Dispose call does nothing
                    // further.
                    m_storeWriter.Close();
                    m_store.Dispose();
                }

                // Clean up any memory used.
                m_disposed = true;
            }
        }
        #endregion
    }
}
