using System.IO;
using System.Text;

namespace Pivotal.Private.Core
{
    /// <summary>
    /// BinaryReader for CArchiveWriter output. As in MFC, the prefix tells the wide form from the
    /// narrow one, so every ReadString reads both.
    /// </summary>
    public class CArchiveReader : BinaryReader
    {
        public CArchiveReader(Stream input)
            : base(input, Encoding.Unicode)
        {
        }

        public override string ReadString()
        {
            bool unicode = false;
            uint length = ReadByte();
            if (length == 0xFF)
            {
                length = ReadUInt16();
                if (length == 0xFFFE)
                {
                    unicode = true;
                    length = ReadByte();
                    if (length == 0xFF)
                        length = ReadUInt16();
                }
                if (length == 0xFFFF)
                    length = ReadUInt32();
            }
            return unicode ? Encoding.Unicode.GetString(ReadBytes((int)length * 2)) : Encoding.UTF8.GetString(ReadBytes((int)length));
        }

        /// <summary>The flag names the form the caller expects; the prefix decides (see ReadString).</summary>
        public virtual string ReadString(bool unicode)
        {
            return ReadString();
        }
    }
}
