using System;
using System.IO;
using System.Text;

namespace DordeLix.Pivotal.Engine.DataServices
{
    /// <summary>
    /// Attachment helpers shared by the clients, mail and mail merge.
    /// </summary>
    public class AttachmentService
    {
        internal AttachmentService()
        {
        }

        /// <summary>
        /// Makes an attachment name usable as a file name: path separators and other characters
        /// a file name cannot hold become '_'.
        /// </summary>
        public static string SanitizeFileName(string fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException(nameof(fileName));
            }

            char[] invalidChars = Path.GetInvalidFileNameChars();
            StringBuilder sanitized = new StringBuilder(fileName.Length);
            foreach (char c in fileName)
            {
                sanitized.Append(Array.IndexOf(invalidChars, c) >= 0 || c == '\\' || c == '/' ? '_' : c);
            }

            // "." and ".." would name a directory rather than a file.
            string result = sanitized.ToString().Trim();
            return result.Trim('.').Length == 0 ? "_" + result : result;
        }
    }
}
