using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Types.Database;
using Pivotal.Core;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;

namespace DordeLix.Pivotal.Engine.Types.Reports {
    /// <summary>
    /// Represents methods and properties shared by <see cref="UserReportDescription"/> and <see cref="SystemReport"/> objects.
    /// </summary>
    public abstract class Report : IMetadataItem {
        /// <summary>
        /// Null until either the stream constructor or the IRReport setter runs; a Report built
        /// with the parameterless constructor throws NullReferenceException on any member until
        /// IRReport is set.
        /// </summary>
        private IHelper m_helper;

        /// <summary>
        /// Initializes a new instance of the <see cref="Report" /> class.
        /// </summary>
        internal Report() {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Report" /> class using the specified deserialization stream
        /// and user.
        /// </summary>
        internal Report(StreamReaderHelper reader, UserProfile userProfile) {
            // Reading starts at the current position of the reader, so this report's fields must
            // come next in the stream.
            m_helper = new ProxyHelper(reader, userProfile);
        }

        /// <summary>
        /// Gets or sets the underlying COM object that this object represents. If this object does not represent a COM object, then this property is <c>null</c>.
        /// </summary>
        internal IRReport IRReport {
            get { return m_helper.IRReport; }
            // Each assignment makes a new SystemHelper, dropping any stream-based data held
            // before.
            set { m_helper = new SystemHelper(value); }
        }

        internal Id GetCreatedByUserId() {
            return m_helper.CreatedByUserId;
        }

        internal string GetEditedByEmployeeName() {
            return m_helper.EditedByEmployeeName;
        }
        internal string GetCreatedByEmployeeName() {
            return m_helper.CreatedByEmployeeName;
        }

        internal AccessType GetDefaultPermissions() {
            return m_helper.DefaultPermissions;
        }

        /// <summary>
        /// Gets the ID of this metadata item.
        /// </summary>
        public Id Id {
            get {
                return m_helper.Id;
            }
        }

        /// <summary>
        /// Gets the name of this metadata item.
        /// </summary>
        public string Name {
            get {
                // Name, Table, SourceId, Destination and Description go through virtual getters so
                // subclasses can override them; Source, DisplayName and JoinType read the helper
                // directly and cannot be overridden this way.
                return GetName();
            }
        }

        /// <summary>
        /// Gets the table that this report was developed for.
        /// </summary>
        public Table Table {
            get {
                return GetTable();
            }
        }

        /// <summary>
        /// For a Pivotal Report this identifies the initial row of data for this report.
        /// AllRows - each row in the table is printed.
        /// QueryResult - only rows returned by the query are printed.
        /// SingleRow - only the current record is printed.
        /// StaticList - only recs in the static list are printed.
        /// Prompt - user is prompted to enter one or more IDs.
        /// Search - user enters a search and all matching rows as if QueryResult.
        /// </summary>
        public ReportFilter Source {
            get {
                return m_helper.Source;
            }
        }

        /// <summary>
        /// Gets the specific ID of the record from which this report will be generated.
        /// </summary>
        public Id SourceId {
            get {
                return GetSourceId();
            }
        }

        /// <summary>
        /// Specifies where report output should go.
        /// </summary>
        public ReportDestination Destination {
            get {
                return GetDestination();
            }
        }

        /// <summary>
        /// Gets the value of the name of the report.
        /// This name is displayed in lists in the reports portion of the Explorer.
        /// </summary>
        public string DisplayName {
            get {
                return m_helper.DisplayName;
            }
        }

        /// <summary>
        /// Gets the value of a user-supplied comment field used to describe the usage and format of this report.
        /// </summary>
        public string Description {
            get {
                return GetDescription();
            }
        }

        /// <summary>
        /// Gets the report definition join type specifying the way in which the report tables are joined.
        /// </summary>
        public ReportJoinType JoinType {
            get {
                return m_helper.JoinType;
            }
        }
        
        /// <summary>
        /// Gets the type of report.
        /// </summary>
        public ReportDefinitionType ReportDefinitionType {
            get {
                return m_helper.ReportDefinitionType;
            }
        }

        /// <summary>
        /// Gets the report parameters.
        /// </summary>
        public ReportParameterCollection ReportParameters {
            get {
                return m_helper.ReportParameters;
            }
        }

        /// <summary>
        /// Gets the detailed selection criteria.
        /// </summary>
        public string SelectionCriteriaDetailString {
            get {
                return m_helper.SelectionCriteriaDetailString;
            }
        }

        /// <summary>
        /// Returns the selection criteria string for the display in the report. If the filter type is other
        /// then Search, then record selection has no impact and one of the dictionary strings is returned.
        /// </summary>
        /// <param name="filterType">Represents for which filter type you would like to find the description</param>
        /// <param name="filterId">represent the Id of the static list, record class, or record</param>
        /// <returns>the selection criteria description for the specified filter.</returns>
        public string GetSelectionCriteriaDescription(ReportFilter filterType, Id filterId) {
            // A null Id is refused here because the system helper converts it to a byte array
            // before the COM call.
            if (filterId == null) {
                throw new ArgumentNullException("filterId");
            }

            return m_helper.GetSelectionCriteriaDescription(filterType, filterId);
        }

        /// <summary>
        /// This method writes the report database to the stream.
        /// If the stream is not correct this method will throw an error from the OS.
        /// </summary>
        public virtual void WriteReportDefinition(Stream destination) {
            // Only external definitions can be written; internal reports throw
            // InvalidOperationException before the helper is reached, so a remoted report of
            // either type also fails, with a different exception for each.
            if (ReportDefinitionType == ReportDefinitionType.External) {
                WriteReportDefinitionToStream(destination);
            }
            else {
                // STYLECOP: STARTERRORLINE
                throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnsupportedForInternalReports, "WriteReportDefinition"));
                // STYLECOP: ENDERRORLINE
            }
        }

        internal virtual void WriteReportDefinitionToStream(Stream destination) {
            m_helper.WriteReportDefinitionToStream(destination);
        }

        /// <summary>
        /// Gets the value of a user-supplied comment field.
        /// </summary>
        internal virtual string GetDescription() {
            return m_helper.Description;
        }

        /// <summary>
        /// Specifies where report output should go.
        /// The report destination parameter only applies when running on the RPT-Win platform.
        /// </summary>
        internal virtual ReportDestination GetDestination() {
            return m_helper.Destination;
        }

        /// <summary>
        /// Specifies the nature of the join of tables within a report.
        /// </summary>
        internal virtual ReportJoinType GetJoinType() {
            return m_helper.JoinType;
        }

        /// <summary>
        /// Gets the value of the name of the report.
        /// This name is displayed in lists in the reports portion of the Explorer.
        /// </summary>
        internal virtual string GetName() {
            return m_helper.Name;
        }

        /// <summary>
        /// For a Pivotal Report and a Crystal Report this identifies the initial row of data for the report.
        /// AllRows - If the the selected table is the current table, then each row in the table is returned.
        ///     If the selected table is not the current table, then every row in the current table that
        ///     relates to the selected table's row is returned. 
        /// QueryResult - As <see cref="ReportFilter.AllRows"/> but run through a query.
        /// SingleRow - As <see cref="ReportFilter.QueryResult"/> but only works if the current table is selected.
        /// StaticList - Rows that are in a static list.
        /// Prompt - User is prompted to enter one or more Ids.
        ///     This filter type will always return data.
        /// Search - User is prompted to enter a search. This is equal to <see cref="ReportFilter.QueryResult"/> once search parameters are entered.
        /// </summary>
        internal virtual ReportFilter GetSource() {
            return m_helper.Source;
        }

        /// <summary>
        /// Gets the specific ID of the record from which this report will be generated.
        /// A table name is passed when this report should be generated off of all records in this table.
        /// Two examples of specific IDs are a list ID if the Source is <see cref="ReportFilter.StaticList"/> or
        /// a query ID if the source parameter is <see cref="ReportFilter.QueryResult"/>.
        /// Should be the null (empty) string if the specific ID is unknown or not applicable to the particular Source.
        /// If the specific ID is not specified and the report will print only one record, then the last
        /// record printed will default to being the source.
        /// </summary>
        internal virtual Id GetSourceId() {
            return m_helper.SourceId;
        }

        /// <summary>
        /// Gets the table that this report was developed for.
        /// Each report has one table associated with it.
        /// </summary>
        internal virtual Table GetTable() {
            return m_helper.Table;
        }

        /// <summary>
        /// Performs this class's operations as implemented by the Pivotal System.
        /// </summary>
        private class SystemHelper : IHelper {
            /// <summary>
            /// Initializes a new instance of the <see cref="SystemHelper"/> class.
            /// </summary>
            internal SystemHelper(IRReport report) {
                m_report = (IPrivate_Report)report; // fast cast
            }

            /// <summary>
            /// Converts a <see cref="ReportFilter"/> to its encoded string.
            /// </summary>
            private static string EncodeFilter(ReportFilter filter) {
                // An unknown filter value yields an empty string, which is passed to COM
                // unchanged.
                string filterCode = "";
                switch (filter) {
                    // These letters must match the ones decoded in Source below; for example
                    // StaticList is sent as "S" and read back as StaticList.
                    case ReportFilter.Prompt: filterCode = "A"; break;
                    case ReportFilter.AllRows: filterCode = "E"; break;
                    case ReportFilter.SingleRow: filterCode = "I"; break;
                    case ReportFilter.QueryResult: filterCode = "Q"; break;
                    case ReportFilter.Search: filterCode = "R"; break;
                    case ReportFilter.StaticList: filterCode = "S"; break;
                }
                return filterCode;
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public IRReport IRReport {
                get {
                    // m_report is null only if the value given to the IRReport setter was null;
                    // this getter throws then, while members that use m_report directly fail with
                    // NullReferenceException.
                    if (m_report == null) {
                        // STYLECOP: STARTERRORLINE
                        throw new EngineException(CoreResource.StaleObjectInvocation, unchecked((int)0x8004C04E));
                        // STYLECOP: ENDERRORLINE
                    }
                    return m_report;
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public Id CreatedByUserId {
                get {
                    try {
                        return Id.Create(m_report.private_CreatedByUserId);
                    }
                    catch (COMException e) {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public string EditedByEmployeeName {
                get {
                    try {
                        return ((IPrivate_Report)IRReport).private_EditedByEmployeeName;
                    }
                    catch (COMException e) {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }
            public string CreatedByEmployeeName {
                get {
                    try {
                        return ((IPrivate_Report)IRReport).private_CreatedByEmployeeName;
                    }
                    catch (COMException e) {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public AccessType DefaultPermissions {
                get {
                    try {
                        return (AccessType)m_report.private_AccessType;
                    }
                    catch (COMException e) {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public Id Id {
                get {
                    try {
                        // The false argument is passed to Id.Create together with the COM ID;
                        // SourceId passes it the same way.
                        return Id.Create(m_report.GetId(), false);
                    } catch (COMException e) {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public string Name {
                get {
                    try {
                        return m_report.GetTitle();
                    }
                    catch (COMException e) {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public Table Table {
                get {
                    try {
                        return Table.Create(m_report.private_Table);
                    }
                    catch (COMException e) {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public ReportFilter Source {
                get {
                    try {
                        string source = m_report.GetSource();
                        // Any code other than the six known letters throws
                        // InvalidOperationException, so adding a new filter in COM needs a new
                        // case here and in EncodeFilter.
                        switch (source) {
                            case "E":
                                return ReportFilter.AllRows;
                            case "Q":
                                return ReportFilter.QueryResult;
                            case "S":
                                return ReportFilter.StaticList;
                            case "A":
                                return ReportFilter.Prompt;
                            case "I":
                                return ReportFilter.SingleRow;
                            case "R":
                                return ReportFilter.Search;
                            default:
                                // STYLECOP: STARTERRORLINE
                                throw new InvalidOperationException();
                                // STYLECOP: ENDERRORLINE
                        }
                    }
                    catch (COMException e) {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public Id SourceId {
                get {
                    try {
                        return Id.Create(m_report.GetRecordId(), false);
                    }
                    catch (COMException e) {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public ReportDestination Destination {
                get {
                    try {
                        string destination = m_report.GetDestination();
                        // Only four destination codes are understood; any other value throws
                        // InvalidOperationException.
                        switch (destination) {
                            case "A":
                                return ReportDestination.Prompt;
                            case "W":
                                return ReportDestination.Window;
                            case "D":
                                return ReportDestination.DefaultPrinter;
                            case "P":
                                return ReportDestination.Printer;
                            default:
                                // STYLECOP: STARTERRORLINE
                                throw new InvalidOperationException();
                                // STYLECOP: ENDERRORLINE
                        }
                    }
                    catch (COMException e) {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public string DisplayName {
                get {
                    try {
                        return ((IPrivate_Report)IRReport).GetDisplayName();
                    }
                    catch (COMException e) {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public string Description {
                get {
                    try {
                        return m_report.GetDescription();
                    }
                    catch (COMException e) {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public ReportJoinType JoinType {
                get {
                    try {
                        string joinType = m_report.GetJoinType();
                        // Join type is "I" for inner or "O" for outer; anything else throws
                        // InvalidOperationException.
                        switch (joinType) {
                            case "I":
                                return ReportJoinType.Inner;
                            case "O":
                                return ReportJoinType.Outer;
                            default:
                                // STYLECOP: STARTERRORLINE
                                throw new InvalidOperationException();
                                // STYLECOP: ENDERRORLINE
                        }
                    }
                    catch (COMException e) {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public ReportDefinitionType ReportDefinitionType {
                get {
                    try {
                        // Every origin except ExternalReport is reported as Internal.
                        return m_report.ReportOrigin == global::Pivotal.Metadata.Database.ReportOrigin.ExternalReport
                            ? ReportDefinitionType.External
                            : ReportDefinitionType.Internal;
                    }
                    catch (COMException e) {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public ReportParameterCollection ReportParameters {
                get {
                    try {
                        // The parameters come from the COM object's CrystalParameters property.
                        return ReportParameterCollection.Create(m_report.CrystalParameters);
                    }
                    catch (COMException e) {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public string SelectionCriteriaDetailString {
                get {
                    try {
                        return m_report.GetSelectionCriteriaDetailString();
                    }
                    catch (COMException e) {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public string GetSelectionCriteriaDescription(ReportFilter filterType, Id filterId) {
                try {
                    return m_report.GetSelectionCriteriaString(EncodeFilter(filterType), filterId.ToByteArray());
                }
                catch (COMException e) {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public void WriteReportDefinitionToStream(Stream destination) {
                // The null check runs before the COM bytes are fetched, so a missing destination
                // fails before any COM call.
                if (destination == null) {
                    // STYLECOP: STARTERRORLINE
                    throw new ArgumentNullException("destination");
                    // STYLECOP: ENDERRORLINE
                }

                // The whole definition is copied out of COM as one byte array and written in a
                // single call; the stream is neither flushed nor closed here.
                var definition = (byte[])((IPrivate_Report)IRReport).private_ReportDefinitionBytes;
                destination.Write(definition, 0, definition.Length);
            }

            private IPrivate_Report m_report;
        }

        /// <summary>
        /// Performs this class's operations through remoting.
        /// </summary>
        private class ProxyHelper : IHelper {
            /// <summary>
            /// Initializes a new instance of the <see cref="ProxyHelper"/> class using the specified deserialization stream
            /// and user.
            /// </summary>
            internal ProxyHelper(StreamReaderHelper reader, UserProfile userProfile) {
                // The read order here is the stream format: three 8-byte IDs, name, four ints, an
                // 8-byte ID, the definition-type int, two strings, parameters, then two names.
                // Changing the order or a field size misreads every field after it.
                m_id = Id.Create(reader.ReadBytes(Id.IdLength));
                // The table is looked up in the user's metadata from its 8-byte ID instead of
                // being read from the stream.
                m_table = userProfile.GetMetaItem<Table>(Id.Create(reader.ReadBytes(Id.IdLength)));
                m_sourceId = Id.Create(reader.ReadBytes(Id.IdLength));
                m_name = reader.ReadAsCRString();
                // The enum ints are cast without range checks, so an unknown value in the stream
                // becomes an undefined enum value rather than an error.
                m_destination = (ReportDestination)reader.ReadInt();
                m_source = (ReportFilter)reader.ReadInt();
                m_joinType = (ReportJoinType)reader.ReadInt();
                m_accessType = (AccessType)reader.ReadInt();
                m_createdByUserId = Id.Create(reader.ReadBytes(Id.IdLength));
                // Only the value 1 means External; every other int, including 0, reads as
                // Internal.
                m_reportDefinitionType = (reader.ReadInt()) == 1
                    ? ReportDefinitionType.External
                    : ReportDefinitionType.Internal;
                m_displayName = reader.ReadAsCRString();
                m_description = reader.ReadAsCRString();
                // The parameter collection reads its own section from the same reader, so it must
                // consume exactly its bytes before the two names that follow.
                m_reportParameters = ReportParameterCollection.Create(reader);
                m_createdByEmployeeName = reader.ReadAsCRString(); ;
                m_editedByEmployeeName = reader.ReadAsCRString(); ;
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public IRReport IRReport {
                // A remoted report has no COM object, so this is always null.
                get { return null; }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public Id CreatedByUserId {
                get {
                    return m_createdByUserId;
                }
            }

            public string EditedByEmployeeName {
                get {
                    return m_editedByEmployeeName;
                }
            }

            public string CreatedByEmployeeName {
                get {
                    return m_createdByEmployeeName;
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public AccessType DefaultPermissions {
                get {
                    return m_accessType;
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public Id Id {
                get {
                    return m_id;
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public string Name {
                get {
                    return m_name;
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public Table Table {
                get {
                    return m_table;
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public ReportFilter Source {
                get {
                    return m_source;
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public Id SourceId {
                get {
                    return m_sourceId;
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public ReportDestination Destination {
                get {
                    return m_destination;
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public string DisplayName {
                get {
                    return m_displayName;
                }
            }

            public string Description {
                get {
                    return m_description;
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public ReportJoinType JoinType {
                get {
                    return m_joinType;
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public ReportDefinitionType ReportDefinitionType {
                get {
                    return m_reportDefinitionType;
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public ReportParameterCollection ReportParameters {
                get {
                    return m_reportParameters;
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public string SelectionCriteriaDetailString {
                // A remoted report carries no selection criteria; this getter and the two methods
                // below always throw NotSupportedException.
                get {
                    // STYLECOP: STARTERRORLINE
                    throw new NotSupportedException();
                    // STYLECOP: ENDERRORLINE
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public string GetSelectionCriteriaDescription(ReportFilter filterType, Id filterId) {
                // STYLECOP: STARTERRORLINE
                throw new NotSupportedException();
                // STYLECOP: ENDERRORLINE
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public void WriteReportDefinitionToStream(Stream destination) {
                // STYLECOP: STARTERRORLINE
                throw new NotSupportedException();
                // STYLECOP: ENDERRORLINE
            }

            private Id m_id;
            private Table m_table;
            private ReportFilter m_source;
            private Id m_sourceId;
            private string m_name;
            private ReportDestination m_destination;
            private ReportJoinType m_joinType;
            private AccessType m_accessType;
            private Id m_createdByUserId;
            private ReportDefinitionType m_reportDefinitionType;
            private string m_displayName;
            private string m_description;
            private ReportParameterCollection m_reportParameters;
            private string m_createdByEmployeeName;
            private string m_editedByEmployeeName;
        }

        /// <summary>
        /// Represents methods provided by a <see cref="Report"/> object that must be
        /// performed differently depending on whether the function is run by itself or through remoting.
        /// </summary>
        private interface IHelper {
            /// <summary>
            /// Gets the underlying COM object that this object represents. If this object does not represent a COM object, then this property is <c>null</c>.
            /// </summary>
            IRReport IRReport { get; }

            /// <summary>
            /// Gets the ID of the user who created this report.
            /// </summary>
            Id CreatedByUserId { get; }

            string EditedByEmployeeName { get; }
            string CreatedByEmployeeName { get; }

            /// <summary>
            /// Gets the default access security flag. Individual users may override the AccessType setting.
            /// </summary>
            AccessType DefaultPermissions { get; }

            /// <summary>
            /// Gets the ID of this metadata item.
            /// </summary>
            Id Id { get; }

            /// <summary>
            /// Gets the name of this metadata item.
            /// </summary>
            string Name { get; }

            /// <summary>
            /// Gets the table with which this metadata item is associated.
            /// </summary>
            Table Table { get; }

            /// <summary>
            /// Gets the ReportFilter on the report.
            /// </summary>
            ReportFilter Source { get; }

            /// <summary>
            /// Gets the source id on the report.
            /// </summary>
            Id SourceId { get; }

            /// <summary>
            /// Gets the destination.
            /// </summary>
            ReportDestination Destination { get; }

            /// <summary>
            /// Gets the display name.
            /// </summary>
            string DisplayName { get; }

            /// <summary>
            /// Gets the description.
            /// </summary>
            string Description { get; }

            /// <summary>
            /// Gets the report join type.
            /// </summary>
            ReportJoinType JoinType { get; }

            /// <summary>
            /// Gets the report definition type.
            /// </summary>
            ReportDefinitionType ReportDefinitionType { get; }

            /// <summary>
            /// Gets the param collection of the report.
            /// </summary>
            ReportParameterCollection ReportParameters { get; }

            /// <summary>
            /// Gets the selection criteria detail string.
            /// </summary>
            string SelectionCriteriaDetailString { get; }

            /// <summary>
            /// Gets the selected criteria description.
            /// </summary>
            string GetSelectionCriteriaDescription(ReportFilter filterType, Id filterId);

            /// <summary>
            /// This method writes the report database to the stream.
            /// If the stream is not correct this method will throw an error from the OS.
            /// </summary>
            void WriteReportDefinitionToStream(Stream destination);
        }
    }
}
