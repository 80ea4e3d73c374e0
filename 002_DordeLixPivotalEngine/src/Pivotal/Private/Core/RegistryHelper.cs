using Microsoft.Win32;

namespace Pivotal.Private.Core
{
    internal static class RegistryHelper
    {
        /// <summary>
        /// HKEY_LOCAL_MACHINE in the 32-bit view, where the 32-bit business server keeps its
        /// settings, whatever the bitness of this process.
        /// </summary>
        internal static RegistryKey LocalMachine
        {
            get { return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32); }
        }
    }
}
