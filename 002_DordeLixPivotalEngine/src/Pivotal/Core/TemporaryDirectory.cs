using System;
using System.CodeDom.Compiler;
using System.IO;

namespace Pivotal.Core
{
    /// <summary>
    /// A fresh directory under the user's temporary folder; disposing it deletes the registered
    /// files and the directory with everything below it.
    /// </summary>
    internal sealed class TemporaryDirectory : IDisposable
    {
        private readonly TempFileCollection m_temporaryFiles;

        public TemporaryDirectory()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            m_temporaryFiles = new TempFileCollection(path, false);
        }

        public TempFileCollection TemporaryFiles
        {
            get { return m_temporaryFiles; }
        }

        public void Dispose()
        {
            m_temporaryFiles.Delete();
            if (Directory.Exists(m_temporaryFiles.TempDir))
            {
                Directory.Delete(m_temporaryFiles.TempDir, true);
            }
        }
    }
}
