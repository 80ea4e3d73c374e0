using System.IO;
using System.Text;

namespace Pivotal.Private.Core
{
    /// <summary>
    /// BinaryWriter with MFC CArchive strings: a length prefix (byte; 0xFF then a ushort; 0xFFFF
    /// then a uint), wide strings marked by 0xFF 0xFFFE before the prefix. Narrow bytes are UTF-8.
    /// </summary>
    public class CArchiveWriter : BinaryWriter
    {
        public CArchiveWriter(Stream output)
            : base(output, Encoding.Unicode)
        {
        }

        /// <summary>Writes the wide form.</summary>
        public override void Write(string value)
        {
            Write(value, true);
        }

        public virtual void Write(string value, bool unicode)
        {
            value = value ?? string.Empty;
            if (unicode)
            {
                Write((byte)0xFF);
                Write((ushort)0xFFFE);
                WriteLength(value.Length);
                Write(Encoding.Unicode.GetBytes(value));
            }
            else
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value);
                WriteLength(bytes.Length);
                Write(bytes);
            }
        }

        private void WriteLength(int length)
        {
            if (length < 0xFF)
            {
                Write((byte)length);
                return;
            }
            Write((byte)0xFF);
            if (length < 0xFFFE)
            {
                Write((ushort)length);
                return;
            }
            Write((ushort)0xFFFF);
            Write((uint)length);
        }
    }
}
