/*
 * Declares read-only system information: whether the system is mobile, two separate system flag
 * collections, the system name, build date and release version, all supplied by derived classes.
 * Its only constructor is internal, so subclasses can exist only within this assembly.
 */
using System;

namespace DordeLix.Pivotal.Engine.Common
{
    public abstract class SystemInformation
    {
        public abstract bool IsMobile
        {
            get;
        }

        public abstract SystemFlagCollection BMSystemFlags
        {
            get;
        }

        public abstract SystemFlagCollection EDSystemFlags
        {
            get;
        }

        public abstract string SystemName
        {
            get;
        }

        public abstract DateTime BuildDate
        {
            get;
        }

        public abstract string ReleaseVersion
        {
            get;
        }

        internal SystemInformation()
        {
        }
    }
}
