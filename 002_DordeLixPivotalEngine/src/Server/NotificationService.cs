/*
 * Sends tickle notifications for rows or whole tables through a COM system object. It passes each
 * Table and Id to the COM interface as byte arrays. Create returns null for a null system.
 * TickleRows makes one COM call per id, TicklePartialTable sends all ids in a single call, and
 * TickleTable sends only the table id. Each method rejects missing arguments and rethrows
 * COMException in the form COMExceptionConverter produces.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using DordeLix.Pivotal.Engine.Types.Database;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Server;

namespace DordeLix.Pivotal.Engine.Server
{
    
    public class NotificationService
    {
        private IPrivate_System m_system;

        #region constructors
        private NotificationService()
        {
        }

        
        private NotificationService(IRSystem system)
        {
            m_system = (IPrivate_System)system;
        }

        #endregion

        #region Create Methods

        internal static NotificationService Create(IRSystem system)
        {
            if (system == null)
            {
                return null;
            }
            return new NotificationService(system);
        }

        #endregion

        #region Public Methods

        
        [SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly")]
        public void TickleRows(Table table, params Id[] ids)
        {
            if (table == null)
            {
                throw new ArgumentNullException(nameof(table));
            }
            // An empty id array is rejected too, and is still reported as ArgumentNullException.
            if (ids == null || ids.Length == 0)
            {
                throw new ArgumentNullException(nameof(ids));
            }
            try
            {
                // The table id is converted once and reused for every row call.
                byte[] tableIdArray = table.Id.ToByteArray();
                // No transaction wraps this loop, so if one call throws, the calls before it have
                // already been made and the remaining ids are not sent.
                foreach (Id pIdToTickle in ids)
                {
                    m_system.DoTickleRecord(tableIdArray, pIdToTickle.ToByteArray());
                }
            }
            catch (COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }
        }

        
        [SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly")]
        public void TickleTable(Table table)
        {
            if (table == null)
            {
                throw new ArgumentNullException(nameof(table));
            }

            try
            {
                m_system.DoTickleTable(table.Id.ToByteArray());
            }
            catch (COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }
        }

        
        [SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly")]
        public void TicklePartialTable(Table table, params Id[] ids)
        {
            if (table == null)
            {
                throw new ArgumentNullException(nameof(table));
            }
            if (ids == null || ids.Length == 0)
            {
                throw new ArgumentNullException(nameof(ids));
            }

            try
            {
                int idx = 0;
                // The COM method takes an object array whose elements are byte arrays; for
                // example, three ids give a length-3 array holding their bytes in the order
                // supplied.
                object[] idArray = new object[ids.Length];
                foreach (Id pId in ids)
                {
                    idArray[idx] = pId.ToByteArray();
                    idx++;
                }
                // Unlike TickleRows, all ids go to the COM system in one call.
                m_system.private_DoTicklePartialTable(table.Id.ToByteArray(), idArray);
            }
            catch (COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }
        }

        #endregion
    }
}
