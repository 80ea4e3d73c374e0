namespace DordeLix.Pivotal.Engine.Types.Searches
{
    /// <summary>
    /// Engine class that represents a collection of columns for a results list.
    /// </summary>
    public class UserSearchColumnCollection : SearchColumnCollection, System.Collections.Generic.IEnumerable<UserSearchColumn>
    {
        private IHelper m_helper;

        /// <summary>
        /// Create an empty collection.
        /// </summary>
        private UserSearchColumnCollection()
        {
        }

        /// <summary>
        /// Create a collection from a COM IRResultsListFields.
        /// </summary>
        /// <param name="resultsListFields"></param>
        private UserSearchColumnCollection(global::Pivotal.Interop.Com.IRResultsListFields resultsListFields)
        {
            m_helper = new SystemHelper(resultsListFields);
        }

        /// <summary>
        /// Create a collection from a serialized stream and the system columns.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="systemSearchColumns"></param>
        private UserSearchColumnCollection(global::Pivotal.Private.Core.StreamReaderHelper reader, Types.Searches.SystemSearchColumnCollection systemSearchColumns)
        {
            m_helper = new ProxyHelper(reader, systemSearchColumns);
        }

        /// <summary>
        /// Factory to create a Engine UserSearchColumnCollection from a COM IRResultsListFields.
        /// </summary>
        /// <param name="resultsListFields">The comm object</param>
        /// <returns>The engine object</returns>
        internal static UserSearchColumnCollection Create(global::Pivotal.Interop.Com.IRResultsListFields resultsListFields)
        {
            if (resultsListFields == null)
                return null;
            return new UserSearchColumnCollection(resultsListFields);
        }


        /// <summary>
        /// Factory to create a Engine UserSearchColumnCollection from a StreamReaderHelper and SystemSearchColumnCollection.
        /// </summary>
        /// <param name="reader">Stream</param>
        /// <param name="systemSearchColumns">SystemSearchColumnCollection that gets filled in</param>
        /// <returns></returns>
        internal static UserSearchColumnCollection Create(global::Pivotal.Private.Core.StreamReaderHelper reader,
            Types.Searches.SystemSearchColumnCollection systemSearchColumns)
        {
            // A null reader is allowed here and means the columns keep the system settings; only a
            // missing system column set returns null.
            if (systemSearchColumns == null)
                return null;
            return new UserSearchColumnCollection(reader, systemSearchColumns);
        }

        /// <summary>
        /// Get the underlying COM object
        /// </summary>
        internal global::Pivotal.Interop.Com.IRResultsListFields IRResultsListFields
        {
            get
            {
                return m_helper.IRResultsListFields;
            }
        }

        /// <summary>
        /// Get the number of columns.
        /// </summary>
        public override int Count
        {
            get
            {
                return m_helper.Count;
            }
        }

        /// <summary>
        /// The default indexer.
        /// </summary>
        /// <param name="index">Zero-based index into the collection.</param>
        /// <returns>Returns the column at the given index.</returns>
        public UserSearchColumn this[int index]
        {
            get
            {
                return m_helper[index];
            }
        }


        internal override SearchColumn GetItemByIndex(int index)
        {
            return m_helper[index];
        }

        internal override System.Collections.Generic.IEnumerator<SearchColumn> GetSearchColumnCollectionEnumerator()
        {
            return m_helper.GetSearchColumnCollectionEnumerator();
        }

        internal override void WriteToStream(global::Pivotal.Private.Core.StreamWriterHelper writer)
        {
            m_helper.WriteToStream(writer);
        }

        /// <summary>
        /// Returns a strongly typed UserSearchColumn enumerator.
        /// </summary>
        /// <returns>Enumerator</returns>
        public System.Collections.Generic.IEnumerator<UserSearchColumn> GetEnumerator()
        {
            return m_helper.GetEnumerator();
        }

        /// <summary>
        /// Returns a non-typed enumerator.
        /// </summary>
        /// <returns>Enumerator</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_helper.GetEnumerator();
        }

        #region Nested Classes

        // The System Helper is used in the situation where this object is backed by a Com object owned by the System
        // BusinessObject.
        private class SystemHelper : IHelper
        {
            private global::Pivotal.Interop.Com.IPrivate_ResultsListFields m_resultsListFields;

            internal SystemHelper(global::Pivotal.Interop.Com.IRResultsListFields resultsListFields)
            {
                // The cast to the private interface fails with InvalidCastException if the engine
                // object does not also implement it.
                m_resultsListFields = (global::Pivotal.Interop.Com.IPrivate_ResultsListFields)resultsListFields;
            }

            public global::Pivotal.Interop.Com.IRResultsListFields IRResultsListFields
            {
                get
                {
                    return m_resultsListFields;
                }
            }

            public int Count
            {
                get
                {
                    try
                    {
                        return m_resultsListFields.Count;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }

            public UserSearchColumn this[int index]
            {
                get
                {
                    try
                    {
                        // Engine errors from COM calls are converted to engine exceptions here and
                        // in the other COM wrappers, so callers never see a raw COMException.
                        return UserSearchColumn.Create((global::Pivotal.Interop.Com.IRResultsListField_)m_resultsListFields[index]);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }

            public System.Collections.Generic.IEnumerator<SearchColumn> GetSearchColumnCollectionEnumerator()
            {
                try
                {
                    return new global::Pivotal.Private.Common.GenericWrapperEnumerator
                        <SearchColumn, global::Pivotal.Interop.Com.IRResultsListField_>(
                        new global::Pivotal.Private.Common.GenericWrapperEnumerator
                        <SearchColumn, global::Pivotal.Interop.Com.IRResultsListField_>.CreateDelegate(UserSearchColumn.Create),
                        m_resultsListFields.GetEnumerator());
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                }
            }

            public System.Collections.Generic.IEnumerator<UserSearchColumn> GetEnumerator()
            {
                try
                {
                    return new global::Pivotal.Private.Common.GenericWrapperEnumerator
                        <UserSearchColumn, global::Pivotal.Interop.Com.IRResultsListField_>(
                        new global::Pivotal.Private.Common.GenericWrapperEnumerator
                        <UserSearchColumn, global::Pivotal.Interop.Com.IRResultsListField_>.CreateDelegate(UserSearchColumn.Create),
                        m_resultsListFields.GetEnumerator());
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                }
            }

            /// <summary>
            /// A collection backed by the engine object writes nothing; its columns are not part of
            /// a serialized stream.
            /// </summary>
            public void WriteToStream(global::Pivotal.Private.Core.StreamWriterHelper writer)
            {

            }
        }

        // The Proxy Helper is used in the situation where this object is just a serialized stream of data created by the
        // System BusinessObject.
        private class ProxyHelper : IHelper
        {
            private System.Collections.Generic.List<UserSearchColumn> m_columns;

            internal ProxyHelper(global::Pivotal.Private.Core.StreamReaderHelper reader,
                Types.Searches.SystemSearchColumnCollection systemSearchColumns)
            {
                // Every system column gets an entry first, so the collection always has as many
                // columns as the system list, whatever the stream holds.
                m_columns = new System.Collections.Generic.List<UserSearchColumn>(systemSearchColumns.Count);
                foreach (Types.Searches.SystemSearchColumn item in systemSearchColumns)
                    m_columns.Add(UserSearchColumn.Create(item));
                // With no stream the columns keep the system defaults.
                if (reader != null)
                    UpdateFromStream(reader);
            }

            /// <summary>
            /// Each stream record carries a column id followed by its settings; the id is matched
            /// against the columns taken from the system list, and the record's values overwrite
            /// that column's settings.
            /// </summary>
            private void UpdateFromStream(global::Pivotal.Private.Core.StreamReaderHelper reader)
            {
                int num_columns = reader.ReadInt();
                for (int ix = 0; ix < num_columns; ++ix)
                {
                    //read these elements - even though we don't need some
                    Id column_id = Id.Create(reader.ReadBytes(Id.IdLength));
                    // Returns null when the stream names a column that the system list does not
                    // have.
                    UserSearchColumn column = GetItemById(column_id);
                    if (column == null)
                    {
                        reader.ReadInt();
                        reader.ReadBool();
                        reader.ReadBool();
                        reader.ReadByte();
                        reader.ReadInt();
                        reader.ReadInt();
                        continue;
                    }
                    column.Ordinal = reader.ReadInt();
                    // The flag written from SearchColumnType != 0 is read and not kept.
                    reader.ReadBool();
                    // Read back from the flag that WriteToStream sets when the column type is not
                    // Invisible.
                    column.Default = reader.ReadBool();
                    column.SortType = (Engine.Types.Searches.SortType)reader.ReadByte();
                    column.SortPriority = reader.ReadInt();
                    column.Width = reader.ReadInt();
                }
            }

            private UserSearchColumn GetItemById(Id id)
            {
                foreach (UserSearchColumn column in m_columns)
                {
                    if (column.Id == id)
                        return column;
                }
                return null;
            }

            private int SortByOrdinal(UserSearchColumn column1, UserSearchColumn column2)
            {
                // Never returns 0, so two columns with the same ordinal are ordered arbitrarily,
                // and the result depends on the argument order.
                return (column1.Ordinal < column2.Ordinal) ? -1 : 1;
            }

            public global::Pivotal.Interop.Com.IRResultsListFields IRResultsListFields
            {
                get
                {
                    // Stream-backed collections have no engine object, so this is always null.
                    return null;
                }
            }

            public int Count
            {
                get
                {
                    return m_columns.Count;
                }
            }

            public UserSearchColumn this[int index]
            {
                get
                {
                    // Bounds are checked here so a bad index throws ArgumentOutOfRangeException
                    // naming the parameter.
                    if (index >= 0 && index < m_columns.Count)
                        return m_columns[index];
                    throw new System.ArgumentOutOfRangeException("index");
                }
            }

            public System.Collections.Generic.IEnumerator<SearchColumn> GetSearchColumnCollectionEnumerator()
            {
                return m_columns.GetEnumerator();
            }

            public System.Collections.Generic.IEnumerator<UserSearchColumn> GetEnumerator()
            {
                return m_columns.GetEnumerator();
            }

            /// <summary>
            /// The record layout must stay in step with UpdateFromStream: 8-byte id, ordinal, two
            /// flags, sort type byte, sort priority, width.
            /// </summary>
            public void WriteToStream(global::Pivotal.Private.Core.StreamWriterHelper writer)
            {
                //write out the number of columns
                writer.Write(m_columns.Count);
                // Sorting reorders the collection in place, so after writing, indexing and
                // enumeration follow ordinal order.
                m_columns.Sort(SortByOrdinal);
                foreach (UserSearchColumn column in m_columns)
                {
                    //write out the column information
                    writer.Write(column.Id.ToByteArray());
                    writer.Write(column.Ordinal);
                    writer.Write((column.SearchColumnType != 0));
                    writer.Write((column.SearchColumnType != SearchColumnType.Invisible));
                    writer.Write((byte)column.SortType);
                    writer.Write(column.SortPriority);
                    writer.Write(column.Width);
                }
            }
        }

        private interface IHelper
        {
            global::Pivotal.Interop.Com.IRResultsListFields IRResultsListFields { get; }
            int Count { get; }
            UserSearchColumn this[int index] { get; }
            System.Collections.Generic.IEnumerator<SearchColumn> GetSearchColumnCollectionEnumerator();
            System.Collections.Generic.IEnumerator<UserSearchColumn> GetEnumerator();
            void WriteToStream(global::Pivotal.Private.Core.StreamWriterHelper writer);
        }

        #endregion
    }

    /// <summary>
    /// Engine class for a user SearchDescription.
    /// </summary>
    public sealed class UserSearchDescription : SearchDescription
    {
        /// <summary>
        /// Create an UserSearchDescription without a SearchDescription.
        /// </summary>
        private UserSearchDescription()
        { }

        /// <summary>
        /// Create a UserSearchDescription with a SearchDescription.
        /// </summary>
        /// <param name="searchDescription">Search description.</param>
        private UserSearchDescription(global::Pivotal.Interop.Com.IRSearchDescription searchDescription)
            : base(searchDescription)
        { }

        /// <summary>
        /// Read in a UserSearchDescription from a serialized stream.
        /// </summary>
        /// <param name="reader"></param>
        private UserSearchDescription(global::Pivotal.Private.Core.StreamReaderHelper reader)
            : base(reader)
        { }

        /// <summary>
        /// Create an engine UserSearchDescription from a com PrivateSearchDescription object.
        /// </summary>
        /// <param name="searchDescription">Com object to create engine object from.</param>
        /// <returns>UserSearchDescription containing the com object properties.</returns>
        internal static UserSearchDescription Create(global::Pivotal.Interop.Com.IRSearchDescription searchDescription)
        {
            if (searchDescription == null)
                return null;
            return new UserSearchDescription(searchDescription);
        }

        /// <summary>
        /// Create an engine UserSearchDescription from a StreamReaderHelper.
        /// </summary>
        /// <param name="reader">Stream to deserialize the com object properties from.</param>
        /// <returns>UserSearchDescription containing the com object properties.</returns>
        internal static UserSearchDescription Create(global::Pivotal.Private.Core.StreamReaderHelper reader)
        {
            if (reader == null)
                return null;
            return new UserSearchDescription(reader);
        }

        /// <summary>
        /// Returns true if the SearchDescription is readonly.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return this.GetReadOnly();
            }
        }

        /// <summary>
        /// Returns the Id of the employee that created the SearchDescription.
        /// </summary>
        public Id CreatedByUserId
        {
            get
            {
                return this.GetCreatedByUserId();
            }
        }

        /// <summary>
        /// Returns the name of the employee that created the SearchDescription.
        /// </summary>
        public string CreatedByEmployeeName
        {
            get
            {
                return this.GetCreatedByEmployeeName();
            }
        }

        /// <summary>
        /// Returns the SearchType of the SearchDescription.
        /// </summary>
        public SearchType SearchType
        {
            get
            {
                return this.GetSearchType();
            }
        }
    }

    /// <summary>
    /// Engine class for the collection of user SearchDescriptions.
    /// </summary>
    public class UserSearchDescriptionCollection : System.Collections.Generic.IEnumerable<UserSearchDescription>
    {
        private IHelper m_helper;

        /// <summary>
        /// Create empty UserSearchDescriptionCollection.
        /// </summary>
        private UserSearchDescriptionCollection()
        { }

        /// <summary>
        /// Create UserSearchDescriptionCollection from COM object.
        /// </summary>
        /// <param name="searchDescriptions">COM object to create UserSearchDescriptionCollection from.</param>
        private UserSearchDescriptionCollection(global::Pivotal.Interop.Com.IRSearchDescriptions searchDescriptions)
        {
            m_helper = new SystemHelper(searchDescriptions);
        }

        /// <summary>
        /// Create UserSearchDescriptionCollection from stream.
        /// </summary>
        /// <param name="reader">Reader object to create UserSearchDescriptionCollection from.</param>
        private UserSearchDescriptionCollection(global::Pivotal.Private.Core.StreamReaderHelper reader)
        {
            m_helper = new ProxyHelper(reader);
        }

        /// <summary>
        /// Factory for an UserSearchDescriptionCollection from a COM IRSearchDescriptions object.
        /// </summary>
        /// <param name="searchDescriptions">The COM object to create the UserSearchDescriptionCollection from.</param>
        /// <returns>UserSearchDescriptionCollection from a COM IRSearchDescriptions object.</returns>
        internal static UserSearchDescriptionCollection Create(global::Pivotal.Interop.Com.IRSearchDescriptions searchDescriptions)
        {
            if (searchDescriptions == null)
                return null;
            return new UserSearchDescriptionCollection(searchDescriptions);
        }

        /// <summary>
        /// Create a UserSearchDescriptionCollection from a StreamReaderHelper.
        /// </summary>
        /// <param name="reader">Stream to create UserSearchDescriptionCollection from.</param>
        /// <returns>UserSearchDescriptionCollection containing the stream properties.</returns>
        internal static UserSearchDescriptionCollection Create(global::Pivotal.Private.Core.StreamReaderHelper reader)
        {
            if (reader == null)
                return null;
            return new UserSearchDescriptionCollection(reader);
        }

        internal global::Pivotal.Interop.Com.IRSearchDescriptions IRSearchDescriptions
        {
            get
            {
                return m_helper.IRSearchDescriptions;
            }
        }

        /// <summary>
        /// Returns the number of user SearchDescriptions.
        /// </summary>
        public int Count
        {
            get
            {
                return m_helper.Count;
            }
        }

        /// <summary>
        /// Returns the UserSearchDescription at the specified index.
        /// </summary>
        public UserSearchDescription this[int index]
        {
            get
            {
                return m_helper[index];
            }
        }

        /// <summary>
        /// Returns the UserSearchDescription with the specified Id.
        /// </summary>
        public UserSearchDescription this[Id id]
        {
            get
            {
                return m_helper[id];
            }
        }

        /// <summary>
        /// Returns the UserSearchDescription with the specified name.
        /// </summary>
        public UserSearchDescription this[string name]
        {
            get
            {
                return m_helper[name];
            }
        }

        /// <summary>
        /// Returns a strongly typed enumerator of the UserSearchDescriptions.
        /// </summary>
        /// <returns>Enumerator of UserSearchDescriptions</returns>
        public System.Collections.Generic.IEnumerator<UserSearchDescription> GetEnumerator()
        {
            return m_helper.GetEnumerator();
        }
        /// <summary>
        /// Returns an enumerator of the UserSearchDescriptions.
        /// </summary>
        /// <returns>Enumerator of UserSearchDescriptions</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_helper.GetEnumerator();
        }

        private class SystemHelper : IHelper
        {
            private global::Pivotal.Interop.Com.IRSearchDescriptions m_searchDescriptions;

            internal SystemHelper(global::Pivotal.Interop.Com.IRSearchDescriptions searchDescriptions)
            {
                m_searchDescriptions = searchDescriptions;
            }

            public global::Pivotal.Interop.Com.IRSearchDescriptions IRSearchDescriptions
            {
                get
                {
                    return m_searchDescriptions;
                }
            }

            /// <summary>
            /// Returns the number of user SearchDescriptions.
            /// </summary>
            public int Count
            {
                get
                {
                    try
                    {
                        return m_searchDescriptions.Count;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }

            /// <summary>
            /// Returns the UserSearchDescription at the specified index.
            /// </summary>
            public UserSearchDescription this[int index]
            {
                get
                {
                    try
                    {
                        return UserSearchDescription.Create(m_searchDescriptions[index]);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }

            /// <summary>
            /// Returns the UserSearchDescription with the specified Id.
            /// </summary>
            public UserSearchDescription this[Id id]
            {
                get
                {
                    // The id is converted to a byte array for the engine, so a null id is rejected
                    // before that.
                    if (id == null)
                        throw new System.ArgumentNullException("id");
                    try
                    {
                        return UserSearchDescription.Create(m_searchDescriptions[id.ToByteArray()]);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }

            /// <summary>
            /// Returns the UserSearchDescription with the specified name.
            /// </summary>
            public UserSearchDescription this[string name]
            {
                get
                {
                    // A name that parses as an Id hex string is rejected, so lookups by name never
                    // get mistaken for lookups by id; use the Id indexer instead.
                    if (Id.IsIdHexString(name))
                        throw new System.ArgumentException(global::Pivotal.Core.CoreResource.NameMustBeName, "name");
                    try
                    {
                        return UserSearchDescription.Create(m_searchDescriptions[name]);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }

            /// <summary>
            /// Returns a strongly typed enumerator of the UserSearchDescriptions.
            /// </summary>
            /// <returns>Enumerator of UserSearchDescriptions</returns>
            public System.Collections.Generic.IEnumerator<UserSearchDescription> GetEnumerator()
            {
                try
                {
                    return new global::Pivotal.Private.Common.GenericWrapperEnumerator
                        <UserSearchDescription, global::Pivotal.Interop.Com.IRSearchDescription>
                        (new global::Pivotal.Private.Common.GenericWrapperEnumerator
                        <UserSearchDescription, global::Pivotal.Interop.Com.IRSearchDescription>.CreateDelegate
                        (UserSearchDescription.Create), m_searchDescriptions.GetEnumerator());
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                }
            }
        }

        private class ProxyHelper : IHelper
        {
            private global::Pivotal.Private.Common.PivotalCollection<UserSearchDescription> m_userSearchDescriptions;

            internal ProxyHelper(global::Pivotal.Private.Core.StreamReaderHelper reader)
            {
                // The stream starts with a count followed by that many serialized descriptions.
                int cnt = reader.ReadInt();
                m_userSearchDescriptions = new global::Pivotal.Private.Common.PivotalCollection<UserSearchDescription>(cnt);
                for (int ix = 0; ix < cnt; ++ix)
                {
                    UserSearchDescription item = UserSearchDescription.Create(reader);
                    // Each description is registered under its name and its id so both indexers
                    // can find it.
                    m_userSearchDescriptions.Add(item, item.Name, item.Id);
                }
            }

            public global::Pivotal.Interop.Com.IRSearchDescriptions IRSearchDescriptions
            {
                get
                {
                    // Stream-backed collections have no engine object, so this is always null.
                    return null;
                }
            }

            public int Count
            {
                get
                {
                    return m_userSearchDescriptions.Count;
                }
            }

            public UserSearchDescription this[int index]
            {
                get
                {
                    return m_userSearchDescriptions[index];
                }
            }

            public UserSearchDescription this[Id id]
            {
                get
                {
                    return m_userSearchDescriptions[id];
                }
            }

            public UserSearchDescription this[string name]
            {
                get
                {
                    return m_userSearchDescriptions[name];
                }
            }

            public System.Collections.Generic.IEnumerator<UserSearchDescription> GetEnumerator()
            {
                return m_userSearchDescriptions.GetEnumerator();
            }
        }

        private interface IHelper
        {
            global::Pivotal.Interop.Com.IRSearchDescriptions IRSearchDescriptions { get; }
            int Count { get; }
            UserSearchDescription this[int index] { get; }
            UserSearchDescription this[Id id] { get; }
            UserSearchDescription this[string name] { get; }
            System.Collections.Generic.IEnumerator<UserSearchDescription> GetEnumerator();
        }
    }

    /// <summary>
    /// Engine class over a Search Results List.
    /// </summary>
    public class UserSearchResultsList : Types.Searches.SearchResultsList
    {
        private IHelper m_helper;

        /// <summary>
        /// Create an empty UserSearchResultsList.
        /// </summary>
        private UserSearchResultsList()
        {
        }

        /// <summary>
        /// Create a UserSearchResultsList from a COM IRListView.
        /// </summary>
        /// <param name="listView">Results list.</param>
        private UserSearchResultsList(global::Pivotal.Interop.Com.IRListView listView)
        {
            IRListView = listView;
            m_helper = new SystemHelper(listView);
        }

        /// <summary>
        /// Create a UserSearchResultsList from a serialized stream - user defined.
        /// </summary>
        /// <param name="userProfile"></param>
        /// <param name="reader"></param>
        private UserSearchResultsList(global::Pivotal.Private.Core.StreamReaderHelper reader, DordeLix.Pivotal.Engine.Common.UserProfile userProfile)
        {
            m_helper = new ProxyHelper(reader, userProfile);
        }

        /// <summary>
        /// Create a UserSearchResultsList with a SystemSearchResultsList.
        /// </summary>
        /// <param name="systemSrl">System SRL object to use for this SRL.</param>
        private UserSearchResultsList(Types.Searches.SystemSearchResultsList systemSrl)
        {
            m_helper = new ProxyHelper(systemSrl);
        }

        /// <summary>
        /// Factory to create a Engine UserSearchResultsList from a COM IRListView.
        /// </summary>
        /// <param name="listView"></param>
        /// <returns></returns>
        internal static UserSearchResultsList Create(global::Pivotal.Interop.Com.IRListView listView)
        {
            if (listView == null)
                return null;
            return new UserSearchResultsList(listView);
        }

        /// <summary>
        /// Factory to create a Engine UserSearchResultsList from a stream - always user defined.
        /// </summary>
        /// <param name="userProfile"></param>
        /// <param name="reader"></param>
        /// <returns></returns>
        internal static UserSearchResultsList Create(global::Pivotal.Private.Core.StreamReaderHelper reader, DordeLix.Pivotal.Engine.Common.UserProfile userProfile)
        {
            // Both are needed: the profile resolves the system list named in the stream.
            if ((reader == null) || (userProfile == null))
                return null;
            return new UserSearchResultsList(reader, userProfile);
        }

        /// <summary>
        /// Factory to create an UserSearchResultsList with a SystemSearchResultsList.
        /// </summary>
        /// <param name="systemSrl">System SRL object to use for this SRL.</param>
        /// <returns>UserSearchResultsList containing the com object properties.</returns>
        internal static UserSearchResultsList Create(Types.Searches.SystemSearchResultsList systemSrl)
        {
            if (systemSrl == null)
                return null;
            return new UserSearchResultsList(systemSrl);
        }

        internal override Types.Searches.SearchColumnCollection GetColumns()
        {
            return m_helper.GetColumns();
        }

        internal override Types.Database.Table GetTable()
        {
            return m_helper.Table;
        }
        /// <summary>
        /// Gets/sets the Table of the list.
        /// </summary>
        public Types.Database.Table Table
        {
            get
            {
                return m_helper.Table;
            }
            set
            {
                m_helper.Table = value;
            }
        }

        internal override Id GetId()
        {
            return m_helper.GetId();
        }
        
        internal override string GetName()
        {
            //this should never be called
            throw new System.NotSupportedException();
        }
        /// <summary>
        /// Gets the name of the results list
        /// </summary>
        internal override string GetDisplayName()
        {
            //this should never be called
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Gets/sets the columns of the list.
        /// </summary>
        public UserSearchColumnCollection Columns
        {
            get
            {
                return m_helper.Columns;
            }
            set
            {
                m_helper.Columns = value;
            }
        }

        /// <summary>
        /// Check if results are sorted by full text rank.
        /// </summary>
        public bool SortedByFullTextRank
        {
            get
            {
                return m_helper.SortedByFullTextRank;
            }
            set
            {
                m_helper.SortedByFullTextRank = value;
            }
        }

        /// <summary>
        /// The system SearchResultsList.
        /// </summary>
        public Types.Searches.SystemSearchResultsList SystemSearchResultsList
        {
            get
            {
                return m_helper.SystemSearchResultsList;
            }
        }

        /// <summary>
        /// Saves the SearchResultsList as the default for the table.
        /// </summary>
        /// <param name="table">The table to write the default for</param>
        /// <param name="userProfile">User profile</param>
        internal void Save(Types.Database.Table table, Common.UserProfile userProfile)
        {
            // The list can only become the default for the table it was built on.
            if (table.Id != this.Table.Id)
                throw new System.ArgumentException(global::Pivotal.Core.CoreResource.SRLSearchTableMismatch);
            m_helper.Save(table, userProfile);
        }

        /// <summary>
        /// Saves the SearchResultsList as the default for the search.
        /// </summary>
        /// <param name="search">The search to write the default for</param>
        /// <param name="userProfile">User profile</param>
        internal void Save(Searches.Search search, Common.UserProfile userProfile)
        {
            // The search must be on the same table as this list.
            if (search.Table.Id != this.Table.Id)
                throw new System.ArgumentException(global::Pivotal.Core.CoreResource.SRLSearchTableMismatch);
            m_helper.Save(search, userProfile);
        }

        /// <summary>
        /// Saves the SearchResultsList as the default for the static list.
        /// </summary>
        /// <param name="staticList">The StaticList to write the default for</param>
        /// <param name="userProfile">User profile</param>
        internal void Save(Types.StaticLists.StaticList staticList, Common.UserProfile userProfile)
        {
            //the results list must be for the static list's table
            if (staticList.Table.Id != Table.Id)
                throw new System.ArgumentException(global::Pivotal.Core.CoreResource.SRLStaticListTableMismatch);
            m_helper.Save(staticList, userProfile);
        }

        /// <summary>
        /// Write the SearchResultsList to the stream as a Proxy.
        /// </summary>
        /// <param name="writer">Stream to write to</param>
        internal override void WriteToStream(global::Pivotal.Private.Core.StreamWriterHelper writer)
        {
            m_helper.WriteToStream(writer);
        }

        private class SystemHelper : IHelper
        {
            private global::Pivotal.Interop.Com.IPrivate_ListView m_listView;

            internal SystemHelper(global::Pivotal.Interop.Com.IRListView listView)
            {
                // The private interface is needed for the table, id and save members used below.
                m_listView = (global::Pivotal.Interop.Com.IPrivate_ListView)listView;
            }

            /// <summary>
            /// Get the columns in the ResultsList
            /// </summary>
            /// <returns></returns>
            public Types.Searches.SearchColumnCollection GetColumns()
            {
                try
                {
                    return UserSearchColumnCollection.Create(m_listView.Columns);
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                }
            }

            public Types.Database.Table Table
            {
                get
                {
                    try
                    {
                        return Types.Database.Table.Create(m_listView.BaseSRL.Table);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
                set
                {
                    try
                    {
                        m_listView.private_Table = value != null ? value.IRTable : null;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }

            public Id GetId()
            {
                Id id;
                // A system list view reports the id of its base system list; a user view reports
                // its own list view id.
                if (m_listView.IsSystem)
                {
                    try
                    {
                        id = Id.Create(m_listView.BaseSRL.SearchResultsListId, false);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
                else
                {
                    try
                    {
                        id = Id.Create(m_listView.private_ListViewId, false);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
                return id;
            }

            /// <summary>
            /// Gets/Sets the columns of the ResultsList
            /// </summary>
            /// <returns></returns>
            public UserSearchColumnCollection Columns
            {
                get
                {
                    try
                    {
                        return UserSearchColumnCollection.Create(m_listView.Columns);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
                set
                {
                    try
                    {
                        m_listView.Columns = value != null ? value.IRResultsListFields : null;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }

            public bool SortedByFullTextRank
            {
                get
                {
                    return m_listView.SortByFTSRank;
                }
                set
                {
                    m_listView.SortByFTSRank = value;
                }
            }

            public Types.Searches.SystemSearchResultsList SystemSearchResultsList
            {
                get
                {
                    try
                    {
                        return Types.Searches.SystemSearchResultsList.Create(m_listView.BaseSRL);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }

            /// <summary>
            /// Saves the SearchResultsList as the default for the givencontext.
            /// </summary>
            public void Save(Types.Database.Table table, DordeLix.Pivotal.Engine.Common.UserProfile userProfile)
            {
                // Both ids are cleared before MakeDefault so the engine saves the default for the
                // table alone.
                m_listView.private_SearchId = null;
                m_listView.private_StaticListId = null;
                try
                {
                    m_listView.MakeDefault();
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                }
            }

            /// <summary>
            /// Saves the SearchResultsList as the default for the given context.
            /// </summary>
            public void Save(Searches.Search search, DordeLix.Pivotal.Engine.Common.UserProfile userProfile)
            {
                // The search id is set here; a static list id left from an earlier call is
                // cleared.
                m_listView.private_SearchId = search.Id.ToByteArray();
                m_listView.private_StaticListId = null;
                try
                {
                    m_listView.MakeDefault();
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                }
            }

            /// <summary>
            /// Saves the SearchResultsList as the default for the given context.
            /// </summary>
            public void Save(Types.StaticLists.StaticList staticList, DordeLix.Pivotal.Engine.Common.UserProfile userProfile)
            {
                // The static list id is set here; a search id left from an earlier call is
                // cleared.
                m_listView.private_SearchId = null;
                m_listView.private_StaticListId = staticList.Id.ToByteArray();
                try
                {
                    m_listView.MakeDefault();
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                }
            }

            /// <summary>
            /// Lists backed by an engine object write nothing to the stream.
            /// </summary>
            public void WriteToStream(global::Pivotal.Private.Core.StreamWriterHelper writer)
            {

            }
        }

        private class ProxyHelper : IHelper
        {
            // I am a class that represents a user defined version of a SRL (list view)

            const short LIST_VIEW_VERSION = 1;

            private Id m_id;
            private bool m_sortByFTSRank;
            private bool m_multiSelect;
            private object m_multiSelectValue;
            private DataServices.SortDirection m_multiSelectSort;
            private UserSearchColumnCollection m_columns;
            private Id m_searchId;
            private Id m_staticListId;
            private bool m_partlyInvalid;
            private Types.Searches.SystemSearchResultsList m_baseSystemSrl;
            private Types.Database.Table m_table;
            private bool m_systemDefined;

            /// <summary>
            /// Reads the layout written by WriteToStream. The version check comes first so a stream
            /// in another format fails with InvalidDataException before any field is misread.
            /// </summary>
            internal ProxyHelper(global::Pivotal.Private.Core.StreamReaderHelper reader, DordeLix.Pivotal.Engine.Common.UserProfile userProfile)
            {
                //verify the version of data we are reading
                if (reader.ReadShort() != LIST_VIEW_VERSION)
                    throw new System.IO.InvalidDataException(global::Pivotal.Core.CoreResource.InvalidSerializedVersion);
                //get the information we need for looking up the system srl
                Id system_Srl_Id = Id.Create(reader.ReadBytes(Id.IdLength));

                //get the system srl
                m_baseSystemSrl = userProfile.GetMetaItem<Types.Searches.SystemSearchResultsList>(system_Srl_Id);
                // The table and the starting column set come from the system list resolved here,
                // so the system list id has to be read before everything else that follows it.
                m_table = m_baseSystemSrl.Table;
                //get the remaining information for the user defined list
                m_searchId = Id.Create(reader.ReadBytes(Id.IdLength));
                m_staticListId = Id.Create(reader.ReadBytes(Id.IdLength));
                m_partlyInvalid = reader.ReadBool();
                m_systemDefined = reader.ReadBool();
                // A stream field that is read and dropped; it must still be consumed to keep the
                // position aligned. WriteToStream always writes false in this slot.
                reader.ReadBool();
                m_sortByFTSRank = reader.ReadBool();
                m_multiSelect = reader.ReadBool();
                // The multi-select value and its sort byte are only present in the stream when
                // this flag is true, matching the conditional block in WriteToStream.
                if (m_multiSelect)
                {
                    m_multiSelectValue = reader.ReadAsObject();
                    m_multiSelectSort = (DordeLix.Pivotal.Engine.DataServices.SortDirection)reader.ReadByte();
                }
                // Columns are rebuilt from the system list's columns and then overlaid with the
                // per-column data in the stream, so the column data sits between the flags and the
                // trailing id.
                m_columns = UserSearchColumnCollection.Create(reader, m_baseSystemSrl.Columns);
                m_id = Id.Create(reader.ReadBytes(Id.IdLength));
            }

            /// <summary>
            /// Create a UserSearchResultsList with a SystemSearchResultsList.
            /// </summary>
            /// <param name="systemSrl">System SRL object to use for this SRL.</param>
            internal ProxyHelper(Types.Searches.SystemSearchResultsList systemSrl)
            {
                // Starts a user list as a copy of the system list: flagged as system defined, so
                // GetId returns the system list's id until Save succeeds.
                m_baseSystemSrl = systemSrl;
                m_table = systemSrl.Table;
                m_sortByFTSRank = true;
                m_partlyInvalid = false;
                m_systemDefined = true;
                // A null reader makes the column collection take the system columns as they are,
                // with no stream overlay.
                m_columns = UserSearchColumnCollection.Create(null, m_baseSystemSrl.Columns);
            }

            /// <summary>
            /// Saves the current user defined SearchResultsList to the database using the current context.
            /// </summary>
            private void Save(DordeLix.Pivotal.Engine.Common.UserProfile userProfile)
            {
                //serialize the SearchResultsList
                System.Byte[] serialized_list;
                // The whole list is serialized with its current search and static list ids, which
                // the public Save overloads set just before calling this.
                using (global::Pivotal.Private.Core.StreamWriterHelper writer = new global::Pivotal.Private.Core.StreamWriterHelper())
                {
                    WriteToStream(writer);
                    serialized_list = (System.Byte[])writer.ToArray(false);
                }

                //send the shipment to the server to get persisted
                object[] arguments = new object[] { serialized_list };
                // A single flag per argument, matching the single argument array.
                bool[] var_args = new bool[] { false };
                using (global::Pivotal.Private.Core.StreamReaderHelper reader = new global::Pivotal.Private.Core.StreamReaderHelper(
                    userProfile.SystemProxyHelper.CallServerMethod(false, userProfile, "SaveListViewAsDefault", arguments, var_args) as byte[]))
                {
                    // The server replies with the id it stored the list under; the reply is read
                    // as an 8-byte id, which becomes this list's id from now on.
                    m_id = Id.Create(reader.ReadBytes(Id.IdLength));
                    m_partlyInvalid = false;
                }
                // Only reached when the server call returned without throwing, so a failed save
                // leaves the list still reporting as system defined.
                m_systemDefined = false;
            }

            /// <summary>
            /// Serializes the shipment and it's dependent object branches to a stream.
            /// </summary>
            public void WriteToStream(global::Pivotal.Private.Core.StreamWriterHelper writer)
            {
                //add the class version for ReadFromStream
                writer.Write(LIST_VIEW_VERSION);
                // serialize the system srl id
                writer.Write(m_baseSystemSrl.Id.ToByteArray());
                //write out the remaining information
                writer.Write(m_searchId == null ? new byte[8] : m_searchId.ToByteArray());
                // A null id is written as 8 zero bytes so the fixed 8-byte slot is always present
                // for the reader.
                writer.Write(m_staticListId == null ? new byte[8] : m_staticListId.ToByteArray());
                writer.Write(m_partlyInvalid);
                // This slot is read back as m_systemDefined. Writing false means a list loaded
                // from this stream is treated as user defined, so GetId returns the stored id
                // rather than the system list's id.
                writer.Write(false);
                writer.Write(false);
                writer.Write(m_sortByFTSRank);
                writer.Write(m_multiSelect);
                if (m_multiSelect)
                {
                    writer.WriteAsVariant(m_multiSelectValue, false);
                    writer.Write((byte)m_multiSelectSort);
                }
                m_columns.WriteToStream(writer);
                // Lists that have never been saved have no id yet; the 8-byte slot is still
                // written so the layout stays fixed.
                writer.Write(m_id == null ? new byte[8] : m_id.ToByteArray());
            }

            public Types.Searches.SearchColumnCollection GetColumns()
            {
                return m_columns;
            }

            public Types.Database.Table Table
            {
                get
                {
                    return m_table;
                }
                set
                {
                    m_table = value;
                }
            }

            public Id GetId()
            {
                // A list that is still system defined has no id of its own yet and reports the
                // system list's id instead.
                return m_systemDefined ? m_baseSystemSrl.Id : m_id;
            }

            /// <summary>
            /// Gets/sets the columns of the list.
            /// </summary>
            public UserSearchColumnCollection Columns
            {
                get
                {
                    return m_columns;
                }
                set
                {
                    m_columns = value;
                }
            }

            /// <summary>
            /// Check if results are sorted by full text rank.
            /// </summary>
            public bool SortedByFullTextRank
            {
                get
                {
                    return m_sortByFTSRank;
                }
                set
                {
                    m_sortByFTSRank = value;
                }
            }

            /// <summary>
            /// The system SearchResultsList.
            /// </summary>
            public Types.Searches.SystemSearchResultsList SystemSearchResultsList
            {
                get
                {
                    return m_baseSystemSrl;
                }
            }

            /// <summary>
            /// Saves the SearchResultsList as the default for the table.
            /// </summary>
            /// <param name="table">The table to write the default for</param>
            /// <param name="userProfile">User profile</param>
            public void Save(Types.Database.Table table, DordeLix.Pivotal.Engine.Common.UserProfile userProfile)
            {
                // Clearing both ids makes the saved default apply to the whole table rather than
                // to a search or static list.
                m_searchId = null;
                m_staticListId = null;
                Save(userProfile);
            }

            /// <summary>
            /// Saves the SearchResultsList as the default for the search.
            /// </summary>
            /// <param name="search">The search to write the default for</param>
            /// <param name="userProfile">User profile</param>
            public void Save(Searches.Search search, DordeLix.Pivotal.Engine.Common.UserProfile userProfile)
            {
                // Exactly one context id is set per save; the other is cleared so a list saved
                // before for a static list is not also tied to it now.
                m_searchId = search.Id;
                m_staticListId = null;
                Save(userProfile);
            }

            /// <summary>
            /// Saves the SearchResultsList as the default for the static list.
            /// </summary>
            /// <param name="staticList">The StaticList to write the default for</param>
            /// <param name="userProfile">User profile</param>
            public void Save(Types.StaticLists.StaticList staticList, DordeLix.Pivotal.Engine.Common.UserProfile userProfile)
            {
                m_searchId = null;
                m_staticListId = staticList.Id;
                Save(userProfile);
            }
        }

        private interface IHelper
        {
            Types.Searches.SearchColumnCollection GetColumns();
            Types.Database.Table Table { get; set; }
            Id GetId();
            UserSearchColumnCollection Columns { get; set; }
            bool SortedByFullTextRank { get; set; }
            Types.Searches.SystemSearchResultsList SystemSearchResultsList { get; }
            void Save(Types.Database.Table table, DordeLix.Pivotal.Engine.Common.UserProfile userProfile);
            void Save(Searches.Search search, DordeLix.Pivotal.Engine.Common.UserProfile userProfile);
            void Save(Types.StaticLists.StaticList staticList, DordeLix.Pivotal.Engine.Common.UserProfile userProfile);
            void WriteToStream(global::Pivotal.Private.Core.StreamWriterHelper writer);
        }
    }
}
namespace DordeLix.Pivotal.Engine.Types.MailMerges
{
    /// <summary>
    /// Mail merge options whose only added setting is the output format.
    /// </summary>
    public class BinaryDocumentMailMergeOptions : MailMergeOptions
    {
        public BinaryDocumentMailMergeOptions()
        {
        }
        public MailMergeOutputFormat OutputFormat { get; set; }
    }
}
