/*
 * Wraps a COM report object as an editable user report whose edits are held in a snapshot until
 * they are saved. The first property setter, or the first definition load, copies every current
 * value into a UserReportClone held in m_clone. From then on each getter override reads the
 * snapshot instead of the COM object. Save passes the snapshot through a helper to the user
 * profile's private save call, then rebinds to the stored report and drops the snapshot. Reports
 * built from a COM object use SystemHelper, while reports read from a stream get ProxyHelper,
 * whose save and definition calls all throw NotSupportedException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Types.Searches;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Core;
using Pivotal.Private.Core;

namespace DordeLix.Pivotal.Engine.Types.Reports
{

    /// <summary>
    ///   UserReport represents a report in the database.
    /// </summary>
    public class UserReport : Report
    {
        #region ~UserReport class helper classes~

        /// <summary>
        /// Pending-edit snapshot: the constructor captures every editable value at the moment of
        /// the first edit, so fields the caller never sets are saved unchanged rather than as
        /// defaults.
        /// </summary>
        class UserReportClone
        {
            /// <summary>
            /// Runs while m_clone is still null, so each Get call here falls through to the base
            /// class and reads the COM-backed value.
            /// </summary>
            internal UserReportClone(UserReport originalReport)
            {
                accessType = originalReport.DefaultPermissions;
                description = originalReport.GetDescription();
                destination = originalReport.GetDestination();
                joinType = originalReport.GetJoinType();
                name = originalReport.GetName();
                source = originalReport.GetSource();
                sourceId = originalReport.GetSourceId();
                baseTable = originalReport.Table;
            }

            #pragma warning disable 649
            internal AccessType accessType;
            internal string description;
            internal ReportDestination destination;
            internal ReportJoinType joinType;
            internal string name;
            internal ReportFilter source;
            internal Id sourceId;
            internal Table baseTable;
            /// <summary>
            /// The constructor does not fill this field: the definition stays null and
            /// definitionLoaded stays false until LoadReportDefinitionFromStream stores bytes, so a
            /// property-only edit passes false and null for the definition to the save call.
            /// </summary>
            internal byte[] reportDefinition;
            internal bool definitionLoaded;
            #pragma warning restore 649
        }

        // This makes it easier to switch between the proxy and non proxy implemenation of the OM
        private interface IHelper
        {
            void Save(UserProfile profile);
            void LoadReportDefinitionFromStream(Stream source);
            void WriteReportDefinitionToStream(Stream destination);
        }

        /// <summary>
        /// Used when the report wraps a live COM object; it reads and writes the parent's m_clone
        /// directly, so it shares the same snapshot that the property setters fill.
        /// </summary>
        class SystemHelper : IHelper
        {
            private UserReport m_parentClass;
            internal SystemHelper(UserReport report)
            {
                m_parentClass = report;
            }

            /// <summary>
            /// True only after a definition has been loaded through LoadReportDefinitionFromStream
            /// and not yet saved. Save and Update clear the snapshot, which also clears this flag.
            /// </summary>
            private bool GetLoaded()
            {
                return m_parentClass.m_clone != null && m_parentClass.m_clone.definitionLoaded;
            }

            /// <summary>
            /// Null when nothing is pending; the array is only sent together with the loaded flag
            /// from GetLoaded.
            /// </summary>
            private byte[] GetReportDefinition()
            {
                return (m_parentClass.m_clone == null ? null : m_parentClass.m_clone.reportDefinition);
            }

            public void Save(UserProfile profile)
            {
                try
                {
                    // When Id is null, null is passed in place of the identifier bytes.
                    object idBytes = (m_parentClass.Id == null ? null :
                        m_parentClass.Id.ToByteArray());
                    // Reads through the overridden getters, so the pending values in the snapshot,
                    // not the stored ones, are what gets saved.
                    Table table = m_parentClass.GetTable();
                    object tableBytes = (table == null ? null :
                        table.Id == null ? null : table.Id.ToByteArray());
                    object sourceIdBytes = (m_parentClass.GetSourceId() == null ? null :
                        m_parentClass.GetSourceId().ToByteArray());

                    IPrivate_UserProfile userProfile = (IPrivate_UserProfile)profile.IRUserProfile;
                    // Destination, join type and source are packed into one number (destination
                    // times 4096 plus join type times 256 plus source) and sent as an
                    // invariant-culture string. For example, values 2, 1 and 3 give 8192 + 256 + 3
                    // = 8451, sent as "8451". The call returns the identifier that is used below
                    // to fetch the stored report.
                    Id newReportId = Id.Create(userProfile.private_SaveUserReport(
                        m_parentClass.GetName(),
                        idBytes,
                        tableBytes,
                        GetLoaded(),
                        GetReportDefinition(),
                        ((int)m_parentClass.GetDestination() * 4096 +
                            (int)m_parentClass.GetJoinType() * 256 + (int)m_parentClass.GetSource()).
                            ToString(CultureInfo.InvariantCulture),
                        sourceIdBytes,
                        m_parentClass.DefaultPermissions,
                        (int)m_parentClass.ReportDefinitionType,
                        m_parentClass.GetDescription(),
                        ((IPrivate_Report)m_parentClass.IRReport).private_EditDate));

                    try
                    {
                        // Rebinds this object to the stored report with the returned id; Update
                        // also clears m_clone, so from then on the getters read the saved values.
                        IRReport report = userProfile.private_UserReports[newReportId.ToByteArray()];
                        m_parentClass.Update(report);
                    }
                    catch (COMException ex)
                    {
                        // The save itself has already succeeded. Here the pending edits are
                        // dropped and IRReport is set to null, and then the method reports that
                        // the saved report could not be reloaded, with the COM error as the inner
                        // exception.
                        m_parentClass.Update(null);
                        throw new EngineException(CoreResource.SavedNotUpdated, -2147172272, ex);
                    }

                }
                catch (COMException e)
                {
                    // COM failures from the save call or the Id conversions above are translated
                    // by COMExceptionConverter.
                    throw COMExceptionConverter.Convert(e);
                }
            }

            public void LoadReportDefinitionFromStream(Stream source)
            {
                if (source == null)
                {
                    throw new ArgumentNullException("source");
                }

                // Copies the rest of the stream from its current position, one byte at a time,
                // until ReadByte returns -1, so the caller must position the stream first. An
                // exhausted or empty stream stores an empty definition that still counts as
                // loaded.
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    for (int val = source.ReadByte(); val != -1; val = source.ReadByte())
                    {
                        memoryStream.WriteByte((byte)val);
                    }

                    // Creating the snapshot first captures all current property values, so the
                    // loaded definition is saved together with them.
                    if (m_parentClass.m_clone == null)
                    {
                        m_parentClass.m_clone = new UserReportClone(m_parentClass);
                    }

                    m_parentClass.m_clone.reportDefinition = memoryStream.ToArray();
                    // From here on WriteReportDefinitionToStream returns these bytes instead of
                    // the stored definition, until Update clears the snapshot.
                    m_parentClass.m_clone.definitionLoaded = true;
                }
            }


            public void WriteReportDefinitionToStream(Stream destination)
            {
                if (destination == null)
                {
                    throw new ArgumentNullException("destination");
                }
                // Writes at the destination's current position and does not rewind it, so callers
                // that read the data back, such as CreateNew, must seek first.
                if (GetLoaded())
                {
                    // The report definition was loaded from a stream. It has
                    // not yet been saved.
                    byte[] bytes = m_parentClass.m_clone.reportDefinition;
                    destination.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    // With no pending definition, the bytes come from the COM report's stored
                    // definition.
                    IPrivate_Report report = (IPrivate_Report)m_parentClass.IRReport;
                    byte[] bytes = (byte[])report.private_ReportDefinitionBytes;
                    destination.Write(bytes, 0, bytes.Length);
                }
            }
        }

        /// <summary>
        /// Every operation throws NotSupportedException. A report built from a stream can therefore
        /// be read through its properties, and its setters still fill the snapshot, but it can
        /// never be saved, and its definition can be neither loaded nor written.
        /// </summary>
        class ProxyHelper : IHelper
        {
            internal ProxyHelper()
            { }

            public void Save(UserProfile profile)
            {
                throw new NotSupportedException();
            }

            public void LoadReportDefinitionFromStream(Stream source)
            {
                throw new NotSupportedException();
            }

            public void WriteReportDefinitionToStream(Stream destination)
            {
                throw new NotSupportedException();
            }
        }

        #endregion ~UserReport class helper classes~

        /// <summary>
        /// Null while no edits are pending; set by the first setter or definition load, and reset
        /// to null by Update.
        /// </summary>
        private UserReportClone m_clone;
        /// <summary>
        /// Assigned only in the constructors and never replaced afterwards.
        /// </summary>
        private IHelper m_helper;

        #region ~Private constructors and factories~

        private UserReport()
        {
            // Prevent public access.
        }

        /// <summary>
        /// Wrapping a live COM report enables saving and definition streaming through SystemHelper.
        /// </summary>
        private UserReport(IRReport report)
        {
            IRReport = report;
            m_helper = new SystemHelper(this);
        }

        private UserReport(StreamReaderHelper reader, UserProfile userProfile)
            : base(reader, userProfile)
        {
            // We can't use SystemHelper because it will cause problems with the metadata proxies
            m_helper = new ProxyHelper();

        }

        /// <summary>
        /// A null input gives a null result, so the collection indexers and enumerator pass a
        /// missing report through as null.
        /// </summary>
        internal static UserReport Create(IRReport report)
        {
            if (report == null)
            {
                return null;
            }

            return new UserReport(report);
        }

        internal static UserReport Create(StreamReaderHelper reader, UserProfile userProfile)
        {
            // If either argument is null, the result is null instead of an exception.
            if (reader == null || userProfile == null)
            {
                return null;
            }

            return new UserReport(reader, userProfile);
        }

        internal static UserReport CreateNew(IPrivate_UserProfile userProfile,
            Report report)
        {
            // Each setter below writes into the new report's snapshot, which the first setter
            // creates from the blank report's values.
            UserReport createdReport = Create(userProfile.private_CreateNewUserReport());

            // ReportOrigin is written straight to the new COM object, so it takes effect at once,
            // outside the snapshot.
            createdReport.IRReport.ReportOrigin = report.IRReport.ReportOrigin;
            // Only a UserReport source carries its permissions over; any other kind of Report
            // makes the copy Private.
            if (typeof(UserReport).IsInstanceOfType(report))
            {
                createdReport.DefaultPermissions = ((UserReport)report).DefaultPermissions;
            }
            else
            {
                createdReport.DefaultPermissions = AccessType.Private;
            }
            createdReport.Description = report.Description;
            createdReport.Destination = report.Destination;
            createdReport.JoinType = report.JoinType;
            createdReport.Source = report.Source;
            createdReport.SourceId = report.SourceId;
            createdReport.Table = report.Table;
            using (MemoryStream m = new MemoryStream())
            {
                report.WriteReportDefinitionToStream(m);
                // Rewinding is needed because the write leaves the position at the end and the
                // load reads from the current position; without the seek, the copy would get an
                // empty definition.
                m.Seek(0, SeekOrigin.Begin);
                createdReport.LoadReportDefinitionFromStream(m);
            }

            return createdReport;
        }

        internal static UserReport CreateNew(IPrivate_UserProfile userProfile,
            SearchResultsList srl)
        {
            UserReport createdReport = Create(userProfile.private_CreateNewUserReport());

            // Builds an unsaved report from a search results list: origin 0, private access,
            // prompts for destination and source, an inner join, and the list's table.
            createdReport.IRReport.ReportOrigin = 0;
            createdReport.DefaultPermissions = AccessType.Private;
            createdReport.Destination = ReportDestination.Prompt;
            createdReport.JoinType = ReportJoinType.Inner;
            createdReport.Source = ReportFilter.Prompt;
            createdReport.Table = srl.Table;
            // The definition is the list view's report blob; a newly constructed MemoryStream
            // starts at position 0, so no seek is needed before the load.
            using (MemoryStream reportStream =
                new MemoryStream((byte[])((IPrivate_ListView)srl.IRListView).private_MakeReportBlob()))
            {
                createdReport.LoadReportDefinitionFromStream(reportStream);
            }

            return createdReport;
        }

        #endregion ~Private constructors and factories~

        #region ~Public properties~

        /// <summary>
        ///   Gets or sets the name of the report.
        /// </summary>
        public string Name
        {
            get
            {
                return GetName();
            }
            set
            {
                // Every setter in this class follows this pattern: the first set of any property
                // snapshots all current values, and then only this one field is changed.
                if (m_clone == null)
                {
                    m_clone = new UserReportClone(this);
                }
                m_clone.name = value;
            }
        }

        /// <summary>
        ///   Gets or sets the description of the report.
        /// </summary>
        public string Description
        {
            get
            {
                return GetDescription();
            }
            set
            {
                if (m_clone == null)
                {
                    m_clone = new UserReportClone(this);
                }
                m_clone.description = value;
            }
        }

        /// <summary>
        ///   Gets or sets the report's table definition.
        /// </summary>
        public Table Table
        {
            get
            {
                return GetTable();
            }
            set
            {
                if (m_clone == null)
                {
                    m_clone = new UserReportClone(this);
                }
                m_clone.baseTable = value;
            }
        }

        /// <summary>
        ///   Gets or sets where the source of the report predicate is found.
        /// </summary>
        /// Specifies the source for the report definition.
        ///
        /// <seealso cref="ReportFilter"/>
        /// <seealso cref="SourceId"/>
        public ReportFilter Source
        {
            get
            {
                return GetSource();
            }
            set
            {
                if (m_clone == null)
                {
                    m_clone = new UserReportClone(this);
                }
                m_clone.source = value;
            }
        }

        /// <summary>
        ///   Gets or sets the report source identifier.
        /// </summary>
        /// This is the ID of the object that is to be used as the source.
        ///
        /// <seealso cref="Source"/>
        public Id SourceId
        {
            get
            {
                return GetSourceId();
            }
            set
            {
                if (m_clone == null)
                {
                    m_clone = new UserReportClone(this);
                }
                m_clone.sourceId = value;
            }
        }

        /// <summary>
        ///   Gets or sets where the report output will be saved.
        /// </summary>
        /// Specifies where the report output will be placed during execution.
        public ReportDestination Destination
        {
            get
            {
                return GetDestination();
            }
            set
            {
                if (m_clone == null)
                {
                    m_clone = new UserReportClone(this);
                }
                m_clone.destination = value;
            }
        }

        /// <summary>
        ///   Gets or sets how the search qualification is to be joined with the
        ///   search qualification defined in the report.
        /// </summary>
        public ReportJoinType JoinType
        {
            get
            {
                return GetJoinType();
            }
            set
            {
                if (m_clone == null)
                {
                    m_clone = new UserReportClone(this);
                }
                m_clone.joinType = value;
            }
        }

        #endregion ~Public properties~

        #region ~Public methods~

        /// <summary>
        ///   Reads report definition from a stream.
        /// </summary>
        /// <param name="source"> The stream from which to read the report
        ///     definition. </param>
        /// This method reads the entire contents of the stream and saves this
        /// to the report definition of the report. It will not set other
        /// properties on the report. You can use it, however, to initialize a
        /// report from a file that's been exported previously.
        ///
        /// <exception cref="ArgumentNullException">
        ///   <paramref name="source"/> is <see langword="null"/>.
        /// </exception>
        /// <exception cref="InvalidOperationException">
        ///   The <see cref="ReportDefinitionType"/> of the report is not
        ///   <see cref="ReportDefinitionType.External"/>.
        /// </exception>
        public void ReadReportDefinition(
            Stream source)
        {
            // The type check comes before the helper's null check, so an internal report throws
            // InvalidOperationException even when the stream is null.
            if (ReportDefinitionType != ReportDefinitionType.External)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    CoreResource.UnsupportedForInternalReports, "ReadReportDefinition"));
            }

            // Goes through the helper, so a report read from a stream throws NotSupportedException
            // here.
            LoadReportDefinitionFromStream(source);
        }

        #endregion ~Public methods~

        #region ~Public read-only properties~

        /// <summary>
        ///   Gets the unique identifier (<see cref="Id"/>) of the user who
        ///   created the report.
        /// </summary>
        public Id CreatedByUserId
        {
            get
            {
                return GetCreatedByUserId();
            }
        }
        #endregion ~Public read-only properties~

        #region ~Internal methods~

        internal void Save(UserProfile profile)
        {
            // Only a report backed by SystemHelper can actually be saved.
            m_helper.Save(profile);
        }

        internal void LoadReportDefinitionFromStream(Stream source)
        {
            m_helper.LoadReportDefinitionFromStream(source);
        }

        public override void WriteReportDefinition(Stream destination)
        {
            // Same restriction as ReadReportDefinition; CreateNew calls
            // WriteReportDefinitionToStream directly and so copies definitions without this check.
            if (ReportDefinitionType != ReportDefinitionType.External)
            {
                throw new InvalidOperationException(String.Format
                (CultureInfo.InvariantCulture, CoreResource.UnsupportedForInternalReports,
                    "WriteReportDefinition"));
            }

            WriteReportDefinitionToStream(destination);
        }

        internal override void WriteReportDefinitionToStream(Stream destination)
        {
            m_helper.WriteReportDefinitionToStream(destination);
        }

        /// <summary>
        /// The only place where the snapshot is discarded. After it, every getter reads the given
        /// COM report again, and a null argument leaves the object with no backing report.
        /// </summary>
        private void Update(IRReport report)
        {
            IRReport = report;
            m_clone = null;
        }

        #endregion ~Internal methods~

        #region ~Report properties~

        /// <summary>
        ///   Gets or sets the default access permissions for the report.
        /// </summary>
        public AccessType DefaultPermissions
        {
            get
            {
                // This getter checks the snapshot itself because this class has no
                // GetDefaultPermissions override.
                if (m_clone != null)
                {
                    return m_clone.accessType;
                }
                else
                {
                    return GetDefaultPermissions();
                }
            }
            set
            {
                if (m_clone == null)
                {
                    m_clone = new UserReportClone(this);
                }
                m_clone.accessType = value;
            }
        }

        #endregion ~Report properties~

        #region ~Additional read-only properties~

        /// <summary>
        ///   Gets the employee name of the last person to edit the report.
        /// </summary>
        public string EditedByEmployeeName
        {
            get
            {
                return GetEditedByEmployeeName();
            }
        }

        /// <summary>
        ///   Gets the employee name of the user who created the report.
        /// </summary>
        public string CreatedByEmployeeName
        {
            get
            {
                return GetCreatedByEmployeeName();
            }
        }
        #endregion ~Additional read-only properties~

        #region ~Base method overrides~

        internal override string GetDescription()
        {
            // Each Get override returns the snapshot value whenever a snapshot exists, even for
            // fields that were never edited, because the snapshot copied them when it was created;
            // the base COM value is read only when no edit is pending.
            if (m_clone != null)
            {
                return m_clone.description;
            }
            else
            {
                return base.GetDescription();
            }
        }

        internal override ReportDestination GetDestination()
        {
            if (m_clone != null)
            {
                return m_clone.destination;
            }
            else
            {
                return base.GetDestination();
            }
        }

        internal override ReportJoinType GetJoinType()
        {
            if (m_clone != null)
            {
                return m_clone.joinType;
            }
            else
            {
                return base.GetJoinType();
            }
        }

        internal override string GetName()
        {
            if (m_clone != null)
            {
                return m_clone.name;
            }
            else
            {
                return base.GetName();
            }
        }

        internal override ReportFilter GetSource()
        {
            if (m_clone != null)
            {
                return m_clone.source;
            }
            else
            {
                return base.GetSource();
            }
        }

        internal override Id GetSourceId()
        {
            if (m_clone != null)
            {
                return m_clone.sourceId;
            }
            else
            {
                return base.GetSourceId();
            }
        }

        internal override Table GetTable()
        {
            // Save reads the table through this override, so a Table assigned before saving is the
            // one whose Id is sent.
            if (m_clone != null)
            {
                return m_clone.baseTable;
            }
            else
            {
                return base.GetTable();
            }
        }
        #endregion ~Base method overrides~
    }
}
