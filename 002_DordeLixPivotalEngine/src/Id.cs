using System;
using System.Globalization;
using System.Text;
using System.Threading;

namespace DordeLix.Pivotal.Engine
{
    /// <summary>
    /// The 8-byte record id. Byte 0 tells the kind: 0x80 and up marks a system (metadata) id,
    /// 0x7F a client-side temporary key; all-zero bytes mean "no id" and give null.
    /// </summary>
    [Serializable]
    public sealed class Id
    {
        public const int IdLength = 8;

        private const string HexPrefix = "HEX:";
        private const byte TemporaryMarker = 0x7F;
        private static long s_lastTemporary;

        private readonly byte[] m_bytes;

        private Id(byte[] bytes)
        {
            m_bytes = bytes;
        }

        /// <summary>True for ids of system metadata (byte 0 has its high bit set).</summary>
        public bool IsSystemId => (m_bytes[0] & 0x80) != 0;

        public static Id Create(byte[] bytes)
        {
            return Create(bytes, true);
        }

        public static Id Create(object value)
        {
            return Create(value, true);
        }

        /// <summary>
        /// copyBytes false takes a byte[] over without copying; COM hands over a fresh array, so
        /// its callers pass false. Null, DBNull, empty and all-zero values give null.
        /// </summary>
        public static Id Create(object value, bool copyBytes)
        {
            if (value == null || value == DBNull.Value)
                return null;
            Id id = value as Id;
            if (id != null)
                return id;
            string text = value as string;
            if (text != null)
                return Create(text);
            byte[] bytes = value as byte[];
            if (bytes == null)
                throw new ArgumentException(global::Pivotal.Core.CoreResource.InvalidIdValue, nameof(value));
            if (bytes.Length == 0)
                return null;
            if (bytes.Length != IdLength)
                throw new ArgumentException(global::Pivotal.Core.CoreResource.InvalidIdValue, nameof(value));
            if (IsZero(bytes))
                return null;
            return new Id(copyBytes ? (byte[])bytes.Clone() : bytes);
        }

        /// <summary>Reads the text forms back: "HEX:" + 16 hex digits, "0x" + 16 hex digits or the bare 16 hex digits.</summary>
        public static Id Create(string value)
        {
            if (value == null)
                return null;
            string hex = value.Trim();
            if (hex.Length == 0)
                return null;
            if (hex.StartsWith(HexPrefix, StringComparison.OrdinalIgnoreCase))
                hex = hex.Substring(HexPrefix.Length);
            else if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                hex = hex.Substring(2);
            if (hex.Length != IdLength * 2)
                throw new FormatException(global::Pivotal.Core.CoreResource.InvalidIdValue);
            byte[] bytes = new byte[IdLength];
            for (int i = 0; i < IdLength; i++)
            {
                if (!byte.TryParse(hex.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                    throw new FormatException(global::Pivotal.Core.CoreResource.InvalidIdValue);
            }
            return IsZero(bytes) ? null : new Id(bytes);
        }

        /// <summary>True when the text is in the id text form, that is, starts with "HEX:".</summary>
        public static bool IsIdHexString(string value)
        {
            return value != null && value.StartsWith(HexPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True for a temporary key, and also for null and DBNull (a key not yet assigned).</summary>
        public static bool IsIdTemporary(object value)
        {
            if (value == null || value == DBNull.Value)
                return true;
            Id id = value as Id;
            if (id != null)
                return id.m_bytes[0] == TemporaryMarker;
            byte[] bytes = value as byte[];
            return bytes != null && IsIdTemporary(bytes);
        }

        public static bool IsIdTemporary(byte[] value)
        {
            if (value == null)
                return true;
            return value.Length == IdLength && value[0] == TemporaryMarker;
        }

        /// <summary>A new temporary key: the marker byte, then a process-wide counter big-endian.</summary>
        public static byte[] CreateTemporaryIdByteArray()
        {
            long number = Interlocked.Increment(ref s_lastTemporary);
            byte[] bytes = new byte[IdLength];
            for (int i = IdLength - 1; i > 0; i--, number >>= 8)
                bytes[i] = (byte)number;
            bytes[0] = TemporaryMarker;
            return bytes;
        }

        public static void ConvertIdsToByteArrays(ref object[] values)
        {
            ConvertIdsToByteArrays(ref values, false);
        }

        /// <summary>
        /// Replaces each Id element by its bytes. copyArray true leaves the caller's array as it is
        /// and converts a copy (mail-merge parameters come straight from the caller).
        /// </summary>
        public static void ConvertIdsToByteArrays(ref object[] values, bool copyArray)
        {
            if (values == null)
                return;
            if (copyArray)
                values = (object[])values.Clone();
            for (int i = 0; i < values.Length; i++)
            {
                Id id = values[i] as Id;
                if (id != null)
                    values[i] = id.ToByteArray();
            }
        }

        public byte[] ToByteArray()
        {
            return (byte[])m_bytes.Clone();
        }

        /// <summary>"HEX:" followed by the 16 hex digits, the form IsIdHexString detects.</summary>
        public override string ToString()
        {
            return HexPrefix + ToHex();
        }

        /// <summary>
        /// "H": the 16 hex digits; "X": "0x" and the 16 hex digits (legacy XML); "U": the id as an
        /// unsigned decimal number for users; "G", null or empty: as ToString().
        /// </summary>
        public string ToString(string format)
        {
            switch (format)
            {
                case null:
                case "":
                case "G":
                    return ToString();
                case "H":
                    return ToHex();
                case "X":
                    return "0x" + ToHex();
                case "U":
                    ulong number = 0;
                    foreach (byte b in m_bytes)
                        number = (number << 8) | b;
                    return number.ToString(CultureInfo.InvariantCulture);
                default:
                    throw new FormatException(format);
            }
        }

        public override bool Equals(object obj)
        {
            Id other = obj as Id;
            if (other == null)
                return false;
            for (int i = 0; i < IdLength; i++)
            {
                if (m_bytes[i] != other.m_bytes[i])
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            long value = BitConverter.ToInt64(m_bytes, 0);
            return (int)value ^ (int)(value >> 32);
        }

        public static bool operator ==(Id left, Id right)
        {
            if (ReferenceEquals(left, right))
                return true;
            if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
                return false;
            return left.Equals(right);
        }

        public static bool operator !=(Id left, Id right)
        {
            return !(left == right);
        }

        private string ToHex()
        {
            StringBuilder builder = new StringBuilder(IdLength * 2);
            foreach (byte b in m_bytes)
                builder.Append(b.ToString("X2", CultureInfo.InvariantCulture));
            return builder.ToString();
        }

        private static bool IsZero(byte[] bytes)
        {
            foreach (byte b in bytes)
            {
                if (b != 0)
                    return false;
            }
            return true;
        }
    }
}
