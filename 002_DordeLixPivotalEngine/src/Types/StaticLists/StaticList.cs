using System.Linq;
using DordeLix.Pivotal.Engine.Common;

namespace DordeLix.Pivotal.Engine.Types.StaticLists
{
  /// <summary>
  /// Represents a static list object, which is a container for a group of objects.
  /// </summary>
  public class StaticList : DordeLix.Pivotal.Engine.Types.IMetadataItem
  {
    #region Construction
    /// <summary>
    /// Hides whether the list is backed by a COM object (SystemHelper) or by server calls over
    /// serialized data (ProxyHelper); every public member forwards here.
    /// </summary>
    private interface IHelper
    {
      global::Pivotal.Interop.Com.IRStaticList IRStaticList { get; }
      void Save();
      System.Collections.Generic.ICollection<DordeLix.Pivotal.Engine.Id> Items { get; }
      DordeLix.Pivotal.Engine.Id Id { get; }
      string Name { get; set; }
      int SavedMemberCount { get; }
      string Comments { get; set; }
      AccessType DefaultPermissions { get; set; }
      bool IsReadOnly { get; }
      System.Nullable<System.DateTime> CreateDate { get; }
      DordeLix.Pivotal.Engine.Id CreatedByUserId { get; }
      string CreatedByEmployeeName { get; }
      string Descriptor { get; }
      System.Nullable<System.DateTime> EditDate { get; }
      DordeLix.Pivotal.Engine.Id EditedByUserId { get; }
      string EditedByEmployeeName { get; }
      DordeLix.Pivotal.Engine.Types.Database.Table Table { get; set; }
    }

    private IHelper m_helper;

    private StaticList() { }

    private StaticList(global::Pivotal.Interop.Com.IRStaticList staticList, bool createdNotSaved)
    {
      m_helper = new SystemHelper(staticList, createdNotSaved);
    }

    /// <summary>
    /// Creates a StaticList object from a DataRow.
    /// </summary>
    /// <param name="row">DataRow that represents a static list record.</param>
    /// <param name="userProfile">User profile used to create hte static list.</param>
    private StaticList(System.Data.DataRow row, UserProfile userProfile)
    {
      m_helper = new ProxyHelper(row, userProfile);
    }

    private StaticList(UserProfile userProfile)
    {
      m_helper = new ProxyHelper(userProfile);
    }

    /// <summary>
    /// Returns null for a null COM object instead of throwing; the result is treated as an already
    /// saved list.
    /// </summary>
    internal static StaticList Create(global::Pivotal.Interop.Com.IRStaticList staticList)
    {
      if (staticList == null)
        return null;

      return new StaticList(staticList, false);
    }

    internal static StaticList Create(global::Pivotal.Interop.Com.IRStaticList staticList,
      bool createdNotSaved)
    {
      if (staticList == null)
        return null;

      return new StaticList(staticList, createdNotSaved);
    }

    // internal
    internal static StaticList Create(System.Data.DataRow row, UserProfile userProfile)
    {
      // Returns null when either argument is null.
      if (row == null || userProfile == null)
        return null;

      return new StaticList(row, userProfile);
    }

    internal static StaticList CreateNew(UserProfile userProfile)
    {
      if (userProfile == null)
        return null;

      return new StaticList(userProfile);
    }
    #endregion

    #region Methods

    /// <summary>
    /// Copies permissions, comments, items and table into a new, not-yet-saved COM list; the name
    /// is not copied, so it must be set before saving through the proxy path.
    /// </summary>
    internal static StaticList CreateNew(global::Pivotal.Interop.Com.IPrivate_UserProfile userProfile,
      StaticList staticList)
    {
      // Passing true marks the list as unsaved, so its first Save uses the create call.
      StaticList newStaticList = StaticList.Create(
        (global::Pivotal.Interop.Com.IRStaticList)userProfile.private_CreateEmptyStaticList(), true);
      newStaticList.DefaultPermissions = staticList.DefaultPermissions;
      newStaticList.Comments = staticList.Comments;
      foreach (DordeLix.Pivotal.Engine.Id id in staticList.Items)
        newStaticList.Items.Add(id);

      newStaticList.Table = staticList.Table;

      return newStaticList;
    }

    /// <summary>
    /// Same copy for the proxy path; Save throws unless a name is set, because the name is not
    /// copied.
    /// </summary>
    internal static StaticList CreateNew(UserProfile userProfile, StaticList staticList)
    {
      StaticList newStaticList = StaticList.CreateNew(userProfile);
      newStaticList.DefaultPermissions = staticList.DefaultPermissions;
      newStaticList.Comments = staticList.Comments;
      foreach (DordeLix.Pivotal.Engine.Id id in staticList.Items)
        newStaticList.Items.Add(id);

      newStaticList.Table = staticList.Table;

      return newStaticList;
    }
    #endregion

    #region Public Properties

    internal global::Pivotal.Interop.Com.IRStaticList IRStaticList
    {
      get { return m_helper.IRStaticList; }
    }

    internal void Save()
    {
      m_helper.Save();
    }

    /// <summary>
    /// The underlying items (Id's) contained in this container
    /// </summary>
    public System.Collections.Generic.ICollection<DordeLix.Pivotal.Engine.Id> Items
    {
      get { return m_helper.Items; }
    }

    /// <summary>
    /// The unique identifier of the static list, the Id is null if it has not been saved yet.
    /// </summary>
    public DordeLix.Pivotal.Engine.Id Id
    {
      get { return m_helper.Id; }
    }

    /// <summary>
    /// The name of the static list
    /// </summary>
    public string Name
    {
      get { return m_helper.Name; }
      set { m_helper.Name = value; }
    }

    /// <summary>
    /// The number of items that are committed to that database.
    /// </summary>
    public int SavedMemberCount
    {
      get { return m_helper.SavedMemberCount; }
    }

    /// <summary>
    /// Comments about the static list.
    /// </summary>
    public string Comments
    {
      get { return m_helper.Comments; }
      set { m_helper.Comments = value; }
    }

    /// <summary>
    /// Gets or sets the type of access users without authorization have to this static list.
    /// </summary>
    /// <remarks>If you set this property to AccessType.Hidden, then all access to the static list will be denied to all 
    /// users other than the owner.</remarks>
    /// <exception cref="System.ArgumentException">The DefaultPermissions property is set to AccessType.Hidden.</exception>
    public AccessType DefaultPermissions
    {
      get { return m_helper.DefaultPermissions; }
      set { m_helper.DefaultPermissions = value; }
    }

    /// <summary>
    /// Gets a flag that indicates whether the static lists is read-only.
    /// </summary>
    /// <remarks>If the IsReadOnly property is true, then you will not be able to modify properties or add items to it.</remarks>
    public bool IsReadOnly
    {
      get { return m_helper.IsReadOnly; }
    }

    /// <summary>
    /// The time and date this static list was created.
    /// </summary>
    public System.Nullable<System.DateTime> CreateDate
    {
      get { return m_helper.CreateDate; }
    }

    /// <summary>
    /// The user that created this static list.
    /// </summary>
    public DordeLix.Pivotal.Engine.Id CreatedByUserId
    {
      get { return m_helper.CreatedByUserId; }
    }

    /// <summary>
    /// The first and last name of the user that created this static list.
    /// </summary>
    public string CreatedByEmployeeName
    {
      get { return m_helper.CreatedByEmployeeName; }
    }

    /// <summary>
    /// A description of the static list, which makes it easier for users to identify.
    /// This property maps to an internal field called "Rn_Descriptor".
    /// </summary>
    public string Descriptor
    {
      get { return m_helper.Descriptor; }
    }

    /// <summary>
    /// The time and date the list was last modified.
    /// </summary>
    public System.Nullable<System.DateTime> EditDate
    {
      get { return m_helper.EditDate; }
    }

    /// <summary>
    /// The user that last modified this static list.
    /// </summary>
    public DordeLix.Pivotal.Engine.Id EditedByUserId
    {
      get { return m_helper.EditedByUserId; }
    }

    /// <summary>
    /// The first and last name of the user that last modified this static list.
    /// </summary>
    public string EditedByEmployeeName
    {
      get { return m_helper.EditedByEmployeeName; }
    }

    /// <summary>
    /// Represents the table implemented by the static list.
    /// </summary>
    /// <remarks>
    /// A static list will contain items (objects) from the table set in this property.
    /// </remarks>
    public DordeLix.Pivotal.Engine.Types.Database.Table Table
    {
      get { return m_helper.Table; }
      set
      {
        // Checked here because both helpers use the table's id and name when saving.
        if (value == null)
          throw new System.ArgumentNullException("value");

        m_helper.Table = value;
      }
    }
    #endregion

    /// <summary>
    /// Provides access to a static list for users that are granted explicit access, which occurs
    /// if the list was created by the current user or created by a user that granted explicit
    /// sharing access to the list.
    /// </summary>
    private class SystemHelper : IHelper
    {
      #region StaticListItemCollection class
      private class StaticListItemCollection : System.Collections.Generic.ICollection<DordeLix.Pivotal.Engine.Id>,
        System.Collections.Generic.IEnumerable<DordeLix.Pivotal.Engine.Id>
      {
        #region StaticListEnumerator class
        private class StaticListEnumerator : System.Collections.Generic.IEnumerator<DordeLix.Pivotal.Engine.Id>
        {
          #region Fields
          private DordeLix.Pivotal.Engine.Id current;
          private int currentIndex;
          private bool endReached;
          private SystemHelper m_staticList;
          private bool m_disposed;
          #endregion // Fields

          #region Constructor
          /// <summary>
          /// Initializes a new instance of the StaticListEnumerator class.
          /// </summary>
          /// <param name="staticList">StaticList that contains the items enumerated.</param>
          internal StaticListEnumerator(SystemHelper staticList)
          {
            m_staticList = staticList;
            currentIndex = -1;
          }
          #endregion // Constructor

          #region Public Methods

          public bool MoveNext()
          {
            try
            {
              // Items are fetched from the COM object one index at a time, so changes made to the
              // list during enumeration show up in the remaining steps.
              current = DordeLix.Pivotal.Engine.Id.Create(
                ((global::Pivotal.Interop.Com.IPrivate_StaticList)m_staticList.IRStaticList).private_ElementAt(currentIndex + 1), false);
              // The index advances only after a successful fetch, so a failed MoveNext leaves
              // Current on the last item.
              currentIndex++;
              return true;
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
              // The COM layer reports running past the last element with this error code, and it
              // ends enumeration; any other COM error is converted and rethrown.
              if (e.ErrorCode == -2147352565) // invalid index
              {
                endReached = true;
                return false;
              }
              throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
            }
          }

          public void Reset()
          {
            currentIndex = -1;
            endReached = false;
            current = null;
          }

          /// <exception cref="System.InvalidOperationException">the end of the static list has been reached.</exception>
          public DordeLix.Pivotal.Engine.Id Current
          {
            get
            {
              // Before the first MoveNext, Current returns null instead of throwing.
              if (endReached)
                throw new System.InvalidOperationException();

              return current;
            }
          }

          /// <exception cref="System.InvalidOperationException">the end of the static list has been reached.</exception>
          object System.Collections.IEnumerator.Current
          {
            get
            {
              if (endReached)
                throw new System.InvalidOperationException();

              return current;
            }
          }

          #region IDisposable Members

          public void Dispose()
          {
            Dispose(true);
            System.GC.SuppressFinalize(this);
          }
          #endregion // IDisposable Members
          #endregion // Public Methods

          #region Protected Methods

          protected virtual void Dispose(bool disposing)
          {
            if (!m_disposed)
            {
              m_disposed = true;
            }
          }
          #endregion // Protected Methods
        }
        #endregion // StaticListEnumerator

        private SystemHelper m_staticList;

        /// <summary>
        /// Initializes a new instance of the StaticListItemCollection class.
        /// </summary>
        /// <param name="staticList">StaticList to which this collection belongs.</param>
        internal StaticListItemCollection(SystemHelper staticList)
        {
          m_staticList = staticList;
        }

        #region ICollection<Id> Members

        public void Add(DordeLix.Pivotal.Engine.Id item)
        {
          try
          {
            if (item == null)
              throw new System.ArgumentNullException("item");

            ((global::Pivotal.Interop.Com.IPrivate_StaticList)m_staticList.IRStaticList).private_Add(item.ToByteArray());
          }
          catch (System.Runtime.InteropServices.COMException e)
          {
            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
          }
        }

        public void Clear()
        {
          try
          {
            ((global::Pivotal.Interop.Com.IPrivate_StaticList)m_staticList.IRStaticList).private_Clear();
          }
          catch (System.Runtime.InteropServices.COMException e)
          {
            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
          }
        }

        public bool Contains(DordeLix.Pivotal.Engine.Id item)
        {
          if (item == null)
            throw new System.ArgumentNullException("item");
          try
          {
            return ((global::Pivotal.Interop.Com.IPrivate_StaticList)m_staticList.IRStaticList).private_Contains(item.ToByteArray());
          }
          catch (System.Runtime.InteropServices.COMException e)
          {
            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
          }
        }

        public void CopyTo(DordeLix.Pivotal.Engine.Id[] array, int arrayIndex)
        {
          if (array == null)
            throw new System.ArgumentNullException("array");

          if (arrayIndex < 0)
            throw new System.ArgumentOutOfRangeException("arrayIndex");

          try
          {
            global::Pivotal.Interop.Com.IPrivate_StaticList staticList =
              (global::Pivotal.Interop.Com.IPrivate_StaticList)m_staticList.IRStaticList;
            // The count is read from the COM object once for this check and again for the loop, so
            // the list must not change between them.
            if (array.Length <= arrayIndex || array.Length - arrayIndex < staticList.private_Count)
              throw new System.ArgumentException(global::Pivotal.Core.CoreResource.ArrayPortionTooSmall, "arrayIndex");

            for (int i = 0, c = staticList.private_Count; i < c; ++i)
            {
              DordeLix.Pivotal.Engine.Id id = DordeLix.Pivotal.Engine.Id.Create(staticList.private_ElementAt(i), false);
              array.SetValue(id, i + arrayIndex);
            }
          }
          catch (System.Runtime.InteropServices.COMException e)
          {
            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
          }
        }

        /// <summary>
        /// Deletes a list item from the collection.
        /// </summary>
        /// <param name="item">Item id to delete.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException"><see cref="DordeLix.Pivotal.Engine.Id" /> to delete is null.</exception>
        public bool Remove(DordeLix.Pivotal.Engine.Id item)
        {
          if (item == null)
            throw new System.ArgumentNullException("item");

          try
          {
            ((global::Pivotal.Interop.Com.IPrivate_StaticList)m_staticList.IRStaticList).private_Remove(item.ToByteArray());
            // Returns true whenever the COM call succeeds, whether or not the id was in the list.
            return true;
          }
          catch (System.Runtime.InteropServices.COMException e)
          {
            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
          }
        }

        public int Count
        {
          get
          {
            try
            {
              return ((global::Pivotal.Interop.Com.IPrivate_StaticList)m_staticList.IRStaticList).private_Count;
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
              throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
            }
          }
        }

        public bool IsReadOnly
        {
          get { return false; }
        }
        #endregion // ICollection<Id> Members

        #region IEnumerable<Id> Members

        /// <summary>Gets an enumerator that iterates through this static list</summary>
        /// <returns>IEnumerator which iterates accross all items in this static list</returns>
        public System.Collections.Generic.IEnumerator<DordeLix.Pivotal.Engine.Id> GetEnumerator()
        {
          try
          {
            return new StaticListItemCollection.StaticListEnumerator(m_staticList);
          }
          catch (System.Runtime.InteropServices.COMException e)
          {
            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
          }
        }
        #endregion // IEnumerable<Id> Members

        #region IEnumerable Members

        /// <summary>Gets an enumerator that iterates through this static list</summary>
        /// <returns>IEnumerator which iterates accross all items in this static list</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
          try
          {
            return new StaticListItemCollection.StaticListEnumerator(m_staticList);
          }
          catch (System.Runtime.InteropServices.COMException e)
          {
            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
          }
        }
        #endregion // IEnumerable Members
      }
      #endregion // StaticListItemCollection class
      #region Fields
      private global::Pivotal.Interop.Com.IPrivate_StaticList m_staticList;
      private StaticListItemCollection m_items;
      bool m_createdNotSaved;
      #endregion // Fields

      #region Constructor

      internal SystemHelper(global::Pivotal.Interop.Com.IRStaticList staticList, bool createdNotSaved)
      {
        m_createdNotSaved = createdNotSaved;
        m_staticList = (global::Pivotal.Interop.Com.IPrivate_StaticList)staticList;
        m_items = new StaticListItemCollection(this);
      }
      #endregion // Constructor

      #region Public Methods

      /// <summary>
      /// Represents this static list as an IPrivate_StaticList,
      /// a read-only interface for static list objects.
      /// </summary>
      public global::Pivotal.Interop.Com.IRStaticList IRStaticList
      {
        get { return m_staticList; }
      }

      /// <exception cref="Rn.Pivotal.Engine.EngineException">There is an issue communicating with the database.</exception>
      public void Save()
      {
        try
        {
          // A list created but not yet saved must be committed through a separate call that
          // returns a new COM object; that object replaces the old one, so later calls use the
          // saved instance.
          if (m_createdNotSaved)
          {
            m_staticList = m_staticList.private_SaveCreatedList();
            m_createdNotSaved = false;
          }
          else
            m_staticList.private_Save();
        }
        catch (System.Runtime.InteropServices.COMException e)
        {
          throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
        }
      }
      #endregion // Public Methods

      #region Public Properties
      /// <summary>
      /// Gets all items (Ids) contained in this static list.
      /// </summary>
      public System.Collections.Generic.ICollection<DordeLix.Pivotal.Engine.Id> Items
      {
        get { return m_items; }
      }

      /// <summary>
      /// Gets a unique identifier of a static list, the Id is null if this list has not been saved yet.
      /// </summary>
      public DordeLix.Pivotal.Engine.Id Id
      {
        get
        {
          try
          {
            return DordeLix.Pivotal.Engine.Id.Create(m_staticList.StaticListId, false);
          }
          catch (System.Runtime.InteropServices.COMException e)
          {
            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
          }
        }
      }

      /// <summary>
      /// Gets or sets the name of a static list.
      /// </summary>
      public string Name
      {
        get
        {
          try
          {
            return m_staticList.StaticListName;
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
            m_staticList.StaticListName = value;
          }
          catch (System.Runtime.InteropServices.COMException e)
          {
            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
          }
        }
      }

      /// <summary>
      /// Gets the total count of database items associated with this registration container.
      /// </summary>
      /// <remarks>This property contains the total number of the items saved as part of the current container as opposed to the items added to the collection since the recent save operation.</remarks>
      public int SavedMemberCount
      {
        get
        {
          try
          {
            return m_staticList.SavedMemberCount;
          }
          catch (System.Runtime.InteropServices.COMException e)
          {
            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
          }
        }
      }

      /// <summary>
      /// Gets or sets comments about static list.
      /// </summary>
      public string Comments
      {
        get
        {
          try
          {
            return m_staticList.Comments;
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
            m_staticList.Comments = value;
          }
          catch (System.Runtime.InteropServices.COMException e)
          {
            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
          }
        }
      }

      public AccessType DefaultPermissions
      {
        get
        {
          try
          {
            return (AccessType)m_staticList.AccessType;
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
            m_staticList.AccessType = (global::Pivotal.Interop.Com.StaticListAccessTypeEnum)value;
          }
          catch (System.Runtime.InteropServices.COMException e)
          {
            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
          }
        }
      }

      /// <summary>
      /// Flag that indicates whether static list is read-only.
      /// </summary>
      public bool IsReadOnly
      {
        get
        {
          try
          {
            // The owner may always edit; others may edit only when the access type is
            // PublicReadWrite.
            if (m_staticList.private_IsOwnedByCurrentUser == true)
              return false;

            return m_staticList.AccessType == (global::Pivotal.Interop.Com.StaticListAccessTypeEnum)(AccessType.PublicReadWrite) ? false : true;
          }
          catch (System.Runtime.InteropServices.COMException e)
          {
            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
          }
        }
      }

      /// <summary>
      /// The time and date this static list was created (nullable).
      /// </summary>
      public System.Nullable<System.DateTime> CreateDate
      {
        get
        {
          try
          {
            return (System.Nullable<System.DateTime>)m_staticList.CreateDate;
          }
          catch (System.Runtime.InteropServices.COMException e)
          {
            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
          }
        }
      }

      /// <summary>
      /// The user that created this static list.
      /// </summary>
      public DordeLix.Pivotal.Engine.Id CreatedByUserId
      {
        get
        {
          try
          {
            return DordeLix.Pivotal.Engine.Id.Create(m_staticList.CreatedBy, false);
          }
          catch (System.Runtime.InteropServices.COMException e)
          {
            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
          }
        }
      }

      /// <summary>
      /// The name of the user that created this static list.
      /// </summary>
      public string CreatedByEmployeeName
      {
        get
        {
          try
          {
            return m_staticList.private_CreatedByEmployeeName;
          }
          catch (System.Runtime.InteropServices.COMException e)
          {
            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
          }
        }
      }

      /// <summary>
      /// A description of the static list, which makes it easier for users to identify.
      ///   This property maps to an internal field called "Rn_Descriptor".
      /// </summary>
      public string Descriptor
      {
        get
        {
          try
          {
            return m_staticList.Descriptor;
          }
          catch (System.Runtime.InteropServices.COMException e)
          {
            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
          }
        }
      }

      /// <summary>
      /// The time and date this static list was last edited (nullable).
      /// </summary>
      public System.Nullable<System.DateTime> EditDate
      {
        get
        {
          try
          {
            return (System.Nullable<System.DateTime>)m_staticList.EditDate;
          }
          catch (System.Runtime.InteropServices.COMException e)
          {
            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
          }
        }
      }

      /// <summary>
      /// The user that edited this static list.
      /// </summary>
      public DordeLix.Pivotal.Engine.Id EditedByUserId
      {
        get
        {
          try
          {
            return DordeLix.Pivotal.Engine.Id.Create(m_staticList.EditedBy, false);
          }
          catch (System.Runtime.InteropServices.COMException e)
          {
            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
          }
        }
      }

      /// <summary>
      /// The name of the user that edited the static list.
      /// </summary>
      public string EditedByEmployeeName
      {
        get
        {
          try
          {
            return m_staticList.private_EditedByEmployeeName;
          }
          catch (System.Runtime.InteropServices.COMException e)
          {
            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
          }
        }
      }

      /// <summary>
      /// Cached object representing the static list's table.
      /// </summary>
      public DordeLix.Pivotal.Engine.Types.Database.Table Table
      {
        get
        {
          try
          {
            return
              DordeLix.Pivotal.Engine.Types.Database.Table.Create(m_staticList.private_IRTable);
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
            // Throws NullReferenceException on null; the public Table setter rejects null before
            // reaching here.
            m_staticList.private_SetTable(value.Id.ToByteArray(), value.Name);
          }
          catch (System.Runtime.InteropServices.COMException e)
          {
            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
          }
        }
      }
      #endregion // Public Properties
    }

    /// <summary>
    /// Provides access to a static list for users without explicit access rights.
    /// </summary>
    private class ProxyHelper : IHelper
    {
      /// <summary>
      /// Records the last kind of change and is sent to the server as an int, so the numeric values
      /// must match what the server expects.
      /// </summary>
      private enum StaticListSaveOperation
      {
        None = 0, Add = 1, Delete = 2, Replace = 3, Clear = 4, InfoChange = 5
      }

      #region StaticListItemCollection class
      /// <summary>
      /// This class represents a collection of Item Ids.
      /// </summary>
      private class StaticListItemCollection : System.Collections.Generic.ICollection<DordeLix.Pivotal.Engine.Id>,
        System.Collections.Generic.IEnumerable<DordeLix.Pivotal.Engine.Id>
      {
        private ProxyHelper m_staticList;
        private System.Collections.Generic.List<DordeLix.Pivotal.Engine.Id> m_items;
        private System.Collections.Generic.List<DordeLix.Pivotal.Engine.Id> m_itemsToAdd;
        private System.Collections.Generic.List<DordeLix.Pivotal.Engine.Id> m_itemsToDelete;

        /// <summary>
        /// Initializes a new instance of the StaticListItemCollection class.
        /// </summary>
        /// <param name="staticList">Associated static list.</param>
        internal StaticListItemCollection(ProxyHelper staticList)
        {
          m_staticList = staticList;
          m_items = new System.Collections.Generic.List<DordeLix.Pivotal.Engine.Id>();
          m_itemsToAdd = new System.Collections.Generic.List<DordeLix.Pivotal.Engine.Id>();
          m_itemsToDelete = new System.Collections.Generic.List<DordeLix.Pivotal.Engine.Id>();
        }

        /// <summary>
        /// Adds a loaded item without marking it pending, so it is not written back as an addition
        /// on save; an item removed before the load stays out.
        /// </summary>
        internal void InternalAdd(DordeLix.Pivotal.Engine.Id item)
        {
          if (!m_items.Contains(item) && !m_itemsToDelete.Contains(item))
            m_items.Add(item);
        }

        #region ICollection<Id> Members

        public int Count
        {
          get
          {
            m_staticList.LoadListItems();
            return m_items.Count;
          }
        }

        public bool IsReadOnly
        {
          get { return false; }
        }

        /// <summary>
        /// Adds an item to this collection.
        /// </summary>
        /// <param name="item">Item to add.</param>
        public void Add(DordeLix.Pivotal.Engine.Id item)
        {
          // An id already queued for adding is ignored, so repeated adds do not set the dirty flag
          // or change the save operation again.
          if (!m_itemsToAdd.Contains(item))
          {
            m_itemsToAdd.Add(item);

            //make sure, it's not in the delete collection
            if (m_itemsToDelete.Contains(item))
              m_itemsToDelete.Remove(item);

            if (!m_items.Contains(item))
              m_items.Add(item);

            // Only the most recent kind of change is recorded; a later Remove or property change
            // overwrites this value.
            m_staticList.SaveOperation = StaticListSaveOperation.Add;
            m_staticList.Dirty = true;
          }
        }

        /// <summary>
        /// Removes all items from the collection.
        /// </summary>
        public void Clear()
        {
          // Clearing empties the pending queues and marks the items loaded, so the server's items
          // are not fetched back in; the server is told through MemberItemsCleared rather than
          // through a delete list. The dirty flag is not touched here.
          m_staticList.m_itemsLoaded = true;
          m_items.Clear();
          m_itemsToAdd.Clear();
          m_itemsToDelete.Clear();
          m_staticList.SaveOperation = StaticListSaveOperation.Clear;
          m_staticList.MemberItemsCleared = true;
        }

        public bool Contains(DordeLix.Pivotal.Engine.Id item)
        {
          if (item == null)
            throw new System.ArgumentNullException("item");

          m_staticList.LoadListItems();

          return m_items.Contains(item);
        }

        public void CopyTo(DordeLix.Pivotal.Engine.Id[] array, int arrayIndex)
        {
          if (array == null)
            throw new System.ArgumentNullException("array");

          if (arrayIndex < 0)
            throw new System.ArgumentOutOfRangeException("arrayIndex");

          // Count loads the items from the server first if needed, so the size check and the copy
          // both see the full list. An array with room for zero items at the very end is still
          // rejected when arrayIndex equals its length.
          if (array.Length <= arrayIndex || array.Length - arrayIndex < Count)
            throw new System.ArgumentException(global::Pivotal.Core.CoreResource.ArrayPortionTooSmall, "arrayIndex");

          m_items.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Deletes a list item from the collection.
        /// </summary>
        /// <param name="item">Item id to delete.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException"><see cref="DordeLix.Pivotal.Engine.Id" /> to delete is null.</exception>
        public bool Remove(DordeLix.Pivotal.Engine.Id item)
        {
          if (item == null)
            throw new System.ArgumentNullException("item");

          // Removing an id already queued for deletion changes nothing, and the method returns
          // true whether or not the id was present.
          if (!m_itemsToDelete.Contains(item))
          {
            m_staticList.SaveOperation = StaticListSaveOperation.Delete;
            m_staticList.Dirty = true;
            m_itemsToDelete.Add(item);

            if (m_items.Contains(item))
              m_items.Remove(item);

            if (m_itemsToAdd.Contains(item))
              m_itemsToAdd.Remove(item);
          }
          return true;
        }
        #endregion // ICollection<Id> Members

        #region IEnumerable<Id> Members

        /// <summary>Gets an enumerator that programmatically iterates through this collection</summary>
        /// <returns>IEnumerator which iterates across all items in this collection at call time</returns>
        public System.Collections.Generic.IEnumerator<DordeLix.Pivotal.Engine.Id> GetEnumerator()
        {
          m_staticList.LoadListItems();
          return m_items.GetEnumerator();
        }
        #endregion // IEnumerable<Id> Members

        #region IEnumerable Members

        /// <summary>Gets an enumerator that programmatically iterates through this collection</summary>
        /// <returns>IEnumerator which iterates across all items in this collection at call time</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
          m_staticList.LoadListItems();
          return m_items.GetEnumerator();
        }
        #endregion // IEnumerable Members

        #region Internal Methods

        /// <summary>
        /// Writes only the pending changes, adds before deletes, each as a count followed by the id
        /// bytes; LoadFromStream reads them back in the same order.
        /// </summary>
        internal void WriteToStream(global::Pivotal.Private.Core.StreamWriterHelper writer)
        {
          writer.Write(m_itemsToAdd.Count);
          foreach (DordeLix.Pivotal.Engine.Id id in m_itemsToAdd)
            writer.Write(id.ToByteArray());

          writer.Write(m_itemsToDelete.Count);
          foreach (DordeLix.Pivotal.Engine.Id id in m_itemsToDelete)
            writer.Write(id.ToByteArray());
        }

        internal void LoadFromStream(global::Pivotal.Private.Core.StreamReaderHelper reader)
        {
          m_itemsToAdd.Clear();
          m_itemsToDelete.Clear();

          int itemCount = reader.ReadInt();
          for (int i = 0; i < itemCount; i++)
            m_itemsToAdd.Add(DordeLix.Pivotal.Engine.Id.Create(reader.ReadBytes(Id.IdLength)));

          itemCount = reader.ReadInt();
          for (int i = 0; i < itemCount; i++)
            m_itemsToDelete.Add(DordeLix.Pivotal.Engine.Id.Create(reader.ReadBytes(Id.IdLength)));
        }

        /// <summary>
        /// Called only after the server accepted the save, so the pending queues can be dropped.
        /// </summary>
        internal void Commit()
        {
          m_itemsToAdd.Clear();
          m_itemsToDelete.Clear();
        }
        #endregion
      }
      #endregion // StaticListItemCollection class
      #region Constructors

      /// <summary>
      /// Initializes a new instance of the <see cref="ProxyHelper" /> class.
      /// </summary>
      /// <param name="row">Contains data used to initialize the static list fields.</param>
      /// <param name="userProfile">Associated <see cref="UserProfile" />.</param>
      /// <exception cref="System.ArgumentNullException"><paramref name="row" /> is null.</exception>
      /// <exception cref="System.ArgumentNullException"><paramref name="userProfile" /> is null.</exception>
      /// <exception cref="System.ArgumentException"><paramref name="row" /> references column(s) that does not exist or missing column(s).</exception>
      internal ProxyHelper(System.Data.DataRow row, UserProfile userProfile)
      {
        m_userProfile = userProfile;
        m_id = DordeLix.Pivotal.Engine.Id.Create(row["Saved_Lists_Id"]);
        m_table = userProfile.GetMetaItem<DordeLix.Pivotal.Engine.Types.Database.Table>(DordeLix.Pivotal.Engine.Id.Create(row["Table_Id"]));
        m_name = row["Saved_List_Name"] as string;
        m_initialName = m_name;
        m_createDate = row["Rn_Create_Date"] as System.Nullable<System.DateTime>;
        m_editDate = row["Rn_Edit_Date"] as System.Nullable<System.DateTime>;
        m_createdByUserId = DordeLix.Pivotal.Engine.Id.Create(row["Rn_Create_User"]);
        m_editedByUserId = DordeLix.Pivotal.Engine.Id.Create(row["Rn_Edit_User"]);
        m_accessType = (AccessType)row["Access_Type"];
        m_initialAccessType = m_accessType;
        // A null comment becomes an empty string, so comments read from a row are never null.
        m_comments = row.IsNull("Comments") ? string.Empty : row["Comments"] as string;
        m_initialComments = m_comments;
        // Throws if the column is not an int, for example a DBNull value.
        m_savedMemberCount = (int)row["Item_Count"];
        m_createdByEmployeeName = row.IsNull("Rn_Create_User@Rn_Descriptor") ? string.Empty : row["Rn_Create_User@Rn_Descriptor"] as string;
        m_editedByEmployeeName = row.IsNull("Rn_Edit_User@Rn_Descriptor") ? string.Empty : row["Rn_Edit_User@Rn_Descriptor"] as string;
        // A system id is never treated as owned, even when its creator matches the current user.
        m_isOwnedByCurrentUser = (!m_id.IsSystemId && m_createdByUserId == userProfile.UserId);
        m_itemsLoaded = false;

        m_items = new StaticListItemCollection(this);
      }

      /// <summary>
      /// A new list has no id, table or dates until Save; Save reads m_table, so Table must be set
      /// first.
      /// </summary>
      internal ProxyHelper(UserProfile userProfile)
      {
        m_userProfile = userProfile;
        m_createdNotSaved = true;
        m_isOwnedByCurrentUser = true;
        m_items = new StaticListItemCollection(this);
      }

      #endregion // Constructors

      #region Private Methods

      #region Construction and Serialization

      /// <summary>
      /// Writes the list in the fixed order LoadFromStream reads it back, and the server
      /// round-trips this payload, so reordering or inserting a field breaks both the save request
      /// and the parsed reply. The initial values travel with the current ones so that both sides
      /// of each edit are sent.
      /// </summary>
      private void WriteToStream(global::Pivotal.Private.Core.StreamWriterHelper writer)
      {
        writer.Write(m_id.ToByteArray());
        writer.WriteAsCRString(m_name);
        writer.WriteAsCRString(m_initialName);
        writer.Write(m_table.Id.ToByteArray());
        writer.WriteAsCRString(m_table.Name);
        writer.Write((int)m_accessType);
        writer.Write((int)m_initialAccessType);
        writer.WriteAsCRString(m_comments);
        writer.WriteAsCRString(m_initialComments);
        writer.WriteAsVariant(m_createDate, false);
        writer.Write(m_createdByUserId.ToByteArray());
        writer.WriteAsCRString(m_descriptor);
        writer.WriteAsVariant(m_editDate, false);
        writer.Write(m_editedByUserId.ToByteArray());
        writer.Write(0); //FilterId
        writer.Write(m_savedMemberCount);
        writer.Write(m_dirty);
        writer.WriteAsCRString(m_createdByEmployeeName);
        writer.WriteAsCRString(m_editedByEmployeeName);
        m_items.WriteToStream(writer);
        writer.Write((int)m_saveOperation);
        writer.Write(MemberItemsCleared);
      }

      /// <summary>
      /// Field order must mirror WriteToStream exactly, since the reader has no tags; a field added
      /// to one side and not the other shifts every read after it. The filter id and table name are
      /// read and discarded only to keep that alignment.
      /// </summary>
      private void LoadFromStream(global::Pivotal.Private.Core.StreamReaderHelper reader)
      {
        m_id = DordeLix.Pivotal.Engine.Id.Create(reader.ReadBytes(Id.IdLength));
        m_name = reader.ReadAsCRString();
        m_initialName = reader.ReadAsCRString();
        m_table = m_userProfile.GetMetaItem<DordeLix.Pivotal.Engine.Types.Database.Table>(DordeLix.Pivotal.Engine.Id.Create(reader.ReadBytes(Id.IdLength)));
        reader.ReadAsCRString(); // table name not used yet
        m_accessType = (AccessType)reader.ReadInt();
        m_initialAccessType = (AccessType)reader.ReadInt();
        m_comments = reader.ReadAsCRString();
        m_initialComments = reader.ReadAsCRString();
        m_createDate = reader.ReadAsObject() as System.Nullable<System.DateTime>;
        m_createdByUserId = DordeLix.Pivotal.Engine.Id.Create(reader.ReadBytes(Id.IdLength));
        m_descriptor = reader.ReadAsCRString();
        m_editDate = reader.ReadAsObject() as System.Nullable<System.DateTime>;
        m_editedByUserId = DordeLix.Pivotal.Engine.Id.Create(reader.ReadBytes(Id.IdLength));
        reader.ReadInt(); //filter Id
        m_savedMemberCount = reader.ReadInt();
        m_dirty = reader.ReadBool();
        m_createdByEmployeeName = reader.ReadAsCRString();
        m_editedByEmployeeName = reader.ReadAsCRString();
        m_items.LoadFromStream(reader);
        m_saveOperation = (StaticListSaveOperation)reader.ReadInt();
        MemberItemsCleared = reader.ReadBool();
      }
      #endregion // Construction and Serialization

      /// <summary>
      /// Loads the items contained in this static list by making a proxy call to
      /// get the list items if they've not been loaded already.
      /// </summary>
      private void LoadListItems()
      {
        if (!m_itemsLoaded)
        {
          // The flag is set before the server call, so if the call throws or returns null the list
          // stays empty and is not fetched again.
          m_itemsLoaded = true;
          //System Proxy needs to persist identities in the session since current user ID is not sent to the
          //web server via parameters and client is not maintaining objects that need persisting.
          if (m_id != null)
          {
            object[] resultAsObject = m_userProfile.SystemProxyHelper.CallServerMethod(
              // use user profile as the caller
              true,
              // user profile argument
              m_userProfile,
              // method name
              "LoadStaticListItems",
              // input parameters
              m_id.ToByteArray()) as object[];

            // check result back from method call
            if (resultAsObject != null)
            {
              foreach (object obj in resultAsObject)
              {
                DordeLix.Pivotal.Engine.Id objId = DordeLix.Pivotal.Engine.Id.Create(obj);
                // InternalAdd skips ids already present, so items added locally before the first
                // load are not duplicated when the server's items are merged in.
                m_items.InternalAdd(objId);
              }
            }
          }
        }
      }

      private StaticListSaveOperation SaveOperation
      {
        set { m_saveOperation = value; }
      }

      private bool Dirty
      {
        set { m_dirty = value; }
      }

      private bool MemberItemsCleared { get; set; }
      #endregion // Private Methods

      #region Fields
      private DordeLix.Pivotal.Engine.Id m_id;
      private string m_name;
      private string m_initialName;
      private DordeLix.Pivotal.Engine.Types.Database.Table m_table = null;
      private System.Nullable<System.DateTime> m_createDate;
      private System.Nullable<System.DateTime> m_editDate;
      private int m_savedMemberCount;
      private string m_createdByEmployeeName;
      private string m_editedByEmployeeName;
      private string m_descriptor = string.Empty;
      private DordeLix.Pivotal.Engine.Id m_createdByUserId;
      private DordeLix.Pivotal.Engine.Id m_editedByUserId;
      private string m_comments;
      private string m_initialComments;
      private AccessType m_accessType;
      private AccessType m_initialAccessType;
      private bool m_isOwnedByCurrentUser;
      private bool m_itemsLoaded;
      private UserProfile m_userProfile;
      private StaticListSaveOperation m_saveOperation;
      private bool m_dirty;
      private StaticListItemCollection m_items;
      bool m_createdNotSaved;
      #endregion

      #region Public Methods

      /// <summary>
      /// Represents this static list as an IPrivate_StaticList,
      /// a read-only interface for static list objects.
      /// </summary>
      /// <remarks>The getter always return null.</remarks>
      public global::Pivotal.Interop.Com.IRStaticList IRStaticList
      {
        get { return null; }
      }

      /// <exception cref="EngineException"><see cref="Name" /> is null or empty.</exception>
      public void Save()
      {
        // Both create and save paths require a name; a list named only with whitespace is rejected
        // too, because the Name setter trims before storing.
        if (string.IsNullOrEmpty(m_name))
          throw new EngineException(global::Pivotal.Core.CoreResource.InvalidObjectName,
            -2147172271);

        if (m_createdNotSaved == false)
        {
          byte[] serializedStaticList;
          // serialize static list object
          using (global::Pivotal.Private.Core.StreamWriterHelper writer = new global::Pivotal.Private.Core.StreamWriterHelper())
          {
            WriteToStream(writer);
            serializedStaticList = writer.ToArray(false);
          }

          // make the server call
          object[] staticListMethodParams = new object[] { null, null, null, null, serializedStaticList };
          bool[] isOutputParameter = new bool[] { true, true, true, false, true };
          m_userProfile.SystemProxyHelper.CallServerMethod(
            // do not use user profile as the caller
            false,
            // user profile argument, null ok
            m_userProfile,
            // method name
            "SaveStaticList",
            // input parameters, must be compatible with the ones on server instance
            staticListMethodParams,
            // which parameters are the ones that are defined as [out] byte[] on server instance
            isOutputParameter);

          // The fifth parameter is an output parameter, so after the call it holds the server's
          // serialized copy of the list, which replaces every local field.
          serializedStaticList = staticListMethodParams[4] as byte[];
          // deserialize static list object
          using (global::Pivotal.Private.Core.StreamReaderHelper reader = new global::Pivotal.Private.Core.StreamReaderHelper(serializedStaticList))
          {
            LoadFromStream(reader);
          }

          // commit added and removed items
          m_items.Commit();
          // these are the same after the transaction
          m_initialAccessType = m_accessType;
          m_initialComments = m_comments;
          m_initialName = m_name;
          // Count calls LoadListItems, so on a list whose items were never loaded this triggers a
          // server fetch; otherwise it counts the local items, which now match the saved state.
          m_savedMemberCount = m_items.Count;
        }
        else
        {
          // create static list
          object[] items = m_items.Select<DordeLix.Pivotal.Engine.Id, byte[]>(x => x.ToByteArray()).ToArray<object>();
          // The parameter order is positional and must match the server-side CreateStaticList
          // signature.
          object[] staticListMethodParams = new object[] { items, m_comments, 
                                      (int)m_accessType, m_table.Id.ToByteArray(), m_name };

          // no out parameters
          bool[] isOutputParameter = new bool[5];

          // make the server call
          object serializedStaticList = m_userProfile.SystemProxyHelper.CallServerMethod(
            // do not use user profile as the caller
            false,
            // user profile argument, null ok
            m_userProfile,
            // method name
            "CreateStaticList",
            // input parameters, must be compatible with the ones on server instance
            staticListMethodParams,
            // which parameters are the ones that are defined as [out] byte[] on server instance
            isOutputParameter);

          // deserialize static list object
          using (global::Pivotal.Private.Core.StreamReaderHelper reader =
            new global::Pivotal.Private.Core.StreamReaderHelper(serializedStaticList as byte[]))
          {
            LoadFromStream(reader);
          }

          // Once this is cleared, later saves go through SaveStaticList with the id loaded from
          // the create reply.
          m_createdNotSaved = false;
        }

        m_dirty = false;
        m_saveOperation = StaticListSaveOperation.None;
      }
      #endregion // Public Methods

      #region Public Properties

      public System.Collections.Generic.ICollection<DordeLix.Pivotal.Engine.Id> Items
      {
        get { return m_items; }
      }

      /// <summary>
      /// Gets the unique identifier of a static list, the Id is null if this list has not been saved yet.
      /// </summary>
      public DordeLix.Pivotal.Engine.Id Id
      {
        get { return m_id; }
      }

      /// <summary>
      /// Gets or sets the name of a static list.
      /// </summary>
      public string Name
      {
        get { return m_name; }
        set
        {
          // Throws NullReferenceException on null; leading and trailing spaces are stripped before
          // the empty-name check in Save.
          m_name = value.Trim();
          m_dirty = true;
          m_saveOperation = StaticListSaveOperation.InfoChange;
        }
      }

      /// <summary>
      /// Gets the count of all members of this static list that are committed to the database.
      /// </summary>
      public int SavedMemberCount
      {
        get { return m_savedMemberCount; }
      }

      /// <summary>
      /// Gets or sets the comments about this static list.
      /// </summary>
      public string Comments
      {
        get { return m_comments; }
        set
        {
          m_comments = value;
          m_dirty = true;
          m_saveOperation = StaticListSaveOperation.InfoChange;
        }
      }

      public AccessType DefaultPermissions
      {
        get { return m_accessType; }
        set
        {
          // Hidden is rejected here, although a list loaded from a row or stream with Hidden
          // access keeps it.
          if (value == AccessType.Hidden)
            throw new System.ArgumentException(global::Pivotal.Core.CoreResource.InvalidAccessType, "value");

          m_accessType = value;
          m_dirty = true;
          m_saveOperation = StaticListSaveOperation.InfoChange;
        }
      }

      /// <summary>
      /// Flag that indicates that this static list is read-only.
      /// </summary>
      public bool IsReadOnly
      {
        get
        {
          // The owner can always edit; anyone else can edit only when access is PublicReadWrite.
          // For example, a list owned by someone else with any other access type is read-only.
          return !m_isOwnedByCurrentUser && m_accessType != AccessType.PublicReadWrite;
        }
      }

      /// <summary>
      /// Gets the time and date this static list was created (nullable).
      /// </summary>
      public System.Nullable<System.DateTime> CreateDate
      {
        get { return m_createDate; }
      }

      /// <summary>
      /// Gets the user that created this static list.
      /// </summary>
      public DordeLix.Pivotal.Engine.Id CreatedByUserId
      {
        get { return m_createdByUserId; }
      }

      /// <summary>
      /// Gets the name of a user that created this static list.
      /// </summary>
      public string CreatedByEmployeeName
      {
        get { return m_createdByEmployeeName; }
      }

      /// <summary>
      /// Gets a description of a static list, which makes it easier for users to identify.
      ///   This property maps to an internal field called "Rn_Descriptor".
      /// </summary>
      public string Descriptor
      {
        get { return m_descriptor; }
      }

      /// <summary>
      /// Gets the date and time this static list was last edited (nullable).
      /// </summary>
      public System.Nullable<System.DateTime> EditDate
      {
        get { return m_editDate; }
      }

      /// <summary>
      /// Gets user that last edited this static list.
      /// </summary>
      public DordeLix.Pivotal.Engine.Id EditedByUserId
      {
        get { return m_editedByUserId; }
      }

      /// <summary>
      /// Gets the name of a user that last edited this static list.
      /// </summary>
      public string EditedByEmployeeName
      {
        get { return m_editedByEmployeeName; }
      }

      /// <summary>
      /// Gets or sets a type associated with this list.
      /// </summary>
      public DordeLix.Pivotal.Engine.Types.Database.Table Table
      {
        get { return m_table; }
        // This setter does not set the dirty flag, unlike the other setters.
        set
        {
          m_table = value;
          m_saveOperation = StaticListSaveOperation.InfoChange;
        }
      }
      #endregion // Public Properties
    }
  }
}
