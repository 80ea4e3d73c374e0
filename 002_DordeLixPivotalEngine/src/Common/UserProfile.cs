/*
 * Gives one signed-in user a single object for identity values and for metadata lookup, creation,
 * saving and deletion. Every public member checks its arguments, opens a MiddleTier profiler scope
 * where it does so, and hands the work to a private IHelper. That helper is either a SystemHelper
 * over a live COM user-security object or a ProxyHelper that reads the profile once from a stream
 * and then calls a SystemProxyHelper for each item. Both helpers dispatch on the full name of the
 * generic type arguments or of the item's runtime type. A type with no case goes to the two
 * delegates given at creation, which are called with LoginTypeIndex and this profile, or to a
 * reflection lookup of IMetaCollectionForMetaItem and IMetaItemForMetaItem. The ProxyHelper keeps
 * table, data template and formula tracker caches, each guarded by its own ReaderWriterLockSlim.
 */
using System;
using System.Runtime.InteropServices;
using Pivotal.Interop.Com;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Diagnostics;
using DordeLix.Pivotal.Engine.ServerProxy;
using DordeLix.Pivotal.Engine.Types;
using DordeLix.Pivotal.Engine.Types.ClientFiles;
using DordeLix.Pivotal.Engine.Types.DataTemplates;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Types.EmailManagement;
using DordeLix.Pivotal.Engine.Types.Formulas;
using DordeLix.Pivotal.Engine.Types.Legacy;
using DordeLix.Pivotal.Engine.Types.Localization;
using DordeLix.Pivotal.Engine.Types.MailMerges;
using DordeLix.Pivotal.Engine.Types.Reports;
using DordeLix.Pivotal.Engine.Types.Searches;
using DordeLix.Pivotal.Engine.Types.Security;
using DordeLix.Pivotal.Engine.Types.ServerTasks;
using DordeLix.Pivotal.Engine.Types.StaticLists;
using System.Linq;
using System.Data;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using Pivotal.Core;
using Pivotal.Private.Client;
using Pivotal.Private.Common;
using Pivotal.Private.Core;


namespace DordeLix.Pivotal.Engine.Common
{
    /// <summary>
    /// Represents the user in the system.
    /// It encapsulates all the information about the user, including login, user rights, permissions, etc.
    /// </summary>
    public class UserProfile
    {
        #region fields

        /// <summary>
        /// The backend every member delegates to. A constructor sets it once to a SystemHelper or a
        /// ProxyHelper and nothing reassigns it, so that choice fixes where each identity value and
        /// metadata item comes from for the life of the profile.
        /// </summary>
        private IHelper m_helper;
        /// <summary>
        /// Fallback lookup keyed by the collection type. GetMetadataCollection calls it with the
        /// type, this profile's LoginTypeIndex and the profile itself whenever a helper meets a
        /// collection type it has no case for.
        /// </summary>
        private GetMetaCollectionDelegate m_getMetaCollection;
        /// <summary>
        /// Fallback lookup keyed by the metadata item type rather than the collection type.
        /// GetMetadataItem, GetMetadataCollectionByMetadataType, GetMetaCollectionType and every
        /// settings fallback use it.
        /// </summary>
        private GetMetaCollectionDelegate m_getMetaCollectionByMetaType;
        /// <summary>
        /// Profiler behind the ProfilerService property. The public metadata methods open a
        /// MiddleTier work-type scope on it around each helper call.
        /// </summary>
        private ProfilerService m_profilerService;

        #endregion

        #region ctors

        /// <summary>
        /// Leaves every field null. It is private and nothing in this class calls it, so profiles
        /// used here come from the two Create factories.
        /// </summary>
        private UserProfile()
        { }

        /// <summary>
        /// COM-backed construction. SystemHelper casts the security object to IPrivate_UserProfile,
        /// so an object that lacks that interface fails here with an invalid cast and not later.
        /// </summary>
        private UserProfile(IRUserSecurity userProfile, GetMetaCollectionDelegate getMetaCollection, GetMetaCollectionDelegate getMetaCollectionByMetaType,
                            IRStatisticsControl statisticsControl)
        {
            // The helper gets this instance so that its default branches can call back into the
            // delegate and reflection lookups declared further down.
            m_helper = new SystemHelper(userProfile, this);
            m_getMetaCollection = getMetaCollection;
            m_getMetaCollectionByMetaType = getMetaCollectionByMetaType;
            // The profiler is built from the statistics control. How a null control is treated is
            // decided inside ProfilerService.Create.
            m_profilerService = ProfilerService.Create(statisticsControl);
        }

        /// <summary>
        /// Proxy-backed construction. The ProxyHelper constructor reads the whole serialized
        /// profile from the reader before returning, so the reader must sit at the start of that
        /// data.
        /// </summary>
        private UserProfile(StreamReaderHelper reader, SystemProxyHelper systemProxyHelper, UserInfo userInfo, GetMetaCollectionDelegate getMetaCollection,
                            GetMetaCollectionDelegate getMetaCollectionByMetaType, ProfilerService profilerService)
        {
            // After this call the reader has moved past the identity fields, the table security
            // block, the optional security groups hash and the email address.
            m_helper = new ProxyHelper(reader, systemProxyHelper, userInfo, this);
            m_getMetaCollection = getMetaCollection;
            m_getMetaCollectionByMetaType = getMetaCollectionByMetaType;
            // Stored as given; the proxy factory does not check it for null.
            m_profilerService = profilerService;
        }

        /// <summary>
        /// Factory for the COM path. A null security object gives null instead of an exception, so
        /// callers must test the result. The delegates and the statistics control are not checked.
        /// </summary>
        internal static UserProfile Create(IRUserSecurity userProfile, GetMetaCollectionDelegate getMetaCollection, GetMetaCollectionDelegate getMetaCollectionByMetaType,
                                           IRStatisticsControl statisticsControl)
        {
            return userProfile != null ? new UserProfile(userProfile, getMetaCollection, getMetaCollectionByMetaType, statisticsControl) : null;
        }

        /// <summary>
        /// Factory for the proxy path. It returns null unless the proxy helper, the user info and
        /// the reader are all non-null. The two delegates and the profiler are stored unchecked.
        /// </summary>
        internal static UserProfile Create(StreamReaderHelper reader, SystemProxyHelper systemProxyHelper, UserInfo userInfo, GetMetaCollectionDelegate getMetaCollection,
                                           GetMetaCollectionDelegate getMetaCollectionByMetaType, ProfilerService profilerService)
        {
            return systemProxyHelper != null && userInfo != null && reader != null ? new UserProfile(reader, systemProxyHelper, userInfo,
                                                                                                      getMetaCollection, getMetaCollectionByMetaType, profilerService) : null;
        }

        #endregion

        #region properties

        /// <summary>
        /// Public members open their timing scopes through this property, not through the field
        /// directly.
        /// </summary>
        internal ProfilerService ProfilerService
        {
            get
            {
                return m_profilerService;
            }
        }

        /// <summary>
        /// The COM profile in the COM path. ProxyHelper returns null here, so proxy-mode code must
        /// not depend on it.
        /// </summary>
        internal IRUserProfile IRUserProfile
        {
            get
            {
                return m_helper.IRUserProfile;
            }
        }

        /// <summary>
        /// The reverse of IRUserProfile: SystemHelper returns null and ProxyHelper returns the
        /// proxy it was built with. A non-null value therefore tells a caller that the proxy
        /// backend is active.
        /// </summary>
        internal SystemProxyHelper SystemProxyHelper
        {
            get
            {
                return m_helper.SystemProxyHelper;
            }
        }

        /// <summary>
        /// SystemHelper returns String.Empty on every call. ProxyHelper returns the string read
        /// from the stream, which stays null when the server version is below SERVER_VERSION_SP13
        /// because that read is then skipped.
        /// </summary>
        internal string SecurityGroupsHash
        {
            get
            {
                return m_helper.SecurityGroupsHash;
            }
        }

        #endregion

        #region methods

        /// <summary>
        /// In proxy mode this returns the cached or freshly fetched table and skips the table
        /// security check. In COM mode it throws NotSupportedException, so COM callers reach tables
        /// through GetMetaItem&lt;Table&gt;.
        /// </summary>
        internal Table GetTable(Id id)
        {
            return m_helper.GetTable(id);
        }

        /// <summary>
        /// COM mode asks the COM profile for field info by the id's bytes. Proxy mode maps the
        /// column to its table, loads that table without the security check and indexes its
        /// Columns.
        /// </summary>
        internal Column GetColumn(Id columnId)
        {
            return m_helper.GetColumn(columnId);
        }

        /// <summary>
        /// The UserInfo passed to the proxy factory; SystemHelper returns null.
        /// </summary>
        internal UserInfo UserInfo
        {
            get
            {
                return m_helper.UserInfo;
            }
        }

        #endregion

        #region IUserProfile members

        /// <summary>
        /// Gets the user id.
        /// </summary>
        public Id UserId
        {
            // The identity properties work the same way as this one. SystemHelper reads each value
            // from the COM object on every get and converts COM errors. ProxyHelper returns the
            // value it decoded once in its constructor.
            get
            {
                return m_helper.UserId;
            }
        }

        /// <summary>
        /// Gets the user name.
        /// </summary>
        public string UserName
        {
            get
            {
                return m_helper.UserName;
            }
        }

        /// <summary>
        /// Gets the employee id.
        /// </summary>
        public Id EmployeeId
        {
            get
            {
                return m_helper.EmployeeId;
            }
        }

        /// <summary>
        /// Gets the employee name.
        /// </summary>
        public string EmployeeName
        {
            get
            {
                return m_helper.EmployeeName;
            }
        }

        /// <summary>
        /// Gets the email address.
        /// </summary>
        public string EmailAddress
        {
            get
            {
                // In proxy mode the email address is the last value in the serialized profile,
                // read after the optional security groups hash.
                return m_helper.EmailAddress;
            }
        }

        /// <summary>
        /// Gets the contact id.
        /// </summary>
        public Id ContactId
        {
            get
            {
                return m_helper.ContactId;
            }
        }

        /// <summary>
        /// Gets the user's preferred time zone information.
        /// </summary>
        public TimeZoneInformation TimeZoneInformation
        {
            get
            {
                // Both backends parse the value with TimeZoneInformation.FromTziString. COM mode
                // parses again on every get, while proxy mode parsed it once at construction.
                return m_helper.TimeZoneInformation;
            }
        }

        /// <summary>
        /// Gets the collection of metadata items with the specified collection type within the user's context.
        /// </summary>
        /// <typeparam name="TCollection">The collection type for the target metadata items.</typeparam>
        /// <returns>The collection of metadata items with the specified collection type within the user's context.</returns>
        /// <exception cref="System.InvalidOperationException">Cannot instantiate a manager for the specified collection type.</exception>
        public TCollection GetMetaCollection<TCollection>() where TCollection : System.Collections.IEnumerable
        {
            // The using block encloses the whole helper call, so any COM call or server round trip
            // is timed as middle-tier work, and the scope is disposed even when the helper throws.
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                return m_helper.GetMetaCollection<TCollection>();
        }

        /// <summary>
        /// Gets the metadata item with the specified id within the user's context.
        /// </summary>
        /// <typeparam name="TItem">The metadata type of the target metadata item.</typeparam>
        /// <param name="id">The id of the target metadata item.</param>
        /// <returns>The metadata item with the specified id within the user's context.</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="id" /> is a null reference.</exception>
        /// <exception cref="System.InvalidOperationException">Cannot instantiate a manager for the specified item type.</exception>
        public TItem GetMetaItem<TItem>(Id id) where TItem : IMetadataItem
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
            {
                // A null id is refused for every item type except ResourceBundle. For that type
                // SystemHelper passes null bytes to private_GetLDGroup, and ProxyHelper throws
                // ArgumentOutOfRangeException itself.
                if (id == null && typeof(TItem) != typeof(DordeLix.Pivotal.Engine.Types.Localization.ResourceBundle))
                    throw new ArgumentNullException("id");
                return m_helper.GetMetaItem<TItem>(id);
            }
        }

        /// <summary>
        /// Gets the metadata item with the specified name within the user's context.
        /// </summary>
        /// <typeparam name="TItem">The metadata type of the target metadata item.</typeparam>
        /// <param name="name">The name of the target metadata item.</param>
        /// <returns>The metadata item with the specified name within the user's context.</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="name" /> is a null reference.</exception>
        /// <exception cref="System.ArgumentException"><paramref name="name" /> must be a name, not an id hexstring.</exception>
        /// <exception cref="System.InvalidOperationException">Cannot instantiate a manager for the specified item type.</exception>
        public TItem GetMetaItem<TItem>(string name) where TItem : IMetadataItem
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
            {
                // The same ResourceBundle exemption, by name. For any other type an empty string
                // is also reported as ArgumentNullException, not as ArgumentException.
                if (String.IsNullOrEmpty(name) && typeof(TItem) != typeof(DordeLix.Pivotal.Engine.Types.Localization.ResourceBundle))
                    throw new ArgumentNullException("name");
                // Rejects text that Id.IsIdHexString accepts as an id, even for ResourceBundle, so
                // a caller holding an id in string form must use the Id overload instead.
                if (Id.IsIdHexString(name))
                    throw new ArgumentException(CoreResource.NameMustBeName, "name");
                return m_helper.GetMetaItem<TItem>(name);
            }
        }

        /// <summary>
        /// Gets the collection of metadata items in the table collection associated with the specified metadata item.
        /// </summary>
        /// <typeparam name="TCollection">The collection type for the target metadata items.</typeparam>
        /// <param name="item">The metadata item whose associated metadata collection is to be retrieved.</param>
        /// <returns>The collection of metadata items in the table collection associated with the specified metadata item.</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="item" /> is a null reference.</exception>
        /// <exception cref="System.InvalidOperationException">Cannot instantiate a manager for the specified item type.</exception>
        /// <exception cref="System.UnauthorizedAccessException">The user lacks sufficient privileges to read the target metadata item.</exception>
        public TCollection GetMetaCollectionForItem<TCollection>(IMetadataItem item) where TCollection : System.Collections.IEnumerable
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
            {
                // The check runs inside the profiler scope, so the rejected call still opens and
                // closes a timing scope.
                if (item == null)
                    throw new ArgumentNullException("item");
                // Both helpers handle a fixed set of Table-to-collection pairs themselves. Any
                // other item or collection type reaches the reflection lookup in
                // GetMetadataCollectionForItem.
                return m_helper.GetMetaCollectionForItem<TCollection>(item);
            }
        }

        /// <summary>
        /// Gets the metadata item in the table collection associated with the specified metadata item.
        /// </summary>
        /// <typeparam name="TRelatedItem">The metadata type of the target metadata item.</typeparam>
        /// <param name="item">The metadata item whose associated metadata item is to be retrieved.</param>
        /// <returns>The metadata item in the table collection associated with the specified metadata item.</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="item" /> is a null reference.</exception>
        /// <exception cref="System.InvalidOperationException">Cannot instantiate a manager for the specified item type.</exception>
        /// <exception cref="System.UnauthorizedAccessException">The user lacks sufficient privileges to read the target metadata item.</exception>
        public TRelatedItem GetMetaItemForItem<TRelatedItem>(IMetadataItem item) where TRelatedItem : IMetadataItem
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
            {
                if (item == null)
                    throw new ArgumentNullException("item");
                // Both helpers answer Table, SystemSearch, UserSearch and StaticList items for the
                // three search-results-list types themselves. Every other pairing goes to the
                // reflection lookup in GetMetadataItemForItem.
                return m_helper.GetMetaItemForItem<TRelatedItem>(item);
            }
        }

        /// <summary>
        /// Gets the metadata item in the related table associated with the metadata item having the specified name.
        /// </summary>
        /// <typeparam name="TRelatedItem">The metadata type of the target related metadata item.</typeparam>
        /// <typeparam name="TItem">The metadata type of the metadata item having the specified name.</typeparam>
        /// <param name="name">The name of the metadata item having the specified name.</param>
        /// <returns>The metadata item in the related table associated with the metadata item having the specified name.</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="name" /> is a null reference.</exception>
        /// <exception cref="System.ArgumentException"><paramref name="name" /> must be a name, not an id hexstring.</exception>
        /// <exception cref="System.Collections.Generic.KeyNotFoundException">No metadata item having the specified name was located.</exception>
        /// <exception cref="System.InvalidOperationException">Cannot instantiate a manager for the specified item type.</exception>
        /// <exception cref="System.UnauthorizedAccessException">The user lacks sufficient privileges to read the target metadata item.</exception>
        public TRelatedItem GetMetaItemForItem<TRelatedItem, TItem>(string name) where TRelatedItem : IMetadataItem where TItem : IMetadataItem
        {
            // Two public calls in a row, each with its own checks and profiler scope. If the
            // lookup returns null, the second call raises ArgumentNullException for item.
            var item = (IMetadataItem)this.GetMetaItem<TItem>(name);
            return this.GetMetaItemForItem<TRelatedItem>(item);
        }

        /// <summary>
        /// Gets the metadata item in the related table associated with the metadata item having the specified id.
        /// </summary>
        /// <typeparam name="TRelatedItem">The metadata type of the target related metadata item.</typeparam>
        /// <typeparam name="TItem">The metadata type of the metadata item having the specified id.</typeparam>
        /// <param name="id">The id of the metadata item having the specified id.</param>
        /// <returns>The metadata item in the related table associated with the metadata item having the specified id.</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="id" /> is a null reference.</exception>
        /// <exception cref="System.Collections.Generic.KeyNotFoundException">No metadata item having the specified id was located.</exception>
        /// <exception cref="System.InvalidOperationException">Cannot instantiate a manager for the specified item type.</exception>
        /// <exception cref="System.UnauthorizedAccessException">The user lacks sufficient privileges to read the target metadata item.</exception>
        public TRelatedItem GetMetaItemForItem<TRelatedItem, TItem>(Id id) where TRelatedItem : IMetadataItem where TItem : IMetadataItem
        {
            // Same two-step path by id; a null id is refused by the first call unless TItem is
            // ResourceBundle.
            var item = (IMetadataItem)this.GetMetaItem<TItem>(id);
            return this.GetMetaItemForItem<TRelatedItem>(item);
        }

        /// <summary>
        /// Creates a new metadata item with a generated id within the user's context.
        /// </summary>
        /// <typeparam name="TItem">The metadata type of the new metadata item.</typeparam>
        /// <returns>The new metadata item.</returns>
        /// <exception cref="System.InvalidOperationException">Cannot instantiate a manager for the specified item type.</exception>
        public TItem NewMetaItem<TItem>() where TItem : IMetadataItem
        {
            // SystemHelper can create UserMailMerge, UserReport, UserSearch and StaticList items.
            // ProxyHelper can create UserMailMerge, UserSearch and StaticList. Any other TItem
            // gets InvalidOperationException naming the type.
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                return m_helper.NewMetaItem<TItem>();
        }

        /// <summary>
        /// Creates a new metadata item with a generated id by duplicating the specified metadata item in the user's context.
        /// </summary>
        /// <typeparam name="TNewItem">The metadata type of the new metadata item.</typeparam>
        /// <param name="item">The metadata item to be duplicated.</param>
        /// <returns>The new metadata item.</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="item" /> is a null reference.</exception>
        /// <exception cref="System.InvalidOperationException">Cannot instantiate a manager for the specified item type.</exception>
        public TNewItem NewMetaItem<TNewItem>(IMetadataItem item) where TNewItem : IMetadataItem
        {
            // Unlike most members here, the null check comes before the profiler scope opens, so a
            // null item is refused without a timing scope.
            if (item == null)
                throw new ArgumentNullException("item");
            // The helper picks the copy routine from TNewItem, then checks that the runtime type
            // of item is a source it can copy from.
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                return m_helper.NewMetaItem<TNewItem>(item);
        }

        /// <summary>
        /// Creates a new metadata item with a generated id by duplicating the metadata item having the specified id in the user's context.
        /// </summary>
        /// <typeparam name="TNewItem">The metadata type of the new metadata item.</typeparam>
        /// <typeparam name="TItem">The metadata type of the metadata item to be duplicated.</typeparam>
        /// <param name="id">The id of the metadata item to be duplicated.</param>
        /// <returns>The new metadata item.</returns>
        /// <exception cref="System.UnauthorizedAccessException">The user lacks sufficient privileges to access the requested table.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="id" /> is a null reference.</exception>
        /// <exception cref="System.Collections.Generic.KeyNotFoundException">No metadata item having the specified id was located.</exception>
        /// <exception cref="System.InvalidOperationException">Cannot instantiate a manager for the specified item type.</exception>
        public TNewItem NewMetaItem<TNewItem, TItem>(Id id) where TNewItem : IMetadataItem where TItem : IMetadataItem
        {
            // The lookup and the copy are timed as two separate scopes. An id lookup failure
            // surfaces before any copy is attempted.
            return this.NewMetaItem<TNewItem>((IMetadataItem)this.GetMetaItem<TItem>(id));
        }

        /// <summary>
        /// Creates a new metadata item with a generated id by duplicating the metadata item having the specified name in the user's context.
        /// </summary>
        /// <typeparam name="TNewItem">The metadata type of the new metadata item.</typeparam>
        /// <typeparam name="TItem">The metadata type of the metadata item to be duplicated.</typeparam>
        /// <param name="name">The name of the metadata item to be duplicated.</param>
        /// <returns>The new metadata item.</returns>
        /// <exception cref="System.UnauthorizedAccessException">The user lacks sufficient privileges to access the requested table.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="name" /> is a null reference.</exception>
        /// <exception cref="System.ArgumentException"><paramref name="name" /> must be a name, not an id hexstring.</exception>
        /// <exception cref="System.Collections.Generic.KeyNotFoundException">No metadata item having the specified name was located.</exception>
        /// <exception cref="System.InvalidOperationException">Cannot instantiate a manager for the specified item type.</exception>
        public TNewItem NewMetaItem<TNewItem, TItem>(string name) where TNewItem : IMetadataItem where TItem : IMetadataItem
        {
            // The name goes through GetMetaItem's checks, so an id-shaped string is refused here
            // with ArgumentException.
            return this.NewMetaItem<TNewItem>((IMetadataItem)this.GetMetaItem<TItem>(name));
        }

        /// <summary>
        /// Saves the specified metadata item within the user's context.
        /// </summary>
        /// <param name="item">The metadata item to be saved.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="item" /> is a null reference.</exception>
        /// <exception cref="System.InvalidOperationException">Cannot instantiate a manager for the specified item type.</exception>
        /// <exception cref="System.UnauthorizedAccessException">The user lacks sufficient privileges to save the target metadata item.</exception>
        /// <exception cref="System.ArgumentNullException">The name of the metadata item being saved must be unique.</exception>
        /// <remarks>You may utilize this method to update a metadata item or to save a metadata item created via the IUserProfile.NewMetaItem method.</remarks>
        public void SaveMetaItem(IMetadataItem item)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
            {
                if (item == null)
                    throw new ArgumentNullException("item");
                // Helpers switch on the exact runtime type name, so a subclass of a savable type
                // is refused. SystemHelper saves UserMailMerge, UserReport, UserSearch and
                // StaticList. ProxyHelper saves the same set without UserReport.
                m_helper.SaveMetaItem(item);
            }
        }

        /// <summary>
        /// Saves the specified metadata item in the table collection associated with the related metadata item within the user's context.
        /// </summary>
        /// <param name="item">The metadata item to be saved.</param>
        /// <param name="relatedItem">The related metadata item.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="item" /> is a null reference.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="relatedItem" /> is a null reference.</exception>
        /// <exception cref="System.InvalidOperationException">Cannot instantiate a manager for the specified item type.</exception>
        /// <exception cref="System.UnauthorizedAccessException">The user lacks sufficient privileges to edit the target table.</exception>
        /// <exception cref="System.ArgumentNullException">The name of the metadata item being saved must be unique.</exception>
        /// <remarks>You may utilize this method to update a metadata item or to save a metadata item created via the IUserProfile.NewMetaItem method.</remarks>
        public void SaveMetaItemForItem(IMetadataItem item, IMetadataItem relatedItem)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
            {
                if (item == null)
                    throw new ArgumentNullException("item");
                // Both arguments are checked before the dispatch, inside the profiler scope.
                if (relatedItem == null)
                    throw new ArgumentNullException("relatedItem");
                try
                {
                    // The switch compares the exact runtime type name of item, so only a
                    // UserSearchResultsList can be saved against a related item, and every other
                    // type gets InvalidOperationException.
                    Type metaType = item.GetType();
                    switch (metaType.FullName)
                    {
                        case "DordeLix.Pivotal.Engine.Types.Searches.UserSearchResultsList":
                            // The related item picks the Save overload: Table first, then Search,
                            // then StaticList. IsInstanceOfType also accepts derived types, and
                            // the first test that matches wins.
                            if (typeof(Table).IsInstanceOfType(relatedItem))
                                ((UserSearchResultsList)item).Save((Table)relatedItem, this);
                            else if (typeof(Search).IsInstanceOfType(relatedItem))
                                ((UserSearchResultsList)item).Save((Search)relatedItem, this);
                            else if (typeof(StaticList).IsInstanceOfType(relatedItem))
                                ((UserSearchResultsList)item).Save((StaticList)relatedItem, this);
                            else
                                throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnknownMetaItemType, relatedItem.GetType().FullName));
                            break;
                        default:
                            throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnknownMetaItemType, item.GetType().FullName));
                    }
                }
                catch (COMException e)
                {
                    // COM errors from Save are converted before they leave. The
                    // InvalidOperationException thrown above is not a COMException and passes
                    // through unchanged.
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        /// <summary>
        /// Saves the specified metadata item in the table collection associated with the metadata item having the specified id within the user's context.
        /// </summary>
        /// <typeparam name="TRelatedItem">The metadata type of the related metadata item.</typeparam>
        /// <param name="item">The metadata item to be saved.</param>
        /// <param name="relatedItemId">The id of the related metadata item.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="item" /> is a null reference.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="relatedItemId" /> is a null reference.</exception>
        /// <exception cref="System.InvalidOperationException">Cannot instantiate a manager for the specified item type.</exception>
        /// <exception cref="System.Collections.Generic.KeyNotFoundException">No metadata item having the specified id was located.</exception>
        /// <exception cref="System.UnauthorizedAccessException">The user lacks sufficient privileges to edit the target table.</exception>
        /// <exception cref="System.ArgumentNullException">The name of the metadata item being saved must be unique.</exception>
        /// <remarks>You may utilize this method to update a metadata item or to save a metadata item created via the IUserProfile.NewMetaItem method.</remarks>
        public void SaveMetaItemForItem<TRelatedItem>(IMetadataItem item, Id relatedItemId) where TRelatedItem : IMetadataItem
        {
            // The related item is looked up by id first, then the non-generic overload saves. A
            // null lookup result trips that overload's relatedItem check.
            TRelatedItem relatedItem = this.GetMetaItem<TRelatedItem>(relatedItemId);
            this.SaveMetaItemForItem(item, relatedItem);
        }

        /// <summary>
        /// Saves the specified metadata item in the table collection associated with the metadata item having the specified name within the user's context.
        /// </summary>
        /// <typeparam name="TRelatedItem">The metadata type of the related metadata item.</typeparam>
        /// <param name="item">The metadata item to be saved.</param>
        /// <param name="relatedItemName">The name of the related metadata item.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="item" /> is a null reference.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="relatedItemName" /> is a null reference.</exception>
        /// <exception cref="System.InvalidOperationException">Cannot instantiate a manager for the specified item type.</exception>
        /// <exception cref="System.Collections.Generic.KeyNotFoundException">No metadata item having the specified name was located.</exception>
        /// <exception cref="System.UnauthorizedAccessException">The user lacks sufficient privileges to edit the target table.</exception>
        /// <exception cref="System.ArgumentNullException">The name of the metadata item being saved must be unique.</exception>
        /// <exception cref="System.ArgumentException"><paramref name="relatedItemName" /> must be a name, not an id hexstring.</exception>
        /// <remarks>You may utilize this method to update a metadata item or to save a metadata item created via the IUserProfile.NewMetaItem method.</remarks>
        public void SaveMetaItemForItem<TRelatedItem>(IMetadataItem item, string relatedItemName) where TRelatedItem : IMetadataItem
        {
            // Same by name, so an id-shaped relatedItemName is refused before anything is saved.
            TRelatedItem relatedItem = this.GetMetaItem<TRelatedItem>(relatedItemName);
            this.SaveMetaItemForItem(item, relatedItem);
        }

        /// <summary>
        /// Deletes the metadata item having the specified id within the user's context.
        /// </summary>
        /// <typeparam name="TItem">The metadata type of the metadata item being deleted.</typeparam>
        /// <param name="id">The id of the metadata item being deleted.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="id" /> is a null reference.</exception>
        /// <exception cref="System.InvalidOperationException">Cannot instantiate a manager for the specified item type.</exception>
        /// <exception cref="System.UnauthorizedAccessException">The user lacks sufficient privileges to delete the target metadata item.</exception>
        public void DeleteMetaItem<TItem>(Id id) where TItem : IMetadataItem
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
            {
                if (id == null)
                    throw new ArgumentNullException("id");
                // SystemHelper deletes UserMailMerge, UserReport, UserSearch,
                // UserSearchResultsList and StaticList. ProxyHelper handles the same set minus
                // UserReport. Other TItem values get InvalidOperationException.
                m_helper.DeleteMetaItem<TItem>(id);
            }
        }

        /// <summary>
        /// Deletes the specified metadata item within the user's context.
        /// </summary>
        /// <typeparam name="TItem">The metadata type of the metadata item being deleted.</typeparam>
        /// <param name="item">The metadata item to be deleted.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="item" /> is a null reference.</exception>
        /// <exception cref="System.InvalidOperationException">Cannot instantiate a manager for the specified item type.</exception>
        /// <exception cref="System.UnauthorizedAccessException">The user lacks sufficient privileges to delete the target metadata item.</exception>
        public void DeleteMetaItem<TItem>(TItem item) where TItem : IMetadataItem
        {
            // TItem, not the runtime type of item, picks the delete routine, so the generic
            // argument must name the item's kind.
            this.DeleteMetaItem<TItem>(item.Id);
        }

        /// <summary>
        /// Deletes the metadata item having the specified name within the user's context.
        /// </summary>
        /// <typeparam name="TItem">The metadata type of the metadata item being deleted.</typeparam>
        /// <param name="name">The name of the metadata item being deleted.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="name" /> is a null reference.</exception>
        /// <exception cref="System.ArgumentException"><paramref name="name" /> must be a name, not an id hexstring.</exception>
        /// <exception cref="System.Collections.Generic.KeyNotFoundException">No metadata item having the specified name was located.</exception>
        /// <exception cref="System.InvalidOperationException">Cannot instantiate a manager for the specified item type.</exception>
        /// <exception cref="System.UnauthorizedAccessException">The user lacks sufficient privileges to delete the target metadata item.</exception>
        public void DeleteMetaItem<TItem>(string name) where TItem : IMetadataItem
        {
            // A UserSearch is found through its description list, so the full search is not loaded
            // just to learn its id. The indexer of UserSearchDescriptionCollection decides what an
            // unknown name does.
            if (typeof(TItem) == typeof(UserSearch))
            {
                // This GetMetaCollection call opens its own profiler scope, apart from the one the
                // delete opens.
                var userSearchDescription = this.GetMetaCollection<UserSearchDescriptionCollection>()[name];
                this.DeleteMetaItem<TItem>(userSearchDescription.Id);
            }
            else
            {
                // Every other type loads the full item by name, with GetMetaItem's checks, and
                // deletes by its id.
                var item = (IMetadataItem)this.GetMetaItem<TItem>(name);
                this.DeleteMetaItem<TItem>(item.Id);
            }
        }

        /// <summary>
        /// Gets an instance of the settings object associated with the specified metadata item within the user's context.
        /// </summary>
        /// <typeparam name="TSettings">The type of the settings object.</typeparam>
        /// <param name="item">The metadata item whose associated settings object is to be retrieved.</param>
        /// <returns>An instance containing the item-specific settings for the target metadata item.</returns>
        /// <exception cref="System.Collections.Generic.KeyNotFoundException">No matching metadata item was located.</exception>
        /// <exception cref="System.InvalidOperationException">Cannot instantiate a manager for the specified item type.</exception>
        /// <exception cref="System.UnauthorizedAccessException">The user lacks sufficient privileges to read the target metadata item.</exception>
        /// <exception cref="System.ArgumentException"><typeparamref name="TSettings" /> must be a valid supported settings type.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="item" /> is a null reference.</exception>
        public TSettings GetMetaSettings<TSettings>(IMetadataItem item)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
            {
                if (item == null)
                    throw new ArgumentNullException("item");

                // Table with TableSettings and SystemMailMerge with SystemMailMergeSettings are
                // handled in both helpers. UserReport with UserReportSettings is handled only in
                // SystemHelper, and ProxyHelper also serves TableSecurity. Any other item type
                // falls back to the collection cast to IMetaSettingsProvider<TSettings>.
                return m_helper.GetMetaSettings<TSettings>(item);
            }
        }

        /// <summary>
        /// Gets an instance of the settings object associated with the metadata item having the specified id within the user's context.
        /// </summary>
        /// <typeparam name="TSettings">The type of the settings object.</typeparam>
        /// <typeparam name="TItem">The type of the metadata item having the specified id.</typeparam>
        /// <param name="id">The id of the metadata item.</param>
        /// <returns>An instance containing the item-specific settings for the metadata item having the specified id.</returns>
        /// <exception cref="System.Collections.Generic.KeyNotFoundException">No matching metadata item was located.</exception>
        /// <exception cref="System.InvalidOperationException">Cannot instantiate a manager for the specified item type.</exception>
        /// <exception cref="System.UnauthorizedAccessException">The user lacks sufficient privileges to read the target metadata item.</exception>
        /// <exception cref="System.ArgumentException"><typeparamref name="TSettings" /> must be a valid supported settings type.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="id" /> is a null reference.</exception>
        public TSettings GetMetaSettings<TSettings, TItem>(Id id) where TItem : IMetadataItem
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
            {
                if (id == null)
                    throw new ArgumentNullException("id");

                // The helper dispatches on TItem here because only an id is known, not a runtime
                // item.
                return m_helper.GetMetaSettings<TSettings, TItem>(id);
            }
        }

        /// <summary>
        /// Gets an instance of the settings object associated with the metadata item having the specified name within the user's context.
        /// </summary>
        /// <typeparam name="TSettings">The type of the settings object.</typeparam>
        /// <typeparam name="TItem">The type of the metadata item having the specified name.</typeparam>
        /// <param name="name">The name of the metadata item.</param>
        /// <returns>An instance containing the item-specific settings for the metadata item having the specified name.</returns>
        /// <exception cref="System.Collections.Generic.KeyNotFoundException">No matching metadata item was located.</exception>
        /// <exception cref="System.InvalidOperationException">Cannot instantiate a manager for the specified item type.</exception>
        /// <exception cref="System.UnauthorizedAccessException">The user lacks sufficient privileges to read the target metadata item.</exception>
        /// <exception cref="System.ArgumentException">
        /// <paramref name="name" /> must be a name, not an id hexstring.
        /// -or-
        /// <typeparamref name="TSettings" /> must be a valid supported settings type.
        /// </exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="name" /> is a null reference.</exception>
        public TSettings GetMetaSettings<TSettings, TItem>(string name) where TItem : IMetadataItem
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
            {
                // Unlike GetMetaItem, there is no ResourceBundle exemption: every empty name is
                // refused.
                if (String.IsNullOrEmpty(name))
                    throw new ArgumentNullException("name");
                if (Id.IsIdHexString(name))
                    throw new ArgumentException(CoreResource.NameMustBeName, "name");

                // Name-keyed settings in the COM path are passed to the COM getters as strings. In
                // the proxy path the table name is first resolved to an id.
                return m_helper.GetMetaSettings<TSettings, TItem>(name);
            }
        }

        /// <summary>
        /// Attempts to retrieve an instance of the settings object associated with the specified metadata item within the user's context.
        /// </summary>
        /// <typeparam name="TSettings">The type of the settings object.</typeparam>
        /// <param name="item">The metadata item whose associated settings object is to be retrieved.</param>
        /// <param name="settings">Upon success, the settings object associated with the target metadata item.</param>
        /// <returns>A boolean value indicating whether or not the attempt succeeded.</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="item" /> is a null reference.</exception>
        public bool TryGetMetaSettings<TSettings>(IMetadataItem item, out TSettings settings)
        {
            // The argument check sits outside the try, so a null item throws and is not turned
            // into false.
            if (item == null)
                throw new ArgumentNullException("item");

            // Set before the try so that every false result leaves settings at default(TSettings).
            settings = default(TSettings);
            var succeeded = false;

            try
            {
                // settings is assigned only after GetMetaSettings returns, so a call that throws
                // never leaves a partial value behind.
                settings = this.GetMetaSettings<TSettings>(item);
                succeeded = true;
            }
            catch (UnauthorizedAccessException)
            { }
            catch (ArgumentException)
            { }
            catch (KeyNotFoundException)
            { }
            catch (COMException e)
            {
                // A converted COM error is thrown from inside a catch block, so the sibling catch
                // clauses of this try never see it. Even a conversion to
                // UnauthorizedAccessException reaches the caller and is not reported as false.
                throw COMExceptionConverter.Convert(e);
            }

            return succeeded;
        }

        /// <summary>
        /// Attempts to retrieve an instance of the settings object associated with the metadata item having the specified id within the user's context.
        /// </summary>
        /// <typeparam name="TSettings">The type of the settings object.</typeparam>
        /// <typeparam name="TItem">The type of the metadata item having the specified id.</typeparam>
        /// <param name="id">The id of the metadata item.</param>
        /// <param name="settings">Upon success, the settings object associated with the target metadata item.</param>
        /// <returns>A boolean value indicating whether or not the attempt succeeded.</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="id" /> is a null reference.</exception>
        public bool TryGetMetaSettings<TSettings, TItem>(Id id, out TSettings settings)
            where TItem : IMetadataItem
        {
            // A null id throws before the try, so it is never reported as false.
            if (id == null)
                throw new ArgumentNullException("id");

            settings = default(TSettings);
            var succeeded = false;

            try
            {
                // Proxy mode answers UnauthorizedAccessException for a table outside the user's
                // security collection, so this overload returns false for such a table.
                settings = this.GetMetaSettings<TSettings, TItem>(id);
                succeeded = true;
            }
            catch (UnauthorizedAccessException)
            { }
            catch (ArgumentException)
            { }
            catch (KeyNotFoundException)
            { }
            catch (COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }

            return succeeded;
        }

        /// <summary>
        /// Attempts to retrieve an instance of the settings object associated with the metadata item having the specified name within the user's context.
        /// </summary>
        /// <typeparam name="TSettings">The type of the settings object.</typeparam>
        /// <typeparam name="TItem">The type of the metadata item having the specified name.</typeparam>
        /// <param name="name">The name of the metadata item.</param>
        /// <param name="settings">Upon success, the settings object associated with the target metadata item.</param>
        /// <returns>A boolean value indicating whether or not the attempt succeeded.</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="name" /> is a null reference.</exception>
        public bool TryGetMetaSettings<TSettings, TItem>(string name, out TSettings settings)
            where TItem : IMetadataItem
        {
            // Only null or empty is refused up front. An id-shaped name reaches GetMetaSettings,
            // which throws ArgumentException, and that is swallowed, so the call returns false
            // with settings left at default.
            if (String.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            settings = default(TSettings);
            var succeeded = false;

            try
            {
                // In proxy mode an unknown table name gives ArgumentException from the name
                // lookup, which is swallowed here as false.
                settings = this.GetMetaSettings<TSettings, TItem>(name);
                succeeded = true;
            }
            catch (UnauthorizedAccessException)
            { }
            catch (ArgumentException)
            { }
            catch (KeyNotFoundException)
            { }
            catch (COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }

            return succeeded;
        }

        #endregion

        #region ILoginInformation

        /// <summary>
        /// Gets the culture information for the current user.
        /// </summary>
        public CultureInfo CultureInfo
        {
            get
            {
                // SystemHelper builds a new CultureInfo from GetLocale on every get. ProxyHelper
                // returns the one built at construction from the integer in the stream.
                return m_helper.CultureInfo;
            }
        }

        /// <summary>
        /// Gets the login type for the current user.
        /// </summary>
        public string LoginType
        {
            get
            {
                // SystemHelper reads it from COM on each get; ProxyHelper returns the string
                // decoded at construction.
                return m_helper.LoginType;
            }
        }

        /// <summary>
        /// Passed as the second argument to both delegates on every fallback lookup, so it is read
        /// from the helper each time a fallback runs.
        /// </summary>
        internal int LoginTypeIndex
        {
            get
            {
                return m_helper.LoginTypeIndex;
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Fallback keyed by collection type, used by the helpers' default branches and by the
        /// reflection lookups.
        /// </summary>
        internal IMetadataCollection GetMetadataCollection(Type type)
        {
            return m_getMetaCollection(type, this.LoginTypeIndex, this);
        }

        /// <summary>
        /// Fallback keyed by metadata item type. GetMetaCollectionType also uses it to learn the
        /// runtime type of collections from other assemblies.
        /// </summary>
        internal IMetadataCollection GetMetadataCollectionByMetadataType(Type type)
        {
            return m_getMetaCollectionByMetaType(type, this.LoginTypeIndex, this);
        }

        /// <summary>
        /// Fallback for single items. The helpers pass either an id with a null name or a null id
        /// with a name; if both were set, the id would win.
        /// </summary>
        private IMetadataItem GetMetadataItem(Type type, Id id, string name)
        {
            // The collection is fetched anew on every call; nothing here caches it.
            var collection = m_getMetaCollectionByMetaType(type, this.LoginTypeIndex, this);
            if (id != null)
                return collection.GetMetadataItem(id);
            else
                return collection.GetMetadataItem(name);
        }

        /// <summary>
        /// Reflection fallback for collections tied to an item. It looks for
        /// IMetaCollectionForMetaItem&lt;item type, TCollection&gt; first on the collection type
        /// paired with the item's type, then on TCollection itself. It invokes that interface's
        /// GetMetaCollectionForItem on the collection object it found.
        /// </summary>
        private TCollection GetMetadataCollectionForItem<TCollection>(IMetadataItem item)
        {
            var interfaceCriteria = new GenericInterfaceCriteria();
            interfaceCriteria.InterfaceType = typeof(IMetaCollectionForMetaItem<,>);
            // Matching uses the runtime type of item, not a declared type, so the manager must
            // implement the interface for that exact item class.
            interfaceCriteria.GenericParamTypes = new Type[] { item.GetType(), typeof(TCollection) };

            IMetadataCollection collectionHelper = null;
            Type mgrInterface = null;

            // For an item type in this assembly, such as UserSearch, this gives the type named
            // UserSearchCollection, or null if no such type exists.
            Type type = this.GetMetaCollectionType(item.GetType());
            if (type != null)
            {
                mgrInterface = type.FindGenericInterface(interfaceCriteria);
                if (mgrInterface != null)
                    collectionHelper = this.GetMetadataCollectionByMetadataType(item.GetType());
            }

            // Second attempt: TCollection itself may implement the interface, in which case the
            // collection is fetched by its own type.
            if (collectionHelper == null)
            {
                type = typeof(TCollection);
                if (type != null)
                {
                    mgrInterface = type.FindGenericInterface(interfaceCriteria);
                    if (mgrInterface != null)
                        collectionHelper = this.GetMetadataCollection(typeof(TCollection));
                }
            }
            if (collectionHelper != null)
                return (TCollection)mgrInterface.GetMethod("GetMetaCollectionForItem", new Type[] { item.GetType() }).Invoke(collectionHelper, new object[] { item });

            // Reached when neither candidate implements the interface; this exception carries no
            // message.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Reflection fallback for one item related to another, using IMetaItemForMetaItem&lt;item
        /// type, TRelatedItem&gt;. It tries the collection paired with the item's type first.
        /// </summary>
        private TRelatedItem GetMetadataItemForItem<TRelatedItem>(IMetadataItem item)
        {
            var interfaceCriteria = new GenericInterfaceCriteria();
            interfaceCriteria.InterfaceType = typeof(IMetaItemForMetaItem<,>);
            interfaceCriteria.GenericParamTypes = new Type[] { item.GetType(), typeof(TRelatedItem) };

            IMetadataCollection collectionHelper = null;
            Type mgrInterface = null;

            Type type = this.GetMetaCollectionType(item.GetType());
            if (type != null)
            {
                mgrInterface = type.FindGenericInterface(interfaceCriteria);
                if (mgrInterface != null)
                    collectionHelper = this.GetMetadataCollectionByMetadataType(item.GetType());
            }
            // Second attempt: the collection paired with TRelatedItem, fetched by that metadata
            // type. This differs from the collection variant, which tries TCollection directly.
            if (collectionHelper == null)
            {
                type = this.GetMetaCollectionType(typeof(TRelatedItem));
                if (type != null)
                {
                    mgrInterface = type.FindGenericInterface(interfaceCriteria);
                    if (mgrInterface != null)
                        collectionHelper = this.GetMetadataCollectionByMetadataType(typeof(TRelatedItem));
                }
            }
            if (collectionHelper != null)
                return (TRelatedItem)mgrInterface.GetMethod("GetMetaItemForItem", new Type[] { item.GetType() }).Invoke(collectionHelper, new object[] { item });

            // Neither collection implements the interface for this pair of types.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Types in this assembly are mapped by naming convention. For example,
        /// DordeLix.Pivotal.Engine.Types.Searches.UserSearch maps to
        /// DordeLix.Pivotal.Engine.Types.Searches.UserSearchCollection. Assembly.GetType returns
        /// null when no such type exists.
        /// </summary>
        private Type GetMetaCollectionType(Type metaType)
        {
            // The assembly that defines UserProfile decides which rule applies.
            System.Reflection.Assembly assembly = this.GetType().Assembly;
            if (metaType.Assembly == assembly)
                return assembly.GetType(metaType.FullName + "Collection");

            // For a type from another assembly, the collection object is fetched through the
            // delegate just to take its runtime type.
            return this.GetMetadataCollectionByMetadataType(metaType).GetType();
        }

        internal FormulaTracker GetFormulaTrackerFromCache(DataTemplate dataTemplate)
        {
            // Only ProxyHelper keeps this cache; SystemHelper throws NotSupportedException.
            return m_helper.GetFormulaTrackerFromCache(dataTemplate);
        }

        internal void AddFormulaTrackerToCache(DataTemplate dataTemplate, FormulaTracker formulaTracker)
        {
            // ProxyHelper keeps the first tracker stored for a template id and ignores later ones.
            // SystemHelper throws NotSupportedException.
            m_helper.AddFormulaTrackerToCache(dataTemplate, formulaTracker);
        }

        #endregion

        #region helper class SystemHelper

        /// <summary>
        /// COM backend. It keeps no data of its own: every value and item is read from the COM user
        /// profile when asked for, and every member that calls COM turns a COMException into the
        /// converted exception.
        /// </summary>
        private class SystemHelper : IHelper
        {
            #region fields

            /// <summary>
            /// Held as the private interface so that the private_ members can be called without
            /// casting at each use.
            /// </summary>
            private IPrivate_UserProfile m_userProfile;
            /// <summary>
            /// Back reference used by the default branches and the Save calls, which need the full
            /// profile.
            /// </summary>
            private UserProfile m_parentClass;

            #endregion

            #region ctors

            internal SystemHelper(global::Pivotal.Interop.Com.IRUserSecurity userProfile, UserProfile parentClass)
            {
                // Casts once. A COM object that does not implement IPrivate_UserProfile makes the
                // constructor throw.
                m_userProfile = (IPrivate_UserProfile)userProfile;
                m_parentClass = parentClass;
            }

            #endregion

            #region IHelper members

            public global::Pivotal.Interop.Com.IRUserProfile IRUserProfile
            {
                get
                {
                    // Returned without a cast, so IPrivate_UserProfile must convert implicitly to
                    // IRUserProfile for this to compile.
                    return m_userProfile;
                }
            }

            public SystemProxyHelper SystemProxyHelper
            {
                get
                {
                    // COM mode has no proxy; the outer SystemProxyHelper property reports null.
                    return null;
                }
            }

            public Table GetTable(Id id)
            {
                // COM mode does not serve tables by id here; GetMetaItem<Table> reads them from
                // the Tables collection instead.
                throw new NotSupportedException();
            }

            public Column GetColumn(Id columnId)
            {
                try
                {
                    // Field info is requested with the id's raw bytes, as every COM call in this
                    // class expects.
                    return Column.Create(m_userProfile.private_GetFieldInfo(columnId.ToByteArray()));
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            public UserInfo UserInfo
            {
                get
                {
                    // Only the proxy path carries a UserInfo.
                    return null;
                }
            }

            public Id UserId
            {
                get
                {
                    try
                    {
                        // Wraps the COM value in an Id; the same false argument is used for the
                        // employee and contact ids.
                        return Id.Create(m_userProfile.UserId, false);
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public string UserName
            {
                get
                {
                    try
                    {
                        return m_userProfile.UserName;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public Id EmployeeId
            {
                get
                {
                    try
                    {
                        return Id.Create(m_userProfile.EmployeeId, false);
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public string EmployeeName
            {
                get
                {
                    try
                    {
                        // Read through the private interface, because the public COM profile has
                        // no employee name member.
                        return m_userProfile.private_EmployeeName;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public string EmailAddress
            {
                get
                {
                    try
                    {
                        // The email address also comes from a private_ member of the COM profile.
                        return m_userProfile.private_EmailAddress;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public Id ContactId
            {
                get
                {
                    try
                    {
                        return Id.Create(m_userProfile.ContactId, false);
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public TimeZoneInformation TimeZoneInformation
            {
                get
                {
                    try
                    {
                        // Parsed again on every access; the string from COM is not cached.
                        return TimeZoneInformation.FromTziString(m_userProfile.TimeZone);
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            /// <summary>
            /// Maps each known collection type to the matching COM collection or getter and wraps
            /// it in the engine type. Any other type goes to the delegate fallback.
            /// </summary>
            public TCollection GetMetaCollection<TCollection>() 
            {
                try
                {
                    // The switch compares full type names, so the generic argument must be the
                    // exact class, not a base type or interface.
                    switch (typeof(TCollection).FullName)
                    {
                        case "DordeLix.Pivotal.Engine.Types.Database.TableCollection":
                            // The double cast through object is needed because C# cannot convert a
                            // concrete class straight to an unconstrained type parameter.
                            return (TCollection)(object)TableCollection.Create(m_userProfile.Tables);
                        case "DordeLix.Pivotal.Engine.Types.DataTemplates.DataTemplateCollection":
                            return (TCollection)(object)DataTemplateCollection.Create(m_userProfile.Forms);
                        case "DordeLix.Pivotal.Engine.Types.EmailManagement.MailStoreCollection":
                            return (TCollection)(object)MailStoreCollection.Create(m_userProfile.MailStores);
                        case "DordeLix.Pivotal.Engine.Types.Legacy.ClientScriptCollection":
                            // Client scripts are built without touching the COM profile.
                            return (TCollection)(object)ClientScriptCollection.Create();
                        case "DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMergeCollection":
                            return (TCollection)(object)SystemMailMergeCollection.Create(m_userProfile.private_SystemMailMerges);
                        case "DordeLix.Pivotal.Engine.Types.MailMerges.UserMailMergeCollection":
                            return (TCollection)(object)UserMailMergeCollection.Create(m_userProfile.private_UserMailMerges);
                        case "DordeLix.Pivotal.Engine.Types.Reports.SystemReportCollection":
                            return (TCollection)(object)SystemReportCollection.Create(m_userProfile.private_SystemReports);
                        case "DordeLix.Pivotal.Engine.Types.Reports.SystemReportDescriptionCollection":
                            return (TCollection)(object)SystemReportDescriptionCollection.Create(m_userProfile.private_GetSystemReportDescriptions());
                        case "DordeLix.Pivotal.Engine.Types.Reports.UserReportCollection":
                            return (TCollection)(object)UserReportCollection.Create(m_userProfile.private_UserReports);
                        case "DordeLix.Pivotal.Engine.Types.Reports.UserReportDescriptionCollection":
                            return (TCollection)(object)UserReportDescriptionCollection.Create(m_userProfile.private_GetUserReportDescriptions());
                        case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearchCollection":
                            return (TCollection)(object)SystemSearchCollection.Create(m_userProfile.Searches);
                        case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearchDescriptionCollection":
                            // Description collections ask for keys and descriptions only, through
                            // retrieveKeysAndDescriptions.
                            return (TCollection)(object)SystemSearchDescriptionCollection.Create(m_userProfile.private_GetSystemSearchDescriptions(RetrievalTypeEnum.retrieveKeysAndDescriptions));
                        case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearchResultsListCollection":
                            return (TCollection)(object)SystemSearchResultsListCollection.Create(m_userProfile.private_SystemSearchResultLists);
                        case "DordeLix.Pivotal.Engine.Types.Searches.UserSearchDescriptionCollection":
                            return (TCollection)(object)UserSearchDescriptionCollection.Create(m_userProfile.private_GetUserSearchDescriptions(RetrievalTypeEnum.retrieveKeysAndDescriptions));
                        case "DordeLix.Pivotal.Engine.Types.Security.SecurityGroupCollection":
                            return (TCollection)(object)SecurityGroupCollection.Create(m_userProfile.SecurityGroups);
                        case "DordeLix.Pivotal.Engine.Types.ServerTasks.ServerTaskCollection":
                            return (TCollection)(object)ServerTaskCollection.Create(m_userProfile.private_ServerTasks);
                        case "DordeLix.Pivotal.Engine.Types.StaticLists.StaticListCollection":
                            // The result of private_GetAllStaticLists is cast to IRStaticLists,
                            // which throws if the COM object does not implement it.
                            return (TCollection)(object)StaticListCollection.Create((IRStaticLists)m_userProfile.private_GetAllStaticLists());
                        default:
                            // Unknown collection types are resolved by collection type with this
                            // profile's login index.
                            return (TCollection)(object)m_parentClass.GetMetadataCollection(typeof(TCollection));
                    }
                }
                catch (COMException e)
                {
                    // Only COM errors are converted; invalid casts and exceptions from the
                    // fallback pass through.
                    throw COMExceptionConverter.Convert(e);
                }
            }

            /// <summary>
            /// Reads one item by id from the COM collection or getter that matches TItem; most
            /// cases index a COM collection with the id's bytes.
            /// </summary>
            public TItem GetMetaItem<TItem>(Id id) 
            {
                try
                {
                    switch (typeof(TItem).FullName)
                    {
                        case "DordeLix.Pivotal.Engine.Types.ClientFiles.ClientFile":
                            {
                                // This recursive call has no ClientFileInfo case, so it lands in
                                // the default branch and the delegate lookup. The file content is
                                // then fetched by the id that lookup returned.
                                var info = this.GetMetaItem<ClientFileInfo>(id);
                                object instance = m_userProfile.private_GetClientFile(info.Id.ToByteArray());
                                return (TItem)(object)new ClientFile(info.Id, info.Name, info.FileVersion, info.CreationTimeUtc, info.LastWriteTimeUtc, instance);
                            }
                        case "DordeLix.Pivotal.Engine.Types.Database.Table":
                            return (TItem)(object)DordeLix.Pivotal.Engine.Types.Database.Table.Create(m_userProfile.Tables[id.ToByteArray()]);
                        case "DordeLix.Pivotal.Engine.Types.DataTemplates.DataTemplate":
                            return (TItem)(object)DataTemplate.Create(m_userProfile.Forms[id.ToByteArray()]);
                        case "DordeLix.Pivotal.Engine.Types.EmailManagement.MailStore":
                            return (TItem)(object)MailStore.Create(m_userProfile.MailStores[id.ToByteArray()]);
                        case "DordeLix.Pivotal.Engine.Types.Legacy.ClientScript":
                            // A fresh client script collection is built on each call and indexed
                            // by id.
                            return (TItem)(object)ClientScriptCollection.Create()[id];
                        case "DordeLix.Pivotal.Engine.Types.Localization.ResourceBundle":
                            // The only case here that accepts a null id, which is passed on as
                            // null bytes. It pairs with the ResourceBundle exemption in the public
                            // overload.
                            return (TItem)(object)DordeLix.Pivotal.Engine.Types.Localization.ResourceBundle.Create(m_userProfile.private_GetLDGroup(id == null ? null : id.ToByteArray()));
                        case "DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMerge":
                            return (TItem)(object)SystemMailMerge.Create(m_userProfile.private_SystemMailMerges[id.ToByteArray()]);
                        case "DordeLix.Pivotal.Engine.Types.MailMerges.UserMailMerge":
                            return (TItem)(object)UserMailMerge.Create(m_userProfile.private_UserMailMerges[id.ToByteArray()]);
                        case "DordeLix.Pivotal.Engine.Types.Reports.SystemReport":
                            return (TItem)(object)SystemReport.Create(m_userProfile.private_SystemReports[id.ToByteArray()]);
                        case "DordeLix.Pivotal.Engine.Types.Reports.SystemReportDescription":
                            return (TItem)(object)SystemReportDescription.Create(m_userProfile.private_GetSystemReportDescriptions()[id.ToByteArray()]);
                        case "DordeLix.Pivotal.Engine.Types.Reports.UserReport":
                            return (TItem)(object)UserReport.Create(m_userProfile.private_UserReports[id.ToByteArray()]);
                        case "DordeLix.Pivotal.Engine.Types.Reports.UserReportDescription":
                            return (TItem)(object)UserReportDescription.Create(m_userProfile.private_GetUserReportDescriptions()[id.ToByteArray()]);
                        case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearch":
                            return (TItem)(object)SystemSearch.Create(m_userProfile.Searches[id.ToByteArray()]);
                        case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearchResultsList":
                            // Search results lists, user searches and static lists are fetched
                            // through private getters and not through collection indexers.
                            return (TItem)(object)SystemSearchResultsList.Create(m_userProfile.private_GetSystemSearchResultsList(id.ToByteArray()));
                        case "DordeLix.Pivotal.Engine.Types.Searches.UserSearch":
                            return (TItem)(object)UserSearch.Create(m_userProfile.private_GetUserSearch(id.ToByteArray()));
                        case "DordeLix.Pivotal.Engine.Types.Searches.UserSearchResultsList":
                            return (TItem)(object)UserSearchResultsList.Create(m_userProfile.private_GetUserSearchResultList(id.ToByteArray()));
                        case "DordeLix.Pivotal.Engine.Types.Security.SecurityGroup":
                            return (TItem)(object)SecurityGroup.Create(m_userProfile.SecurityGroups[id.ToByteArray()]);
                        case "DordeLix.Pivotal.Engine.Types.ServerTasks.ServerTask":
                            return (TItem)(object)ServerTask.Create(m_userProfile.private_ServerTasks[id.ToByteArray()]);
                        case "DordeLix.Pivotal.Engine.Types.StaticLists.StaticList":
                            // The COM result is cast to IRStaticList, which throws if the object
                            // does not implement it.
                            return (TItem)(object)StaticList.Create((IRStaticList)m_userProfile.private_GetStaticList(id.ToByteArray()));
                        default:
                            // Unlisted types are fetched through the delegate fallback by id, with
                            // a null name.
                            return (TItem)(object)m_parentClass.GetMetadataItem(typeof(TItem), id, null);
                    }
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            /// <summary>
            /// Same mapping as the id overload, with the name as key. UserSearchResultsList has no
            /// case here, so by name it goes to the delegate fallback.
            /// </summary>
            public TItem GetMetaItem<TItem>(String name) 
            {
                try
                {
                    switch (typeof(TItem).FullName)
                    {
                        case "DordeLix.Pivotal.Engine.Types.ClientFiles.ClientFile":
                            {
                                // The metadata lookup goes by name; the file content is then
                                // fetched by the id found there.
                                var info = this.GetMetaItem<ClientFileInfo>(name);
                                object instance = m_userProfile.private_GetClientFile(info.Id.ToByteArray());
                                return (TItem)(object)new ClientFile(info.Id, info.Name, info.FileVersion, info.CreationTimeUtc, info.LastWriteTimeUtc, instance);
                            }
                        case "DordeLix.Pivotal.Engine.Types.Database.Table":
                            return (TItem)(object)DordeLix.Pivotal.Engine.Types.Database.Table.Create(m_userProfile.Tables[name]);
                        case "DordeLix.Pivotal.Engine.Types.DataTemplates.DataTemplate":
                            return (TItem)(object)DataTemplate.Create(m_userProfile.Forms[name]);
                        case "DordeLix.Pivotal.Engine.Types.EmailManagement.MailStore":
                            return (TItem)(object)MailStore.Create(m_userProfile.MailStores[name]);
                        case "DordeLix.Pivotal.Engine.Types.Legacy.ClientScript":
                            return (TItem)(object)ClientScriptCollection.Create()[name];
                        case "DordeLix.Pivotal.Engine.Types.Localization.ResourceBundle":
                            // An empty or null name may reach this getter, because the public
                            // overload lets it through for ResourceBundle.
                            return (TItem)(object)DordeLix.Pivotal.Engine.Types.Localization.ResourceBundle.Create(m_userProfile.private_GetLDGroup(name));
                        case "DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMerge":
                            return (TItem)(object)SystemMailMerge.Create(m_userProfile.private_SystemMailMerges[name]);
                        case "DordeLix.Pivotal.Engine.Types.MailMerges.UserMailMerge":
                            return (TItem)(object)UserMailMerge.Create(m_userProfile.private_UserMailMerges[name]);
                        case "DordeLix.Pivotal.Engine.Types.Reports.SystemReport":
                            return (TItem)(object)SystemReport.Create(m_userProfile.private_SystemReports[name]);
                        case "DordeLix.Pivotal.Engine.Types.Reports.SystemReportDescription":
                            return (TItem)(object)SystemReportDescription.Create(m_userProfile.private_GetSystemReportDescriptions()[name]);
                        case "DordeLix.Pivotal.Engine.Types.Reports.UserReport":
                            return (TItem)(object)UserReport.Create(m_userProfile.private_UserReports[name]);
                        case "DordeLix.Pivotal.Engine.Types.Reports.UserReportDescription":
                            return (TItem)(object)UserReportDescription.Create(m_userProfile.private_GetUserReportDescriptions()[name]);
                        case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearch":
                            return (TItem)(object)SystemSearch.Create(m_userProfile.Searches[name]);
                        case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearchResultsList":
                            return (TItem)(object)SystemSearchResultsList.Create(m_userProfile.private_GetSystemSearchResultsList(name));
                        case "DordeLix.Pivotal.Engine.Types.Searches.UserSearch":
                            return (TItem)(object)UserSearch.Create(m_userProfile.private_GetUserSearch(name));
                        case "DordeLix.Pivotal.Engine.Types.Security.SecurityGroup":
                            return (TItem)(object)SecurityGroup.Create(m_userProfile.SecurityGroups[name]);
                        case "DordeLix.Pivotal.Engine.Types.ServerTasks.ServerTask":
                            return (TItem)(object)ServerTask.Create(m_userProfile.private_ServerTasks[name]);
                        case "DordeLix.Pivotal.Engine.Types.StaticLists.StaticList":
                            return (TItem)(object)StaticList.Create((IRStaticList)m_userProfile.private_GetStaticList(name));
                        default:
                            // Unlisted types are fetched through the delegate fallback by name,
                            // with a null id.
                            return (TItem)(object)m_parentClass.GetMetadataItem(typeof(TItem), null, name);
                    }
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            /// <summary>
            /// Handles only Table items directly, reading each related collection from the table's
            /// own COM object cast to IPrivate_Table. Other pairings go to the reflection fallback.
            /// </summary>
            public TCollection GetMetaCollectionForItem<TCollection>(IMetadataItem item)
            {
                try
                {
                    Type metaType = item.GetType();
                    switch (metaType.FullName)
                    {
                        case "DordeLix.Pivotal.Engine.Types.Database.Table":
                            {
                                // Cast by exact type name match, so the runtime object is a Table.
                                Table table = (Table)item;
                                switch (typeof(TCollection).FullName)
                                {
                                    case "DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMergeCollection":
                                        // Each table-level getter below depends on IRTable
                                        // implementing IPrivate_Table; the cast throws otherwise.
                                        return (TCollection)(object)SystemMailMergeCollection.Create(((IPrivate_Table)table.IRTable).private_GetSystemMailMerges());
                                    case "DordeLix.Pivotal.Engine.Types.MailMerges.UserMailMergeCollection":
                                        return (TCollection)(object)UserMailMergeCollection.Create(((IPrivate_Table)table.IRTable).private_GetUserMailMerges());
                                    case "DordeLix.Pivotal.Engine.Types.Reports.SystemReportDescriptionCollection":
                                        return (TCollection)(object)SystemReportDescriptionCollection.Create(((IPrivate_Table)table.IRTable).private_GetSystemReportDescriptions(RetrievalTypeEnum.retrieveKeysAndDescriptions));
                                    case "DordeLix.Pivotal.Engine.Types.Reports.UserReportDescriptionCollection":
                                        return (TCollection)(object)UserReportDescriptionCollection.Create(((IPrivate_Table)table.IRTable).private_GetUserReportDescriptions(RetrievalTypeEnum.retrieveKeysAndDescriptions));
                                    case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearchDescriptionCollection":
                                        return (TCollection)(object)SystemSearchDescriptionCollection.Create(((IPrivate_Table)table.IRTable).private_GetSystemSearchDescriptions(RetrievalTypeEnum.retrieveKeysAndDescriptions));
                                    case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearchResultsListCollection":
                                        return (TCollection)(object)SystemSearchResultsListCollection.Create(((IPrivate_Table)table.IRTable).private_GetSystemSearchResultsLists());
                                    case "DordeLix.Pivotal.Engine.Types.Searches.UserSearchDescriptionCollection":
                                        return (TCollection)(object)UserSearchDescriptionCollection.Create(((IPrivate_Table)table.IRTable).private_GetUserSearchDescriptions(RetrievalTypeEnum.retrieveKeysAndDescriptions));
                                    case "DordeLix.Pivotal.Engine.Types.StaticLists.StaticListCollection":
                                        // Static lists are read through the profile, not the
                                        // table, by passing the table id with the
                                        // keys-and-descriptions retrieval flag.
                                        return (TCollection)(object)StaticListCollection.Create((IRStaticLists)m_userProfile.private_GetStaticLists(table.Id.ToByteArray(), StaticListRetrievalEnum.retrieveKeysAndDescriptions));
                                    default:
                                        // The reflection helper already returns TCollection, so
                                        // this cast changes nothing.
                                        return (TCollection)m_parentClass.GetMetadataCollectionForItem<TCollection>(item);
                                }
                            }
                        default:
                            return (TCollection)m_parentClass.GetMetadataCollectionForItem<TCollection>(item);
                    }
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            /// <summary>
            /// Resolves the results list that goes with a Table, SystemSearch, UserSearch or
            /// StaticList. Any other item type, and any other target type, goes to the reflection
            /// fallback.
            /// </summary>
            public TRelatedItem GetMetaItemForItem<TRelatedItem>(IMetadataItem item)
            {
                try
                {
                    switch (item.GetType().FullName)
                    {
                        case "DordeLix.Pivotal.Engine.Types.Database.Table":
                            switch (typeof(TRelatedItem).FullName)
                            {
                                case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearchResultsList":
                                    // The system list is requested with the table's own id.
                                    return (TRelatedItem)(object)SystemSearchResultsList.Create(m_userProfile.get_SearchResultsList(item.Id.ToByteArray()));
                                case "DordeLix.Pivotal.Engine.Types.Searches.UserSearchResultsList":
                                    // The user variant asks for the table's default list view.
                                    return (TRelatedItem)(object)UserSearchResultsList.Create(m_userProfile.private_GetDefaultListViewForTable(item.Id.ToByteArray()));
                                case "DordeLix.Pivotal.Engine.Types.Searches.SearchResultsList":
                                    {
                                        // For the general SearchResultsList type the user list is
                                        // tried first, and the system list is fetched only when
                                        // that result is null.
                                        var userResultsList = UserSearchResultsList.Create(m_userProfile.private_GetDefaultListViewForTable(item.Id.ToByteArray()));
                                        return userResultsList != null ? (TRelatedItem)(object)userResultsList : (TRelatedItem)(object)SystemSearchResultsList.Create(m_userProfile.get_SearchResultsList(item.Id.ToByteArray()));
                                    }
                                default:
                                    return (TRelatedItem)m_parentClass.GetMetadataItemForItem<TRelatedItem>(item);
                            }
                        case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearch":
                            {
                                // The cast matches the case label, so search holds the same object
                                // as item.
                                var search = item as SystemSearch;
                                switch (typeof(TRelatedItem).FullName)
                                {
                                    case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearchResultsList":
                                        // The system list comes from the search's table, not from
                                        // the search itself.
                                        return (TRelatedItem)(object)SystemSearchResultsList.Create(m_userProfile.get_SearchResultsList(search.Table.Id.ToByteArray()));
                                    case "DordeLix.Pivotal.Engine.Types.Searches.UserSearchResultsList":
                                        var folder = ((IPrivate_Search)search.IRSearch).ObtainListView();
                                        // The list view the search returns may be a system one.
                                        // For the user-list request that yields null instead of an
                                        // item of the wrong kind.
                                        return folder.IsSystem ? (TRelatedItem)(object)null : (TRelatedItem)(object)UserSearchResultsList.Create(folder);
                                    case "DordeLix.Pivotal.Engine.Types.Searches.SearchResultsList":
                                        var folder2 = ((IPrivate_Search)search.IRSearch).ObtainListView();
                                        // For the general type the list view picks the wrapper. A
                                        // system folder is wrapped through its BaseSRL, and a user
                                        // folder is wrapped directly.
                                        if (folder2.IsSystem)
                                            return (TRelatedItem)(object)SystemSearchResultsList.Create(folder2.BaseSRL);
                                        else
                                            return (TRelatedItem)(object)UserSearchResultsList.Create(folder2);
                                    default:
                                        return (TRelatedItem)m_parentClass.GetMetadataItemForItem<TRelatedItem>(item);
                                }
                            }
                        case "DordeLix.Pivotal.Engine.Types.Searches.UserSearch":
                            {
                                // Same steps as for SystemSearch, applied to a user search's
                                // IRSearch.
                                var search = item as UserSearch;
                                switch (typeof(TRelatedItem).FullName)
                                {
                                    case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearchResultsList":
                                        return (TRelatedItem)(object)SystemSearchResultsList.Create(m_userProfile.get_SearchResultsList(search.Table.Id.ToByteArray()));
                                    case "DordeLix.Pivotal.Engine.Types.Searches.UserSearchResultsList":
                                        var folder = ((IPrivate_Search)search.IRSearch).ObtainListView();
                                        return folder.IsSystem ? (TRelatedItem)(object)null : (TRelatedItem)(object)UserSearchResultsList.Create(folder);
                                    case "DordeLix.Pivotal.Engine.Types.Searches.SearchResultsList":
                                        var folder2 = ((IPrivate_Search)search.IRSearch).ObtainListView();
                                        if (folder2.IsSystem)
                                            return (TRelatedItem)(object)SystemSearchResultsList.Create(folder2.BaseSRL);
                                        else
                                            return (TRelatedItem)(object)UserSearchResultsList.Create(folder2);
                                    default:
                                        return (TRelatedItem)m_parentClass.GetMetadataItemForItem<TRelatedItem>(item);
                                }
                            }
                        case "DordeLix.Pivotal.Engine.Types.StaticLists.StaticList":
                            {
                                // Static lists obtain their list view through
                                // private_ObtainListView on the IPrivate_StaticList cast; the rest
                                // matches the search cases.
                                var list = item as StaticList;
                                switch (typeof(TRelatedItem).FullName)
                                {
                                    case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearchResultsList":
                                        // The system list for a static list is the one for the
                                        // table the list belongs to.
                                        return (TRelatedItem)(object)SystemSearchResultsList.Create(m_userProfile.get_SearchResultsList(list.Table.Id.ToByteArray()));
                                    case "DordeLix.Pivotal.Engine.Types.Searches.UserSearchResultsList":
                                        var folder = ((IPrivate_StaticList)list.IRStaticList).private_ObtainListView();
                                        return folder.IsSystem ? (TRelatedItem)(object)null : (TRelatedItem)(object)UserSearchResultsList.Create(folder);
                                    case "DordeLix.Pivotal.Engine.Types.Searches.SearchResultsList":
                                        var folder2 = ((IPrivate_StaticList)list.IRStaticList).private_ObtainListView();
                                        if (folder2.IsSystem)
                                            return (TRelatedItem)(object)SystemSearchResultsList.Create(folder2.BaseSRL);
                                        else
                                            return (TRelatedItem)(object)UserSearchResultsList.Create(folder2);
                                    default:
                                        return (TRelatedItem)m_parentClass.GetMetadataItemForItem<TRelatedItem>(item);
                                }
                            }
                        default:
                            // Item types with no case here are resolved by reflection.
                            return (TRelatedItem)m_parentClass.GetMetadataItemForItem<TRelatedItem>(item);
                    }
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            /// <summary>
            /// Creates empty items. The mail merge is created with false here, where ProxyHelper
            /// passes true.
            /// </summary>
            public TItem NewMetaItem<TItem>() 
            {
                try
                {
                    switch (typeof(TItem).FullName)
                    {
                        case "DordeLix.Pivotal.Engine.Types.MailMerges.UserMailMerge":
                            return (TItem)(object)UserMailMerge.CreateNew(false);
                        case "DordeLix.Pivotal.Engine.Types.Reports.UserReport":
                            return (TItem)(object)UserReport.Create(m_userProfile.private_CreateNewUserReport());
                        case "DordeLix.Pivotal.Engine.Types.Searches.UserSearch":
                            return (TItem)(object)UserSearch.Create(m_userProfile.private_CreateNewSearch());
                        case "DordeLix.Pivotal.Engine.Types.StaticLists.StaticList":
                            // The empty COM static list is wrapped with true as the second
                            // argument.
                            return (TItem)(object)StaticList.Create((IRStaticList)m_userProfile.private_CreateEmptyStaticList(), true);
                        default:
                            throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnknownMetaItemType, typeof(TItem).FullName));
                    }
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            /// <summary>
            /// TNewItem chooses what is built, and the runtime type of item chooses the overload.
            /// For example, a UserReport from a SearchResultsList uses the list-based CreateNew,
            /// and anything that is neither Report nor SearchResultsList is refused.
            /// </summary>
            public TNewItem NewMetaItem<TNewItem>(IMetadataItem item)
            {
                try
                {
                    switch (typeof(TNewItem).FullName)
                    {
                        case "DordeLix.Pivotal.Engine.Types.MailMerges.UserMailMerge":
                            if (typeof(MailMerge).IsInstanceOfType(item))
                                return (TNewItem)(object)UserMailMerge.CreateNew((MailMerge)item, false);
                            throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnknownMetaItemType, item.GetType().FullName));
                        case "DordeLix.Pivotal.Engine.Types.Reports.UserReport":
                            // Report is tested before SearchResultsList, so an object that is both
                            // is copied as a report.
                            if (typeof(Report).IsInstanceOfType(item))
                                return (TNewItem)(object)UserReport.CreateNew(m_userProfile, (Report)item);
                            else if (typeof(SearchResultsList).IsInstanceOfType(item))
                                return (TNewItem)(object)UserReport.CreateNew(m_userProfile, (SearchResultsList)item);
                            throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnknownMetaItemType, item.GetType().FullName));
                        case "DordeLix.Pivotal.Engine.Types.Searches.UserSearch":
                            if (typeof(Search).IsInstanceOfType(item))
                                return (TNewItem)(object)UserSearch.CreateNew(m_userProfile, (Search)item);
                            else if (typeof(Table).IsInstanceOfType(item))
                                return (TNewItem)(object)UserSearch.CreateNew(m_userProfile, (Table)item);
                            throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnknownMetaItemType, item.GetType().FullName));
                        case "DordeLix.Pivotal.Engine.Types.Searches.UserSearchResultsList":
                            if (typeof(SystemSearchResultsList).IsInstanceOfType(item))
                            {
                                SystemSearchResultsList listView = (SystemSearchResultsList)item;
                                // The user list is built over the system list's IRListView, so it
                                // starts from that list view.
                                return (TNewItem)(object)UserSearchResultsList.Create(listView.IRListView);
                            }
                            throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnknownMetaItemType, item.GetType().FullName));
                        case "DordeLix.Pivotal.Engine.Types.StaticLists.StaticList":
                            if (typeof(StaticList).IsInstanceOfType(item))
                                return (TNewItem)(object)StaticList.CreateNew(m_userProfile, (StaticList)item);
                            throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnknownMetaItemType, item.GetType().FullName));
                        default:
                            // Refusal of an unsupported target type names TNewItem, whereas the
                            // refusals above name the source item's type.
                            throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnknownMetaItemType, typeof(TNewItem).FullName));
                    }
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            /// <summary>
            /// Mail merges, reports and searches are saved with the owning profile. StaticList.Save
            /// takes no profile.
            /// </summary>
            public void SaveMetaItem(IMetadataItem item)
            {
                try
                {
                    switch (item.GetType().FullName)
                    {
                        case "DordeLix.Pivotal.Engine.Types.MailMerges.UserMailMerge":
                            ((UserMailMerge)item).Save(m_parentClass);
                            return;
                        case "DordeLix.Pivotal.Engine.Types.Reports.UserReport":
                            ((UserReport)item).Save(m_parentClass);
                            return;
                        case "DordeLix.Pivotal.Engine.Types.Searches.UserSearch":
                            ((UserSearch)item).Save(m_parentClass);
                            return;
                        case "DordeLix.Pivotal.Engine.Types.StaticLists.StaticList":
                            ((StaticList)item).Save();
                            return;
                        default:
                            throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnknownMetaItemType, item.GetType().FullName));
                    }
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            /// <summary>
            /// Each delete goes through the matching private_Delete member with the id's bytes, and
            /// unlisted types are refused before any COM call.
            /// </summary>
            public void DeleteMetaItem<TItem>(Id id) 
            {
                try
                {
                    switch (typeof(TItem).FullName)
                    {
                        case "DordeLix.Pivotal.Engine.Types.MailMerges.UserMailMerge":
                            m_userProfile.private_DeleteUserMailMerge(id.ToByteArray());
                            return;
                        case "DordeLix.Pivotal.Engine.Types.Reports.UserReport":
                            m_userProfile.private_DeleteUserReport(id.ToByteArray());
                            return;
                        case "DordeLix.Pivotal.Engine.Types.Searches.UserSearch":
                            m_userProfile.private_DeleteSearch(id.ToByteArray());
                            return;
                        case "DordeLix.Pivotal.Engine.Types.Searches.UserSearchResultsList":
                            m_userProfile.private_DeleteUserSearchResultsList(id.ToByteArray());
                            return;
                        case "DordeLix.Pivotal.Engine.Types.StaticLists.StaticList":
                            m_userProfile.private_DeleteStaticList(id.ToByteArray());
                            return;
                        default:
                            throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnknownMetaItemType, typeof(TItem).FullName));
                    }
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            /// <summary>
            /// Reads settings from permission getters on the COM profile. A handled item type with
            /// an unsupported TSettings gets ArgumentException, which the TryGet variants turn into
            /// false.
            /// </summary>
            public TSettings GetMetaSettings<TSettings>(IMetadataItem item)
            {
                try
                {
                    switch (item.GetType().FullName)
                    {
                        case "DordeLix.Pivotal.Engine.Types.Database.Table":
                            switch (typeof(TSettings).FullName)
                            {
                                case "DordeLix.Pivotal.Engine.Types.Security.TableSettings":
                                    // Three separate COM calls with the same id bytes build table
                                    // permissions, quick-search allowance and full-text-search
                                    // allowance.
                                    return (TSettings)(object)new TableSettings(m_userProfile.get_TablePermissions(item.Id.ToByteArray()),
                                                                                m_userProfile.get_QuickSearchAllowed(item.Id.ToByteArray()),
                                                                                m_userProfile.get_FullTextSearchAllowed(item.Id.ToByteArray()));
                            }
                            // Reached when the inner switch has no case for TSettings; the
                            // parameter name reported is the type parameter's.
                            throw new ArgumentException(CoreResource.UnknownMetaSettingsType, "TSettings");
                        case "DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMerge":
                            switch (typeof(TSettings).FullName)
                            {
                                case "DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMergeSettings":
                                    return (TSettings)(object)new SystemMailMergeSettings(m_userProfile.get_LetterExpressPermissions(item.Id.ToByteArray()));
                            }
                            throw new ArgumentException(CoreResource.UnknownMetaSettingsType, "TSettings");
                        case "DordeLix.Pivotal.Engine.Types.Reports.UserReport":
                            switch (typeof(TSettings).FullName)
                            {
                                case "DordeLix.Pivotal.Engine.Types.Reports.UserReportSettings":
                                    return (TSettings)(object)new UserReportSettings(m_userProfile.get_ReportPermissions(item.Id.ToByteArray()));
                            }
                            throw new ArgumentException(CoreResource.UnknownMetaSettingsType, "TSettings");
                    }
                    // Other item types require their collection to implement
                    // IMetaSettingsProvider<TSettings>. If it does not, the cast throws
                    // InvalidCastException, which the TryGet variants do not catch.
                    return ((IMetaSettingsProvider<TSettings>)m_parentClass.GetMetadataCollectionByMetadataType(item.GetType()))[item];
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            /// <summary>
            /// Same cases as the item overload, but chosen by TItem because only the id is known.
            /// </summary>
            public TSettings GetMetaSettings<TSettings, TItem>(Id id)
            {
                try
                {
                    switch (typeof(TItem).FullName)
                    {
                        case "DordeLix.Pivotal.Engine.Types.Database.Table":
                            switch (typeof(TSettings).FullName)
                            {
                                case "DordeLix.Pivotal.Engine.Types.Security.TableSettings":
                                    return (TSettings)(object)new TableSettings(m_userProfile.get_TablePermissions(id.ToByteArray()),
                                                                                m_userProfile.get_QuickSearchAllowed(id.ToByteArray()),
                                                                                m_userProfile.get_FullTextSearchAllowed(id.ToByteArray()));
                            }
                            throw new ArgumentException(CoreResource.UnknownMetaSettingsType, "TSettings");
                        case "DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMerge":
                            switch (typeof(TSettings).FullName)
                            {
                                case "DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMergeSettings":
                                    return (TSettings)(object)new SystemMailMergeSettings(m_userProfile.get_LetterExpressPermissions(id.ToByteArray()));
                            }
                            throw new ArgumentException(CoreResource.UnknownMetaSettingsType, "TSettings");
                        case "DordeLix.Pivotal.Engine.Types.Reports.UserReport":
                            switch (typeof(TSettings).FullName)
                            {
                                case "DordeLix.Pivotal.Engine.Types.Reports.UserReportSettings":
                                    return (TSettings)(object)new UserReportSettings(m_userProfile.get_ReportPermissions(id.ToByteArray()));
                            }
                            throw new ArgumentException(CoreResource.UnknownMetaSettingsType, "TSettings");
                    }
                    return ((IMetaSettingsProvider<TSettings>)m_parentClass.GetMetadataCollectionByMetadataType(typeof(TItem)))[id];
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            /// <summary>
            /// The COM permission getters take the name directly, so no id lookup comes first.
            /// </summary>
            public TSettings GetMetaSettings<TSettings, TItem>(string name)
            {
                try
                {
                    switch (typeof(TItem).FullName)
                    {
                        case "DordeLix.Pivotal.Engine.Types.Database.Table":
                            switch (typeof(TSettings).FullName)
                            {
                                case "DordeLix.Pivotal.Engine.Types.Security.TableSettings":
                                    return (TSettings)(object)new TableSettings(m_userProfile.get_TablePermissions(name), m_userProfile.get_QuickSearchAllowed(name),
                                                                                m_userProfile.get_FullTextSearchAllowed(name));
                            }
                            throw new ArgumentException(CoreResource.UnknownMetaSettingsType, "TSettings");
                        case "DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMerge":
                            switch (typeof(TSettings).FullName)
                            {
                                case "DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMergeSettings":
                                    return (TSettings)(object)new SystemMailMergeSettings(m_userProfile.get_LetterExpressPermissions(name));
                            }
                            throw new ArgumentException(CoreResource.UnknownMetaSettingsType, "TSettings");
                        case "DordeLix.Pivotal.Engine.Types.Reports.UserReport":
                            switch (typeof(TSettings).FullName)
                            {
                                case "DordeLix.Pivotal.Engine.Types.Reports.UserReportSettings":
                                    return (TSettings)(object)new UserReportSettings(m_userProfile.get_ReportPermissions(name));
                            }
                            throw new ArgumentException(CoreResource.UnknownMetaSettingsType, "TSettings");
                    }
                    return ((IMetaSettingsProvider<TSettings>)m_parentClass.GetMetadataCollectionByMetadataType(typeof(TItem)))[name];
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            public CultureInfo CultureInfo
            {
                get
                {
                    try
                    {
                        // The locale value is cast to int and passed to the CultureInfo(int)
                        // constructor, which treats it as a culture identifier.
                        return new CultureInfo((int)m_userProfile.GetLocale());
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }
            public string LoginType
            {
                get
                {
                    try
                    {
                        return m_userProfile.LoginType;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }
            public int LoginTypeIndex
            {
                get
                {
                    try
                    {
                        // Read from COM on every access, including every delegate fallback that
                        // passes the login index.
                        return m_userProfile.private_LoginTypeIndex;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public string SecurityGroupsHash
            {
                get
                {
                    // The COM backend has no security groups hash and returns an empty string,
                    // never null.
                    return String.Empty;
                }
            }

            public FormulaTracker GetFormulaTrackerFromCache(DataTemplate dataTemplate)
            {
                // Formula trackers are cached only in proxy mode.
                throw new NotSupportedException();
            }

            public void AddFormulaTrackerToCache(DataTemplate dataTemplate, FormulaTracker formulaTracker)
            {
                throw new NotSupportedException();
            }

            #endregion
        }

        #endregion

        #region helper class ProxyHelper

        /// <summary>
        /// Proxy backend. The profile comes from one stream read at construction, and each metadata
        /// request becomes a named CallServerMethod call whose byte reply StreamReaderHelper
        /// decodes. Tables and data templates are cached per profile, so repeated lookups avoid the
        /// server.
        /// </summary>
        private class ProxyHelper : IHelper
        {
            #region fields

            private Id m_userId;
            private String m_userName;
            private Id m_employeeId;
            private String m_emailAddress;
            private String m_employeeName;
            private Id m_contactId;
            private TimeZoneInformation m_timeZone;
            private CultureInfo m_cultureInfo;
            private String m_loginType;
            private Int32 m_loginIndex;
            private SystemProxyHelper m_systemProxyHelper;
            private UserInfo m_userInfo;
            /// <summary>
            /// The tables the user holds security entries for, read once at construction. It gates
            /// GetMetaItem&lt;Table&gt;, defines which ids TableCollection loads, and supplies the
            /// table settings.
            /// </summary>
            private TableSecurityCollection m_tableSecurityCollection;
            /// <summary>
            /// Guards m_tablesMap. Its upgradeable mode lets one thread re-check the cache and then
            /// move to write mode without releasing the lock.
            /// </summary>
            private ReaderWriterLockSlim m_tablesMapLock = new ReaderWriterLockSlim();
            /// <summary>
            /// Table cache keyed by table Id; it only grows and starts empty.
            /// </summary>
            private Dictionary<Id, Table> m_tablesMap;
            private UserProfile m_parentClass;
            /// <summary>
            /// Data template cache, given StringComparer.OrdinalIgnoreCase. Both GetDataTemplate
            /// overloads look entries up in it, by id and by name.
            /// </summary>
            private MetaItemDictionary<DataTemplate> m_dataTemplatesCache = new MetaItemDictionary<DataTemplate>(StringComparer.OrdinalIgnoreCase);
            private ReaderWriterLockSlim m_dataTemplatesCacheLock = new ReaderWriterLockSlim();
            /// <summary>
            /// Null when the server is older than SERVER_VERSION_SP13, because the constructor
            /// skips that read.
            /// </summary>
            private String m_securityGroupsHash;

            /// <summary>
            /// Formula trackers keyed by the template's Id; the first one stored for an id is kept.
            /// </summary>
            private Dictionary<Id, FormulaTracker> m_dataTemplateFormulaTrackers = new Dictionary<Id, FormulaTracker>();
            private ReaderWriterLockSlim m_dataTemplateFormulaTrackersLock = new ReaderWriterLockSlim();

            #endregion

            #region ctors

            /// <summary>
            /// The read order below is the wire format and must match the writer exactly. An extra
            /// or missing read shifts every later field.
            /// </summary>
            internal ProxyHelper(StreamReaderHelper reader, SystemProxyHelper systemProxyHelper, UserInfo userInfo, UserProfile parentClass)
            {
                m_systemProxyHelper = systemProxyHelper;
                m_userInfo = userInfo;
                m_parentClass = parentClass;

                // Ids are read as Id.IdLength raw bytes; names and other strings use
                // ReadAsCRString.
                m_userId = Id.Create(reader.ReadBytes(Id.IdLength));
                m_userName = reader.ReadAsCRString();
                m_employeeId = Id.Create(reader.ReadBytes(Id.IdLength));
                m_employeeName = reader.ReadAsCRString();
                m_contactId = Id.Create(reader.ReadBytes(Id.IdLength));
                m_timeZone = TimeZoneInformation.FromTziString(reader.ReadAsCRString());
                // An integer the CultureInfo(int) constructor does not know makes construction
                // throw CultureNotFoundException.
                m_cultureInfo = new CultureInfo(reader.ReadInt());
                m_loginType = reader.ReadAsCRString();
                m_loginIndex = reader.ReadInt();
                // The table security block is decoded by TableSecurityCollection.Create from the
                // same reader, so it advances the stream too.
                m_tableSecurityCollection = TableSecurityCollection.Create(reader);
                m_tablesMap = new Dictionary<Id, Table>();
                // The hash is in the stream only for servers at or above SERVER_VERSION_SP13. For
                // an older server the next string is the email address, and reading a hash there
                // would take the email as the hash.
                if (systemProxyHelper.ServerVersion >= SystemProxyHelper.SERVER_VERSION_SP13)
                {
                    m_securityGroupsHash = reader.ReadAsCRString();
                }
                m_emailAddress = reader.ReadAsCRString();
            }

            #endregion

            #region IHelper members

            #region table

            /// <summary>
            /// Loads a table with double-checked caching. A read lock serves hits, an upgradeable
            /// lock re-checks for a table another thread added meanwhile, and a write lock covers
            /// the server fetch and insert.
            /// </summary>
            private Table GetTable(Id tableId,
                                   Boolean ignoreSecurity)
            {
                // Only GetMetaItem<Table> passes false. A table the user has no security entry for
                // then gets a bare ArgumentException before any cache or server access.
                if (!ignoreSecurity && !m_tableSecurityCollection.Contains(tableId))
                    throw new ArgumentException();

                Table value;
                using (ReadLockManager readLock = new ReadLockManager(m_tablesMapLock))
                {
                    readLock.Lock();
                    // Fast path: cache hits take only the shared read lock, so many readers can
                    // proceed together.
                    if (m_tablesMap.TryGetValue(tableId, out value))
                        return value;
                }

                using (UpgradeableLockManager upgradeableLock = new UpgradeableLockManager(m_tablesMapLock))
                {
                    upgradeableLock.Lock();
                    // The read lock was released before the upgradeable one was taken, so another
                    // thread may have loaded the table in between; this second check returns its
                    // copy.
                    if (m_tablesMap.TryGetValue(tableId, out value))
                        return value;

                    using (WriteLockManager writeLock = new WriteLockManager(m_tablesMapLock))
                    {
                        writeLock.Lock();

                        // The server call runs while the write lock is held, so every other table
                        // lookup waits for the round trip.
                        using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetTable", tableId.ToByteArray()) as Byte[]))
                            value = Table.Create(reader, m_parentClass);

                        // Stored under the id decoded from the reply, which later lookups use as
                        // the key.
                        m_tablesMap.Add(value.Id, value);

                        return value;
                    }
                }
            }

            /// <summary>
            /// Loads many tables with one server call for the misses. The upgradeable lock is held
            /// across the whole check and fill, so concurrent callers do not both fetch the same
            /// ids.
            /// </summary>
            private List<Table> GetTables(List<Id> tableIds)
            {
                List<Byte[]> tableIdsWithoutCache = new List<Byte[]>();
                List<Table> result = new List<Table>();
                using (UpgradeableLockManager upgradeableLock = new UpgradeableLockManager(m_tablesMapLock))
                {
                    upgradeableLock.Lock();
                    foreach (Id tableId in tableIds)
                    {
                        // Hits are added to the result in request order; misses are saved as raw
                        // bytes for the batch request.
                        if (m_tablesMap.ContainsKey(tableId))
                            result.Add(m_tablesMap[tableId]);
                        else
                            tableIdsWithoutCache.Add(tableId.ToByteArray());
                    }

                    // When every id is cached, no write lock is taken and no server call is made.
                    if (tableIdsWithoutCache.Count == 0)
                        return result;

                    using (WriteLockManager writeLock = new WriteLockManager(m_tablesMapLock))
                    {
                        writeLock.Lock();

                        // The first argument is an empty object array, the second the missing ids;
                        // both byref flags are false.
                        Object[] parameters = new Object[] { new Object[0], tableIdsWithoutCache.ToArray<Object>() };
                        Boolean[] byRefParameters = new Boolean[2];
                        foreach (Object objResult in m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetTablesAndSearchResults", parameters, byRefParameters) as Object[])
                        {
                            using (StreamReaderHelper reader = new StreamReaderHelper((Byte[])objResult))
                            {
                                // The reply is an object array with one serialized table per
                                // element. Fetched tables follow the cached ones, so requesting A,
                                // B, C with only B cached returns B, then the others in reply
                                // order.
                                Table value = Table.Create(reader, m_parentClass);
                                result.Add(value);
                                m_tablesMap.Add(value.Id, value);
                            }
                        }

                        return result;
                    }
                }
            }

            #endregion

            #region DataTemplate

            /// <summary>
            /// Unlike GetTable, the server fetch runs without any lock held. Two threads that miss
            /// at once may both fetch, and the re-check under the write lock keeps the first one
            /// cached.
            /// </summary>
            private DataTemplate GetDataTemplate(Id id)
            {
                using (ReadLockManager manager = new ReadLockManager(m_dataTemplatesCacheLock))
                {
                    manager.Lock();
                    if (m_dataTemplatesCache.Contains(id))
                        return m_dataTemplatesCache[id];
                }

                using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetForm", id.ToByteArray()) as Byte[]))
                {
                    DataTemplate dataTemplate = DataTemplate.Create(reader, m_parentClass);
                    using (WriteLockManager writeLock = new WriteLockManager(m_dataTemplatesCacheLock))
                    {
                        writeLock.Lock();
                        // A template another thread cached meanwhile is returned, and the one just
                        // decoded is discarded.
                        if (m_dataTemplatesCache.Contains(id))
                            return m_dataTemplatesCache[id];

                        m_dataTemplatesCache.Add(dataTemplate);
                        return dataTemplate;
                    }
                }
            }

            /// <summary>
            /// Same pattern by name; the name goes to the server as a plain string argument.
            /// </summary>
            private DataTemplate GetDataTemplate(String name)
            {
                using (ReadLockManager manager = new ReadLockManager(m_dataTemplatesCacheLock))
                {
                    manager.Lock();
                    if (m_dataTemplatesCache.Contains(name))
                        return m_dataTemplatesCache[name];
                }

                using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetForm", name) as Byte[]))
                {
                    DataTemplate dataTemplate = DataTemplate.Create(reader, m_parentClass);
                    using (WriteLockManager writeLock = new WriteLockManager(m_dataTemplatesCacheLock))
                    {
                        writeLock.Lock();
                        // The losing thread returns the cached copy, so all callers share one
                        // template object for that name.
                        if (m_dataTemplatesCache.Contains(name))//check if someone added to the cache in the name when our guy was trying to access it.
                            return m_dataTemplatesCache[name];

                        m_dataTemplatesCache.Add(dataTemplate);
                        return dataTemplate;
                    }
                }
            }

            public FormulaTracker GetFormulaTrackerFromCache(DataTemplate dataTemplate)
            {
                using (ReadLockManager manager = new ReadLockManager(m_dataTemplateFormulaTrackersLock))
                {
                    manager.Lock();
                    FormulaTracker formulaTracker;
                    // Returns null when no tracker has been stored for the template's id.
                    return m_dataTemplateFormulaTrackers.TryGetValue(dataTemplate.Id, out formulaTracker) ? formulaTracker : null;
                }
            }

            public void AddFormulaTrackerToCache(DataTemplate dataTemplate, FormulaTracker formulaTracker)
            {
                // The upgradeable lock lets the existence check and the insert run without another
                // writer slipping in between.
                using (UpgradeableLockManager manager = new UpgradeableLockManager(m_dataTemplateFormulaTrackersLock))
                {
                    manager.Lock();
                    // A tracker already stored for this template is kept, and the new one is
                    // dropped without notice.
                    if (m_dataTemplateFormulaTrackers.ContainsKey(dataTemplate.Id))
                        return;

                    using (WriteLockManager writeLock = new WriteLockManager(m_dataTemplateFormulaTrackersLock))
                    {
                        writeLock.Lock();
                        m_dataTemplateFormulaTrackers.Add(dataTemplate.Id, formulaTracker);
                        return;
                    }
                }
            }
            #endregion

            public DordeLix.Pivotal.Engine.Types.Database.Table GetTable(Id id)
            {
                // The public table lookup skips the security check, which only GetMetaItem<Table>
                // applies.
                return this.GetTable(id, true);
            }

            public IRUserProfile IRUserProfile
            {
                get
                {
                    // Proxy mode has no COM profile.
                    return null;
                }
            }

            public SystemProxyHelper SystemProxyHelper
            {
                get
                {
                    return m_systemProxyHelper;
                }
            }

            public Column GetColumn(Id columnId)
            {
                // SystemProxyHelper maps the column to its table. The table is then loaded without
                // the security check, and its Columns indexer decides what an unknown column id
                // does.
                Id tableId = m_systemProxyHelper.GetTableIdForColumnId(columnId);
                return this.GetTable(tableId, true).Columns[columnId];
            }

            public UserInfo UserInfo
            {
                get
                {
                    return m_userInfo;
                }
            }

            public Id UserId
            {
                get
                {
                    return m_userId;
                }
            }

            public string UserName
            {
                get
                {
                    return m_userName;
                }
            }

            public Id EmployeeId
            {
                get
                {
                    return m_employeeId;
                }
            }

            public string EmployeeName
            {
                get
                {
                    return m_employeeName;
                }
            }

            public string EmailAddress
            {
                get
                {
                    return m_emailAddress;
                }
            }

            public Id ContactId
            {
                get
                {
                    return m_contactId;
                }
            }

            public TimeZoneInformation TimeZoneInformation
            {
                get
                {
                    return m_timeZone;
                }
            }

            /// <summary>
            /// Maps each known collection type to a named server method and decodes the reply.
            /// Types without a case here, such as DataTemplateCollection, go to the delegate
            /// fallback.
            /// </summary>
            public TCollection GetMetaCollection<TCollection>() 
            {
                switch (typeof(TCollection).FullName)
                {
                    case "DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMergeCollection":
                        {
                            // The cast to object makes the params array hold one null argument
                            // rather than being a null array itself.
                            using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetSystemMailMerges", (Object)null) as Byte[]))
                                return (TCollection)(object)SystemMailMergeCollection.Create(reader, m_parentClass);
                        }
                    case "DordeLix.Pivotal.Engine.Types.MailMerges.UserMailMergeCollection":
                        {
                            using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetUserMailMerges", (Object)null) as Byte[]))
                                return (TCollection)(object)UserMailMergeCollection.Create(reader, m_parentClass);
                        }
                    case "DordeLix.Pivotal.Engine.Types.Database.TableCollection":
                        {
                            // Only ids in the security collection are requested, so the collection
                            // holds just the tables the user has entries for. Loading it also
                            // fills the table cache.
                            List<Id> tableIds = m_tableSecurityCollection.Select(x => x.TableId).ToList();
                            return (TCollection)(object)TableCollection.Create(this.GetTables(tableIds));
                        }
                    case "DordeLix.Pivotal.Engine.Types.Reports.SystemReportDescriptionCollection":
                        {
                            using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetSystemReportDescriptions", (Object)null) as Byte[]))
                                return (TCollection)(object)SystemReportDescriptionCollection.Create(reader, m_parentClass);
                        }
                    case "DordeLix.Pivotal.Engine.Types.Reports.UserReportDescriptionCollection":
                        {
                            using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetUserReportDescriptions", (Object)null) as Byte[]))
                                return (TCollection)(object)UserReportDescriptionCollection.Create(reader, m_parentClass);
                        }
                    case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearchDescriptionCollection":
                        {
                            using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetSystemSearchDescriptions", (Object)null) as Byte[]))
                                return (TCollection)(object)SystemSearchDescriptionCollection.Create(reader);
                        }
                    case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearchCollection":
                        {
                            using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetSystemSearches", (Object)null) as Byte[]))
                                return (TCollection)(object)SystemSearchCollection.Create(reader, m_parentClass);
                        }
                    case "DordeLix.Pivotal.Engine.Types.Searches.UserSearchDescriptionCollection":
                        {
                            using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetUserSearchDescriptions", (Object)null) as Byte[]))
                                return (TCollection)(object)UserSearchDescriptionCollection.Create(reader);
                        }
                    case "DordeLix.Pivotal.Engine.Types.Security.SecurityGroupCollection":
                        {
                            // This server method takes no argument beyond the profile.
                            using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetSecurityGroups") as Byte[]))
                                return (TCollection)(object)SecurityGroupCollection.Create(reader);
                        }
                    case "DordeLix.Pivotal.Engine.Types.StaticLists.StaticListCollection":
                        {
                            // The second slot carries a list id or name in the single-list lookups
                            // and the table id goes in the third for table-scoped lists; here the
                            // second is DBNull.Value and the third null. The reply is a DataTable,
                            // not bytes.
                            Object[] parameters = new Object[] { (Int32)StaticListRetrievalEnum.retrieveKeysAndDescriptions, DBNull.Value, null };
                            Boolean[] byRefParameters = new Boolean[3];
                            DataTable staticListsRecordSet = m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetStaticListsRecordSet",
                                                                                                  parameters, byRefParameters) as DataTable;
                            return (TCollection)(object)StaticListCollection.Create(staticListsRecordSet, m_parentClass);
                        }
                    case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearchResultsListCollection":
                        {
                            using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetSystemSearchList") as Byte[]))
                                return (TCollection)(object)SystemSearchResultsListCollection.Create(reader, m_parentClass);
                        }
                    default:
                        // Unlisted collection types are resolved by collection type through the
                        // delegate.
                        return (TCollection)m_parentClass.GetMetadataCollection(typeof(TCollection));
                }
            }

            /// <summary>
            /// Fetches one item by id through named server methods. For paired system and user
            /// types, it refuses an id of the wrong kind before contacting the server.
            /// </summary>
            public TItem GetMetaItem<TItem>(Id id) 
            {
                switch (typeof(TItem).FullName)
                {
                    case "DordeLix.Pivotal.Engine.Types.ClientFiles.ClientFile":
                        {
                            // ClientFileInfo has no case, so this recursive lookup uses the
                            // delegate fallback. The file content is then fetched with the
                            // requested id.
                            var info = this.GetMetaItem<ClientFileInfo>(id);
                            Object instance = m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetClientFile", id.ToByteArray()) as Byte[];
                            return (TItem)(object)new ClientFile(info.Id, info.Name, info.FileVersion, info.CreationTimeUtc, info.LastWriteTimeUtc, instance);
                        }
                    case "DordeLix.Pivotal.Engine.Types.Database.Table":
                        // Passes false, so a table without a security entry for this user is
                        // refused with ArgumentException.
                        return (TItem)(object)this.GetTable(id, false);
                    case "DordeLix.Pivotal.Engine.Types.DataTemplates.DataTemplate":
                        return (TItem)(object)this.GetDataTemplate(id);
                    case "DordeLix.Pivotal.Engine.Types.Localization.ResourceBundle":
                        // The null id the public method lets through for ResourceBundle ends here
                        // as ArgumentOutOfRangeException.
                        if (id == null)
                            throw new ArgumentOutOfRangeException("id");
                        return (TItem)(object)m_systemProxyHelper.GetResourceBundle(id, m_parentClass);
                    case "DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMerge":
                        // System and user mail merges share the GetLetterExpress call, so
                        // Id.IsSystemId decides which kinds of id each type accepts. A mismatch
                        // gives ArgumentException without a server call.
                        if (id.IsSystemId)
                        {
                            using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetLetterExpress", id.ToByteArray()) as Byte[]))
                                return (TItem)(object)SystemMailMerge.Create(reader, m_parentClass);
                        }
                        else
                            throw new ArgumentException(CoreResource.ItemIdNotFound, "id");
                    case "DordeLix.Pivotal.Engine.Types.MailMerges.UserMailMerge":
                        if (!id.IsSystemId)
                        {
                            using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetLetterExpress", id.ToByteArray()) as Byte[]))
                                return (TItem)(object)UserMailMerge.Create(reader, m_parentClass);
                        }
                        else
                            throw new ArgumentException(CoreResource.ItemIdNotFound, "id");
                    case "DordeLix.Pivotal.Engine.Types.Reports.SystemReport":
                        if (id.IsSystemId)
                        {
                            // The arguments are an output slot, the system flag and the id. Only
                            // the first is flagged true in byRefParameters.
                            Object[] parameters = new Object[] { null, true, id.ToByteArray() };
                            Boolean[] byRefParameters = new Boolean[] { true, false, false };
                            using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetReport", parameters, byRefParameters) as Byte[]))
                                return (TItem)(object)SystemReport.Create(reader, m_parentClass);
                        }
                        else
                            throw new ArgumentException(CoreResource.ItemIdNotFound, "id");
                    case "DordeLix.Pivotal.Engine.Types.Reports.UserReport":
                        if (!id.IsSystemId)
                        {
                            Object[] parameters = new Object[] { null, false, id.ToByteArray() };
                            Boolean[] byRefParameters = new Boolean[] { true, false, false };
                            using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetReport", parameters, byRefParameters) as Byte[]))
                                return (TItem)(object)UserReport.Create(reader, m_parentClass);
                        }
                        else
                            throw new ArgumentException(CoreResource.ItemIdNotFound, "id");
                    case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearch":
                        if (id.IsSystemId)
                        {
                            using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetSearch", id.ToByteArray()) as Byte[]))
                                return (TItem)(object)SystemSearch.Create(reader, m_parentClass);
                        }
                        else
                            throw new ArgumentException(CoreResource.ItemIdNotFound, "id");
                    case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearchResultsList":
                        // No system-id check is made for this type; the server call decides.
                        using (StreamReaderHelper pReader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetSearchResultsList", id.ToByteArray()) as Byte[]))
                            return (TItem)(object)SystemSearchResultsList.Create(pReader, m_parentClass);
                    case "DordeLix.Pivotal.Engine.Types.Searches.UserSearch":
                        if (!id.IsSystemId)
                        {
                            using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetUserSearch", id.ToByteArray()) as Byte[]))
                                return (TItem)(object)UserSearch.Create(reader, m_parentClass);
                        }
                        else
                            throw new ArgumentException(CoreResource.ItemIdNotFound, "id");
                    case "DordeLix.Pivotal.Engine.Types.Searches.UserSearchResultsList":
                        {
                            using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetUserListView", id.ToByteArray()) as Byte[]))
                                return (TItem)(object)UserSearchResultsList.Create(reader, m_parentClass);
                        }
                    case "DordeLix.Pivotal.Engine.Types.Security.SecurityGroup":
                        // The full security group collection is fetched from the server on every
                        // call and then indexed by id.
                        return (TItem)(object)this.GetMetaCollection<SecurityGroupCollection>()[id];
                    case "DordeLix.Pivotal.Engine.Types.StaticLists.StaticList":
                        {
                            Object[] parameters = new Object[] { (Int32)StaticListRetrievalEnum.retrieveKeysAndDescriptions, id.ToByteArray(), null };
                            Boolean[] byRefParameters = new Boolean[3];
                            DataTable staticListsRecordSet = m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetStaticListsRecordSet",
                                                                                                  parameters, byRefParameters) as DataTable;
                            // Exactly one row is required. An unknown id, which yields zero rows,
                            // and a reply with several rows both give ArgumentException.
                            if (staticListsRecordSet.Rows.Count != 1)
                                throw new ArgumentException(CoreResource.ItemIdNotFound, "id");
                            return (TItem)(object)StaticList.Create(staticListsRecordSet.Rows[0], m_parentClass);
                        }
                    case "DordeLix.Pivotal.Engine.Types.ServerTasks.ServerTask":
                        // All server tasks are fetched in one reply, and ServerTask.Create picks
                        // the one with this id from the reader.
                        using (StreamReaderHelper pReader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetServerTasks") as Byte[]))
                            return (TItem)(object)ServerTask.Create(pReader, id);
                    default:
                        // Unlisted types go to the delegate fallback by id.
                        return (TItem)(object)m_parentClass.GetMetadataItem(typeof(TItem), id, null);
                }
            }

            /// <summary>
            /// Name-keyed counterpart of the id overload. It has no UserSearchResultsList case, so
            /// that type goes to the delegate by name.
            /// </summary>
            public TItem GetMetaItem<TItem>(string name) 
            {
                switch (typeof(TItem).FullName)
                {
                    case "DordeLix.Pivotal.Engine.Types.ClientFiles.ClientFile":
                        {
                            var info = this.GetMetaItem<ClientFileInfo>(name);
                            Object instance = m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetClientFile", info.Id.ToByteArray()) as Byte[];
                            return (TItem)(object)new ClientFile(info.Id, info.Name, info.FileVersion, info.CreationTimeUtc, info.LastWriteTimeUtc, instance);
                        }
                    case "DordeLix.Pivotal.Engine.Types.Database.Table":
                        {
                            // The name is first resolved to an id. An unknown name gives
                            // ArgumentException, and a known one still goes through the security
                            // check.
                            Id id = m_systemProxyHelper.GetTableId(name);
                            if (id == null)
                                throw new ArgumentException(CoreResource.ItemNameNotFound, "name");
                            return (TItem)(object)this.GetTable(id, false);
                        }
                    case "DordeLix.Pivotal.Engine.Types.DataTemplates.DataTemplate":
                        return (TItem)(object)this.GetDataTemplate(name);
                    case "DordeLix.Pivotal.Engine.Types.Localization.ResourceBundle":
                        // Stricter than the public check, which lets null or empty through for
                        // this type: whitespace is refused here as well.
                        if (String.IsNullOrWhiteSpace(name))
                            throw new ArgumentOutOfRangeException("name");
                        return (TItem)(object)m_systemProxyHelper.GetResourceBundle(name, m_parentClass);
                    case "DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMerge":
                        SystemMailMerge systemMailMerge;
                        // A name does not show the kind of item, so the mail merge is fetched and
                        // decoded first and its id checked afterwards. Asking for a user merge's
                        // name as SystemMailMerge costs a round trip before the ArgumentException.
                        using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetLetterExpress", name) as Byte[]))
                            systemMailMerge = SystemMailMerge.Create(reader, m_parentClass);
                        if (!systemMailMerge.Id.IsSystemId)
                            throw new ArgumentException(CoreResource.ItemNameNotFound, "name");
                        return (TItem)(object)systemMailMerge;
                    case "DordeLix.Pivotal.Engine.Types.MailMerges.UserMailMerge":
                        UserMailMerge userMailMerge;
                        using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetLetterExpress", name) as Byte[]))
                            userMailMerge = UserMailMerge.Create(reader, m_parentClass);
                        // The mirror check: a decoded merge with a system id is refused for the
                        // user type.
                        if (userMailMerge.Id.IsSystemId)
                            throw new ArgumentException(CoreResource.ItemNameNotFound, "name");
                        return (TItem)(object)userMailMerge;
                    case "DordeLix.Pivotal.Engine.Types.Reports.SystemReport":
                        {
                            // Same three-slot layout as the id lookup, with the name in place of
                            // the id bytes.
                            Object[] parameters = new Object[] { null, true, name };
                            Boolean[] byRefParameters = new Boolean[] { true, false, false };
                            SystemReport systemReport;
                            using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetReport",
                                                                                                                            parameters, byRefParameters) as Byte[]))
                                systemReport = SystemReport.Create(reader, m_parentClass);
                            // The kind is known only after decoding, so the report is checked
                            // here.
                            if (!systemReport.Id.IsSystemId)
                                throw new ArgumentException(CoreResource.ItemIdNotFound, "name");
                            return (TItem)(object)systemReport;
                        }
                    case "DordeLix.Pivotal.Engine.Types.Reports.UserReport":
                        {
                            Object[] parameters = new Object[] { null, false, name };
                            Boolean[] byRefParameters = new Boolean[] { true, false, false };
                            UserReport userReport;
                            using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetReport",
                                                                                                                            parameters, byRefParameters) as Byte[]))
                                userReport = UserReport.Create(reader, m_parentClass);
                            if (userReport.Id.IsSystemId)
                                throw new ArgumentException(CoreResource.ItemIdNotFound, "name");
                            return (TItem)(object)userReport;
                        }
                    case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearch":
                        // Searches by name are decoded without any system or user id check.
                        using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetSearch", name) as Byte[]))
                            return (TItem)(object)SystemSearch.Create(reader, m_parentClass);
                    case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearchResultsList":
                        using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetSearchResultsList", name) as Byte[]))
                            return (TItem)(object)SystemSearchResultsList.Create(reader, m_parentClass);
                    case "DordeLix.Pivotal.Engine.Types.Searches.UserSearch":
                        using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetUserSearch", name) as Byte[]))
                            return (TItem)(object)UserSearch.Create(reader, m_parentClass);
                    case "DordeLix.Pivotal.Engine.Types.Security.SecurityGroup":
                        // The whole collection is fetched and then indexed by name.
                        return (TItem)(object)this.GetMetaCollection<SecurityGroupCollection>()[name];
                    case "DordeLix.Pivotal.Engine.Types.StaticLists.StaticList":
                        {
                            Object[] parameters = new Object[] { (Int32)StaticListRetrievalEnum.retrieveKeysAndDescriptions, name, null };
                            Boolean[] byRefParameters = new Boolean[3];
                            DataTable staticListsRecordSet = m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetStaticListsRecordSet", parameters, byRefParameters) as DataTable;
                            // The same single-row rule as the id lookup, with the name sent in the
                            // second slot.
                            if (staticListsRecordSet.Rows.Count != 1)
                                throw new ArgumentException(CoreResource.ItemNameNotFound, "name");
                            return (TItem)(object)StaticList.Create(staticListsRecordSet.Rows[0], m_parentClass);
                        }
                    case "DordeLix.Pivotal.Engine.Types.ServerTasks.ServerTask":
                        using (StreamReaderHelper pReader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetServerTasks") as Byte[]))
                            return (TItem)(object)ServerTask.Create(pReader, name);
                    default:
                        // Unlisted types go to the delegate fallback by name.
                        return (TItem)(object)m_parentClass.GetMetadataItem(typeof(TItem), null, name);
                }
            }

            /// <summary>
            /// For Table items, each collection comes from the same server method as the unscoped
            /// version, with the table id as its argument instead of null.
            /// SystemSearchResultsListCollection has no table case here, so it goes to reflection.
            /// </summary>
            public TCollection GetMetaCollectionForItem<TCollection>(IMetadataItem item)
            {
                switch (item.GetType().FullName)
                {
                    case "DordeLix.Pivotal.Engine.Types.Database.Table":
                        Table table = (Table)item;
                        switch (typeof(TCollection).FullName)
                        {
                            case "DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMergeCollection":
                                {
                                    using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass,
                                                                                                                                    "GetSystemMailMerges", table.Id.ToByteArray()) as Byte[]))
                                        return (TCollection)(object)SystemMailMergeCollection.Create(reader, m_parentClass);
                                }
                            case "DordeLix.Pivotal.Engine.Types.MailMerges.UserMailMergeCollection":
                                {
                                    using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass,
                                                                                                                                    "GetUserMailMerges", table.Id.ToByteArray()) as Byte[]))
                                        return (TCollection)(object)UserMailMergeCollection.Create(reader, m_parentClass);
                                }
                            case "DordeLix.Pivotal.Engine.Types.Reports.SystemReportDescriptionCollection":
                                {
                                    using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass,
                                                                                                                                    "GetSystemReportDescriptions", table.Id.ToByteArray()) as Byte[]))
                                        return (TCollection)(object)SystemReportDescriptionCollection.Create(reader, m_parentClass);
                                }
                            case "DordeLix.Pivotal.Engine.Types.Reports.UserReportDescriptionCollection":
                                {
                                    using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass,
                                                                                                                                    "GetUserReportDescriptions", table.Id.ToByteArray()) as Byte[]))
                                        return (TCollection)(object)UserReportDescriptionCollection.Create(reader, m_parentClass);
                                }
                            case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearchDescriptionCollection":
                                {
                                    using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass,
                                                                                                                                    "GetSystemSearchDescriptions", table.Id.ToByteArray()) as Byte[]))
                                        return (TCollection)(object)SystemSearchDescriptionCollection.Create(reader);
                                }
                            case "DordeLix.Pivotal.Engine.Types.Searches.UserSearchDescriptionCollection":
                                {
                                    using (StreamReaderHelper reader = new StreamReaderHelper(m_systemProxyHelper.CallServerMethod(true, m_parentClass,
                                                                                                                                    "GetUserSearchDescriptions", table.Id.ToByteArray()) as Byte[]))
                                        return (TCollection)(object)UserSearchDescriptionCollection.Create(reader);
                                }
                            case "DordeLix.Pivotal.Engine.Types.StaticLists.StaticListCollection":
                                {
                                    // For a table-scoped list the table id goes in the third slot,
                                    // while the second slot stays DBNull.Value.
                                    Object[] parameters = new Object[] { (Int32)StaticListRetrievalEnum.retrieveKeysAndDescriptions, DBNull.Value, 
                                                                              table.Id.ToByteArray() };
                                    Boolean[] byRefParameters = new Boolean[3];
                                    DataTable staticListsRecordSet = m_systemProxyHelper.CallServerMethod(true, m_parentClass,
                                                                                                          "GetStaticListsRecordSet",
                                                                                                          parameters, byRefParameters) as DataTable;
                                    return (TCollection)(object)StaticListCollection.Create(staticListsRecordSet, m_parentClass);
                                }
                            default:
                                // Other collection types for a table, and every non-table item, go
                                // to the reflection fallback.
                                return (TCollection)m_parentClass.GetMetadataCollectionForItem<TCollection>(item);
                        }
                    default:
                        return (TCollection)m_parentClass.GetMetadataCollectionForItem<TCollection>(item);
                }
            }

            /// <summary>
            /// Resolves the results list for a Table, SystemSearch, UserSearch or StaticList
            /// through dedicated server calls. Empty replies give null rather than an exception.
            /// </summary>
            public TRelatedItem GetMetaItemForItem<TRelatedItem>(IMetadataItem item)
            {
                switch (item.GetType().FullName)
                {
                    case "DordeLix.Pivotal.Engine.Types.Database.Table":
                        switch (typeof(TRelatedItem).FullName)
                        {
                            case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearchResultsList":
                                {
                                    // A table with no security entry for this user yields null
                                    // instead of an exception.
                                    if (!m_tableSecurityCollection.Contains(item.Id))
                                        return (TRelatedItem)(object)null;

                                    Byte[] pResults = m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetSearchResultsListForTable", item.Id.ToByteArray()) as Byte[];
                                    // A null or empty reply means the server has no list for this
                                    // table, so null is returned without decoding.
                                    if (pResults == null || pResults.Length == 0)
                                        return (TRelatedItem)(object)null;

                                    using (StreamReaderHelper reader = new StreamReaderHelper(pResults))
                                        return (TRelatedItem)(object)SystemSearchResultsList.Create(reader, m_parentClass);
                                }
                            case "DordeLix.Pivotal.Engine.Types.Searches.UserSearchResultsList":
                                {
                                    Byte[] pResults = m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetUserListViewForTable", item.Id.ToByteArray()) as Byte[];
                                    if (pResults == null || pResults.Length == 0)
                                        return (TRelatedItem)(object)null;

                                    using (StreamReaderHelper reader = new StreamReaderHelper(pResults))
                                        return (TRelatedItem)(object)UserSearchResultsList.Create(reader, m_parentClass);
                                }
                            case "DordeLix.Pivotal.Engine.Types.Searches.SearchResultsList":
                                {
                                    // The user list comes first, and the system list is fetched
                                    // only when the user list is null. The result is null when
                                    // neither exists.
                                    var userList = this.GetMetaItemForItem<UserSearchResultsList>(item);
                                    var systemList = userList == null ? this.GetMetaItemForItem<SystemSearchResultsList>(item) : (SearchResultsList)null;
                                    return (TRelatedItem)(object)(userList ?? systemList ?? (SearchResultsList)null);
                                }
                            default:
                                return (TRelatedItem)m_parentClass.GetMetadataItemForItem<TRelatedItem>(item);
                        }
                    case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearch":
                        SystemSearch systemSearch = item as SystemSearch;
                        switch (typeof(TRelatedItem).FullName)
                        {
                            case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearchResultsList":
                                // The system list for a search is the one named by its
                                // DefaultSearchResultsListId.
                                return (TRelatedItem)(object)this.GetMetaItem<SystemSearchResultsList>(systemSearch.DefaultSearchResultsListId);
                            case "DordeLix.Pivotal.Engine.Types.Searches.UserSearchResultsList":
                                {
                                    // The server is asked for a user list view tied to this
                                    // search, with null for an empty reply.
                                    Byte[] pResults = m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetUserListViewForSearch", systemSearch.Id.ToByteArray()) as Byte[];
                                    if (pResults == null || pResults.Length == 0)
                                        return (TRelatedItem)(object)null;

                                    using (StreamReaderHelper reader = new StreamReaderHelper(pResults))
                                        return (TRelatedItem)(object)UserSearchResultsList.Create(reader, m_parentClass);
                                }
                            case "DordeLix.Pivotal.Engine.Types.Searches.SearchResultsList":
                                {
                                    var searchResultsList = this.GetMetaItemForItem<UserSearchResultsList>(item);
                                    // A user list view for the search takes precedence; otherwise
                                    // the search's default system list is loaded.
                                    return (TRelatedItem)(object)(searchResultsList != null ? (SearchResultsList)searchResultsList : this.GetMetaItem<SystemSearchResultsList>(systemSearch.DefaultSearchResultsListId));
                                }
                            default:
                                return (TRelatedItem)m_parentClass.GetMetadataItemForItem<TRelatedItem>(item);
                        }
                    case "DordeLix.Pivotal.Engine.Types.Searches.UserSearch":
                        UserSearch userSearch = item as UserSearch;
                        switch (typeof(TRelatedItem).FullName)
                        {
                            case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearchResultsList":
                                return (TRelatedItem)(object)this.GetMetaItem<SystemSearchResultsList>(userSearch.DefaultSearchResultsListId);
                            case "DordeLix.Pivotal.Engine.Types.Searches.UserSearchResultsList":
                                {
                                    Byte[] pResults = m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetUserListViewForSearch", userSearch.Id.ToByteArray()) as Byte[];
                                    if (pResults == null || pResults.Length == 0)
                                        return (TRelatedItem)(object)null;

                                    using (StreamReaderHelper reader = new StreamReaderHelper(pResults))
                                        return (TRelatedItem)(object)UserSearchResultsList.Create(reader, m_parentClass);
                                }
                            case "DordeLix.Pivotal.Engine.Types.Searches.SearchResultsList":
                                // User searches choose by the kind of their default list id, with
                                // no user-list-view call first. A system default id loads a
                                // SystemSearchResultsList; any other id loads a
                                // UserSearchResultsList.
                                return (userSearch.DefaultSearchResultsListId.IsSystemId) ? (TRelatedItem)(object)this.GetMetaItem<SystemSearchResultsList>(userSearch.DefaultSearchResultsListId) :
                                    (TRelatedItem)(object)this.GetMetaItem<UserSearchResultsList>(userSearch.DefaultSearchResultsListId);
                            default:
                                return (TRelatedItem)m_parentClass.GetMetadataItemForItem<TRelatedItem>(item);
                        }
                    case "DordeLix.Pivotal.Engine.Types.StaticLists.StaticList":
                        StaticList staticList = item as StaticList;
                        switch (typeof(TRelatedItem).FullName)
                        {
                            case "DordeLix.Pivotal.Engine.Types.Searches.SystemSearchResultsList":
                                // Recurses with the list's table, so the Table branch applies,
                                // including null for a table without a security entry.
                                return (TRelatedItem)(object)this.GetMetaItemForItem<SystemSearchResultsList>(staticList.Table);
                            case "DordeLix.Pivotal.Engine.Types.Searches.UserSearchResultsList":
                                {
                                    // The user list view is requested for the static list itself.
                                    Byte[] pResults = m_systemProxyHelper.CallServerMethod(true, m_parentClass, "GetUserListViewForStaticList",
                                                                                            staticList.Id.ToByteArray()) as Byte[];
                                    if (pResults == null || pResults.Length == 0)
                                        return (TRelatedItem)(object)null;

                                    using (StreamReaderHelper reader = new StreamReaderHelper(pResults))
                                        return (TRelatedItem)(object)UserSearchResultsList.Create(reader, m_parentClass);
                                }
                            case "DordeLix.Pivotal.Engine.Types.Searches.SearchResultsList":
                                {
                                    var searchResultsList = this.GetMetaItemForItem<UserSearchResultsList>(item);
                                    // Falls back to the system list of the list's table when no
                                    // user list view exists.
                                    return (TRelatedItem)(object)(searchResultsList != null ? (SearchResultsList)searchResultsList :
                                        this.GetMetaItemForItem<SystemSearchResultsList>(staticList.Table));
                                }
                            default:
                                return (TRelatedItem)m_parentClass.GetMetadataItemForItem<TRelatedItem>(item);
                        }
                    default:
                        // Unlisted item types go to the reflection fallback.
                        return (TRelatedItem)m_parentClass.GetMetadataItemForItem<TRelatedItem>(item);
                }
            }

            /// <summary>
            /// Creates empty items locally without a server call. UserReport has no case in this
            /// backend and is refused.
            /// </summary>
            public TItem NewMetaItem<TItem>() 
            {
                switch (typeof(TItem).FullName)
                {
                    case "DordeLix.Pivotal.Engine.Types.MailMerges.UserMailMerge":
                        // The mail merge flag is true here, where the COM backend passes false.
                        return (TItem)(object)UserMailMerge.CreateNew(true);
                    case "DordeLix.Pivotal.Engine.Types.Searches.UserSearch":
                        return (TItem)(object)UserSearch.CreateNew(m_parentClass);
                    case "DordeLix.Pivotal.Engine.Types.StaticLists.StaticList":
                        return (TItem)(object)StaticList.CreateNew(m_parentClass);
                    default:
                        throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnknownMetaItemType, typeof(TItem).FullName));
                }
            }

            public TNewItem NewMetaItem<TNewItem>(IMetadataItem item)
            {
                switch (typeof(TNewItem).FullName)
                {
                    case "DordeLix.Pivotal.Engine.Types.MailMerges.UserMailMerge":
                        if (typeof(MailMerge).IsInstanceOfType(item))
                            return (TNewItem)(object)UserMailMerge.CreateNew((MailMerge)item, true);
                        throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnknownMetaItemType, item.GetType().FullName));
                    case "DordeLix.Pivotal.Engine.Types.Searches.UserSearch":
                        if (typeof(Search).IsInstanceOfType(item))
                            return (TNewItem)(object)UserSearch.CreateNew(m_parentClass, (Search)item);
                        else if (typeof(Table).IsInstanceOfType(item))
                            return (TNewItem)(object)UserSearch.CreateNew(m_parentClass, (Table)item);
                        throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnknownMetaItemType, item.GetType().FullName));
                    case "DordeLix.Pivotal.Engine.Types.Searches.UserSearchResultsList":
                        if (typeof(SystemSearchResultsList).IsInstanceOfType(item))
                            return (TNewItem)(object)UserSearchResultsList.Create((SystemSearchResultsList)item);
                        throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnknownMetaItemType, item.GetType().FullName));
                    case "DordeLix.Pivotal.Engine.Types.StaticLists.StaticList":
                        if (typeof(StaticList).IsInstanceOfType(item))
                            return (TNewItem)(object)StaticList.CreateNew(m_parentClass, (StaticList)item);
                        throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnknownMetaItemType, item.GetType().FullName));
                    default:
                        // UserReport copies have no case here and fall into this refusal.
                        throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnknownMetaItemType, typeof(TNewItem).FullName));
                }
            }

            /// <summary>
            /// Same save dispatch as the COM backend minus UserReport, which is refused here.
            /// </summary>
            public void SaveMetaItem(IMetadataItem item)
            {
                switch (item.GetType().FullName)
                {
                    case "DordeLix.Pivotal.Engine.Types.MailMerges.UserMailMerge":
                        ((UserMailMerge)item).Save(m_parentClass);
                        return;
                    case "DordeLix.Pivotal.Engine.Types.Searches.UserSearch":
                        ((UserSearch)item).Save(m_parentClass);
                        return;
                    case "DordeLix.Pivotal.Engine.Types.StaticLists.StaticList":
                        ((StaticList)item).Save();
                        return;
                    default:
                        throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnknownMetaItemType, item.GetType().FullName));
                }
            }

            /// <summary>
            /// Deletes go to the server with false as the first CallServerMethod argument, where
            /// every read above passes true.
            /// </summary>
            public void DeleteMetaItem<TItem>(Id id) 
            {
                switch (typeof(TItem).FullName)
                {
                    case "DordeLix.Pivotal.Engine.Types.MailMerges.UserMailMerge":
                        m_systemProxyHelper.CallServerMethod(false, m_parentClass, "DeleteUserMailMerge", id.ToByteArray());
                        return;
                    case "DordeLix.Pivotal.Engine.Types.Searches.UserSearch":
                        m_systemProxyHelper.CallServerMethod(false, m_parentClass, "DeleteSearch", id.ToByteArray());
                        return;
                    case "DordeLix.Pivotal.Engine.Types.Searches.UserSearchResultsList":
                        m_systemProxyHelper.CallServerMethod(false, m_parentClass, "DeleteListView", id.ToByteArray());
                        return;
                    case "DordeLix.Pivotal.Engine.Types.StaticLists.StaticList":
                        // The id bytes are wrapped in an array and cast to object, so the server
                        // gets one argument that is a list of ids rather than the bytes spread
                        // into params.
                        m_systemProxyHelper.CallServerMethod(false, m_parentClass, "DeleteStaticLists", (Object)new Object[] { id.ToByteArray() });
                        return;
                    default:
                        throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnknownMetaItemType, typeof(TItem).FullName));
                }
            }

            /// <summary>
            /// Table settings come from the security collection read at construction, with no
            /// server call. SystemMailMerge settings come from the item's own ObjectPermissions.
            /// </summary>
            public TSettings GetMetaSettings<TSettings>(IMetadataItem item)
            {
                switch (item.GetType().FullName)
                {
                    case "DordeLix.Pivotal.Engine.Types.Database.Table":
                        switch (typeof(TSettings).FullName)
                        {
                            case "DordeLix.Pivotal.Engine.Types.Security.TableSettings":
                                // A table the user has no entry for gives
                                // UnauthorizedAccessException, which the TryGet variants report as
                                // false.
                                if (!m_tableSecurityCollection.Contains(item.Id))
                                    throw new UnauthorizedAccessException();
                                TableSecurity security = m_tableSecurityCollection[item.Id];
                                return (TSettings)(object)new TableSettings(security.TablePermissions, security.QuickSearchAllowed, security.FullTextSearchAllowed);
                            case "Pivotal.Private.Client.TableSecurity":
                                // The raw TableSecurity can also be requested; a missing entry
                                // gives null instead of an exception.
                                return (TSettings)(object)(m_tableSecurityCollection.Contains(item.Id) ? m_tableSecurityCollection[item.Id] : (TableSecurity)null);
                        }
                        throw new ArgumentException(CoreResource.UnknownMetaSettingsType, "TSettings");
                    case "DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMerge":
                        switch (typeof(TSettings).FullName)
                        {
                            case "DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMergeSettings":
                                return (TSettings)(object)new SystemMailMergeSettings(((SystemMailMerge)item).ObjectPermissions);
                        }
                        throw new ArgumentException(CoreResource.UnknownMetaSettingsType, "TSettings");
                }
                // Other item types require their collection to implement
                // IMetaSettingsProvider<TSettings>, and the cast throws otherwise.
                return ((IMetaSettingsProvider<TSettings>)m_parentClass.GetMetadataCollectionByMetadataType(item.GetType()))[item];
            }

            public TSettings GetMetaSettings<TSettings, TItem>(Id id)
            {
                switch (typeof(TItem).FullName)
                {
                    case "DordeLix.Pivotal.Engine.Types.Database.Table":
                        switch (typeof(TSettings).FullName)
                        {
                            case "DordeLix.Pivotal.Engine.Types.Security.TableSettings":
                                if (!m_tableSecurityCollection.Contains(id))
                                    throw new UnauthorizedAccessException();
                                TableSecurity security = m_tableSecurityCollection[id];
                                return (TSettings)(object)new TableSettings(security.TablePermissions, security.QuickSearchAllowed, security.FullTextSearchAllowed);
                            case "Pivotal.Private.Client.TableSecurity":
                                // A missing entry returns default(TSettings) instead of throwing.
                                return m_tableSecurityCollection.Contains(id) ? (TSettings)(object)m_tableSecurityCollection[id] : default(TSettings);
                        }
                        throw new ArgumentException(CoreResource.UnknownMetaSettingsType, "TSettings");
                    case "DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMerge":
                        switch (typeof(TSettings).FullName)
                        {
                            case "DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMergeSettings":
                                // The mail merge is fetched from the server by id, with its
                                // system-id check, just to read its ObjectPermissions.
                                return (TSettings)(object)new SystemMailMergeSettings((this.GetMetaItem<SystemMailMerge>(id)).ObjectPermissions);
                        }
                        throw new ArgumentException(CoreResource.UnknownMetaSettingsType, "TSettings");
                }
                // Unlisted item types are resolved by TItem through the settings provider.
                return ((IMetaSettingsProvider<TSettings>)m_parentClass.GetMetadataCollectionByMetadataType(typeof(TItem)))[id];
            }

            public TSettings GetMetaSettings<TSettings, TItem>(String name)
            {
                switch (typeof(TItem).FullName)
                {
                    case "DordeLix.Pivotal.Engine.Types.Database.Table":
                        switch (typeof(TSettings).FullName)
                        {
                            case "DordeLix.Pivotal.Engine.Types.Security.TableSettings":
                                // The name is resolved to an id first; an unknown name gives
                                // ArgumentException and a known table without an entry gives
                                // UnauthorizedAccessException. TableSecurity has no case here and
                                // gets ArgumentException.
                                Id tableId = m_systemProxyHelper.GetTableId(name);
                                if (tableId == null)
                                    throw new ArgumentException(CoreResource.ItemNameNotFound, "name");
                                if (!m_tableSecurityCollection.Contains(tableId))
                                    throw new UnauthorizedAccessException();
                                TableSecurity security = m_tableSecurityCollection[tableId];
                                return (TSettings)(object)new TableSettings(security.TablePermissions, security.QuickSearchAllowed, security.FullTextSearchAllowed);
                        }
                        throw new ArgumentException(CoreResource.UnknownMetaSettingsType, "TSettings");
                    case "DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMerge":
                        switch (typeof(TSettings).FullName)
                        {
                            case "DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMergeSettings":
                                // The mail merge is fetched by name, so the system-id check after
                                // decoding applies.
                                return (TSettings)(object)new SystemMailMergeSettings((this.GetMetaItem<SystemMailMerge>(name)).ObjectPermissions);
                        }
                        throw new ArgumentException(CoreResource.UnknownMetaSettingsType, "TSettings");
                }
                // Unlisted item types are resolved by name through the settings provider.
                return ((IMetaSettingsProvider<TSettings>)m_parentClass.GetMetadataCollectionByMetadataType(typeof(TItem)))[name];
            }

            public CultureInfo CultureInfo
            {
                get
                {
                    // Built once at construction from the integer in the stream.
                    return m_cultureInfo;
                }
            }
            public string LoginType
            {
                get
                {
                    return m_loginType;
                }
            }

            public int LoginTypeIndex
            {
                get
                {
                    // Read once from the stream and passed to the delegates on every fallback
                    // lookup.
                    return m_loginIndex;
                }
            }

            public string SecurityGroupsHash
            {
                get
                {
                    // Null when the server version skipped this read at construction.
                    return m_securityGroupsHash;
                }
            }

            #endregion
        }

        #endregion

        #region interface IHelper

        /// <summary>
        /// Contract both backends implement. UserProfile touches its data only through this
        /// interface, so any new public member needs a matching member here and in both helpers.
        /// </summary>
        private interface IHelper
        {
            /// <summary>
            /// Null from the proxy backend.
            /// </summary>
            IRUserProfile IRUserProfile
            {
                get;
            }

            /// <summary>
            /// Null from the COM backend.
            /// </summary>
            SystemProxyHelper SystemProxyHelper
            {
                get;
            }

            /// <summary>
            /// The COM backend throws NotSupportedException.
            /// </summary>
            Table GetTable(Id id);

            Column GetColumn(Id columnId);

            /// <summary>
            /// Null from the COM backend.
            /// </summary>
            UserInfo UserInfo
            {
                get;
            }

            #region IUserProfile members

            Id UserId
            {
                get;
            }

            string UserName
            {
                get;
            }

            Id EmployeeId
            {
                get;
            }

            string EmployeeName
            {
                get;
            }

            string EmailAddress
            {
                get;
            }

            Id ContactId
            {
                get;
            }

            TimeZoneInformation TimeZoneInformation
            {
                get;
            }

            /// <summary>
            /// Helpers must turn unknown types into a fallback call or an exception; neither
            /// returns null for a bare type mismatch.
            /// </summary>
            TCollection GetMetaCollection<TCollection>();

            TItem GetMetaItem<TItem>(Id id);

            TItem GetMetaItem<TItem>(string name);

            /// <summary>
            /// Both helpers pass pairings they do not handle to UserProfile's reflection lookup.
            /// </summary>
            TCollection GetMetaCollectionForItem<TCollection>(IMetadataItem item);

            TRelatedItem GetMetaItemForItem<TRelatedItem>(IMetadataItem item);

            /// <summary>
            /// Each helper supports its own fixed set of creatable types and refuses the rest with
            /// InvalidOperationException.
            /// </summary>
            TItem NewMetaItem<TItem>();

            TNewItem NewMetaItem<TNewItem>(IMetadataItem item);

            void SaveMetaItem(IMetadataItem item);

            /// <summary>
            /// The caller has already refused a null id before this is called.
            /// </summary>
            void DeleteMetaItem<TItem>(Id id);

            TSettings GetMetaSettings<TSettings>(IMetadataItem item);

            TSettings GetMetaSettings<TSettings, TItem>(Id id);

            TSettings GetMetaSettings<TSettings, TItem>(string name);

            #endregion

            #region ILoginInformation

            CultureInfo CultureInfo
            {
                get;
            }

            string LoginType
            {
                get;
            }

            /// <summary>
            /// Passed to both delegates on every fallback lookup.
            /// </summary>
            int LoginTypeIndex
            {
                get;
            }

            /// <summary>
            /// String.Empty from the COM backend; possibly null from the proxy backend.
            /// </summary>
            string SecurityGroupsHash
            {
                get;
            }

            #endregion

            #region Formula tracker storage
            /// <summary>
            /// The COM backend throws NotSupportedException for both formula tracker members.
            /// </summary>
            FormulaTracker GetFormulaTrackerFromCache(DataTemplate dataTemplate);

            void AddFormulaTrackerToCache(DataTemplate dataTemplate, FormulaTracker formulaTracker);
            #endregion
        }

        #endregion
    }
}
