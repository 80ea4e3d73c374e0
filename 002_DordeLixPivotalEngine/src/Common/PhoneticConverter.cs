using System.Text;

namespace DordeLix.Pivotal.Engine.Common
{
    /// <summary>
    /// Phonetic codes for text, as the Soundex formula function returns them.
    /// </summary>
    internal static class PhoneticConverter
    {
        // Soundex digit of each letter A..Z; '0' marks vowels, H, W and Y, which carry no code.
        private const string s_codes = "01230120022455012623010202";

        /// <summary>
        /// American Soundex: the first letter, then the digits of the following consonants
        /// (repeats merged, also across H and W), padded with zeros to four characters.
        /// Characters other than the letters A-Z are ignored; text without any gives "".
        /// </summary>
        internal static string GetSoundexCode(string text)
        {
            StringBuilder code = new StringBuilder(4);
            char previous = '0';
            foreach (char c in text.ToUpperInvariant())
            {
                if (c < 'A' || c > 'Z')
                {
                    continue;
                }
                char digit = s_codes[c - 'A'];
                if (code.Length == 0)
                {
                    code.Append(c);
                }
                else if (digit != '0' && digit != previous)
                {
                    code.Append(digit);
                    if (code.Length == 4)
                    {
                        break;
                    }
                }
                // H and W do not separate letters with the same code; vowels do.
                if (c != 'H' && c != 'W')
                {
                    previous = digit;
                }
            }
            return code.Length == 0 ? string.Empty : code.ToString().PadRight(4, '0');
        }
    }
}
