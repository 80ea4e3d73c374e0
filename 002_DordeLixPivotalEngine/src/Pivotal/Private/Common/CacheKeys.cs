/*
 * Holds the pieces behind cached metadata collections and persisted node trees.
 * MetadataCollectionCacheKey identifies a collection by name, login type and a set of group ids,
 * ignoring the order of the ids. PortalPageCollectionBuilder declares the page and group table
 * shapes it reads, turns page rows into a PortalPageCollection, and narrows that collection to
 * pages granted to given groups. RNodeBase, ChildRNodeList and RootRNode form a tree that is
 * written to and read from an archive. The order is header, ids, ints, strings, then child nodes
 * recursively, and ChildRNodeList keeps each child's ParentNode pointing at its owner.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Types;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Types.Portal;

using Pivotal.Core;
using Pivotal.Private.Common;
using Pivotal.Private.Core;

namespace Pivotal.Private.Common
{
  #region MetadataCollectionCache

  /// <summary>
  /// Adds no members of its own; it fixes WeakReferenceCache to this key type and metadata
  /// collection values.
  /// </summary>
  [
    ComVisible(false)
  ]
  internal class MetadataCollectionCache :
    WeakReferenceCache < MetadataCollectionCacheKey, IMetadataCollection >
  {
  } // MetadataCollectionCache

  #endregion MetadataCollectionCache

  #region MetadataCollectionCacheKey

  [
    ComVisible(false)
  ]
  internal class MetadataCollectionCacheKey
  {

    #region fields


    /// <summary>
    /// The group collection is stored as passed, so later changes to the caller's collection change
    /// this key's equality.
    /// </summary>
    private string m_name;
    private int m_loginType;
    private ICollection < Id > m_groupIds;

    #endregion fields

    #region construction

    private MetadataCollectionCacheKey()
    {
    } // MetadataCollectionCacheKey

    internal MetadataCollectionCacheKey(
      string name,
      int loginType,
      ICollection < Id > groupIds
      )
    {
      m_name = name;
      m_loginType = loginType;
      m_groupIds = groupIds;
    } // MetadataCollectionCacheKey

    #endregion construction

    #region public static methods

    public static bool operator ==(MetadataCollectionCacheKey x, MetadataCollectionCacheKey y)
    {
      // If both are null, or both are same instance, return true.
      if (ReferenceEquals(x, y))
      {
        return true;
      }
      if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
      {
        return false;
      }
      // With equal counts, checking that every id of x appears in y makes order irrelevant. For
      // example, {A,B} and {B,A} are equal, while {A} and {A,B} fail on count.
      if (
         x.m_name == y.m_name &&
         x.m_loginType == y.m_loginType &&
         x.m_groupIds.Count == y.m_groupIds.Count
         )
      {
        foreach (Id groupId in x.m_groupIds)
        {
          if (!y.m_groupIds.Contains(groupId))
          {
            return false;
          }
        }
        return true;
      }
      return false;
    } // op_Equality

    public static bool operator !=(MetadataCollectionCacheKey x, MetadataCollectionCacheKey y)
    {
      return !(x == y);
    } // op_Inequality

    #endregion public static methods

    #region public methods

    /// <summary>
    /// The exact-type check means an instance of a derived type never equals a base key. Matching
    /// types defer to operator ==.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (obj == null || GetType() != obj.GetType())
      {
        return false;
      }

      return this == (MetadataCollectionCacheKey)obj;
    } // Equals

    /// <summary>
    /// Only the group count is hashed, not the ids, so keys that == treats as equal hash alike. For
    /// example, "X", 1, {A,B} and "X", 1, {B,A} both give name hash ^ 1.GetHashCode() ^
    /// 2.GetHashCode().
    /// </summary>
    public override int GetHashCode()
    {
      return m_name.GetHashCode() ^
             m_loginType.GetHashCode() ^
             m_groupIds.Count.GetHashCode();
    } // GetHashCode

    #endregion public methods

  } // MetadataCollectionCacheKey

  #endregion MetadataCollectionCacheKey

  #region PortalPageCollectionBuilder

  /// <summary>
  /// DataSpec names the page columns that BuildCollection reads. SecuritySpec names the group rows
  /// that BuildFilteredCollection reads through SecurityData.
  /// </summary>
  [
    ComVisible(false)
  ]
  internal class PortalPageCollectionBuilder : MetadataCollectionBuilderBase
  {

    #region constants

    const string PAGE = "Portal_Page";
    const string PAGE_ID = "Portal_Page_Id";
    const string PAGE_NAME = "Portal_Page_Name";
    const string PAGE_ADDRESS = "Address";
    const string PAGE_IS_PATH_ABSOLUTE = "Is_Path_Absolute";
    const string PAGE_CONTENT = "Page_Content";
    const string PAGE_TASKPAD = "Taskpad_Id";
    const string PAGE_DISPLAY_NAME = "Display_Name";
    const string PAGE_LD_STRING_NAME = "Portal_Page_String_Name";
    const string GROUP = "Group_Portal_Page";
    const string GROUP_ID = "Group_Portal_Page_Id";
    const string GROUP_LOGIN = "Login_Type";
    const string GROUP_GROUPS_ID = "Groups_Id";

    #endregion constants

    #region construction

    public PortalPageCollectionBuilder()
    {
      TableSpec pageTableSpec = new TableSpec();

      pageTableSpec.TableName = PAGE;
      pageTableSpec.ColumnNames.Add(PAGE_ID);
      pageTableSpec.ColumnNames.Add(PAGE_NAME);
      pageTableSpec.ColumnNames.Add(PAGE_ADDRESS);
      pageTableSpec.ColumnNames.Add(PAGE_IS_PATH_ABSOLUTE);
      pageTableSpec.ColumnNames.Add(PAGE_CONTENT);
      pageTableSpec.ColumnNames.Add(PAGE_TASKPAD);
      pageTableSpec.ColumnNames.Add(PAGE_DISPLAY_NAME);
      pageTableSpec.ColumnNames.Add(PAGE_LD_STRING_NAME);

      TableSpec groupTableSpec = new TableSpec();

      groupTableSpec.TableName = GROUP;
      groupTableSpec.ColumnNames.Add(GROUP_ID);
      groupTableSpec.ColumnNames.Add(GROUP_LOGIN);
      groupTableSpec.ColumnNames.Add(GROUP_GROUPS_ID);
      // The group table carries the page id under the same column name, which
      // BuildFilteredCollection reads to link a grant to its page.
      groupTableSpec.ColumnNames.Add(PAGE_ID);

      DataSpec = new DataSpec();
      DataSpec.TableSpecs.Add(pageTableSpec);

      SecuritySpec = new DataSpec();
      SecuritySpec.TableSpecs.Add(groupTableSpec);
    } // PortalPageCollectionBuilder

    #endregion construction

    #region public methods

    public override IMetadataCollection BuildCollection(System.Data.DataSet dataSet)
    {
      if (dataSet == null)
      {
        throw new ArgumentNullException("dataSet");
      }

      PortalPageCollection pageCollection = new PortalPageCollection();

      foreach (System.Data.DataRow rowPage in dataSet.Tables[PAGE].Rows)
      {
        Id id = Id.Create(rowPage[PAGE_ID]);
        // The name is cast directly, so a DBNull name throws InvalidCastException. The nullable
        // columns below become "" or false instead.
        string name = (string)rowPage[PAGE_NAME];
        string address = (rowPage[PAGE_ADDRESS] == DBNull.Value) ? "" : (string)rowPage[PAGE_ADDRESS];
        bool isPathAbsolute = (rowPage[PAGE_IS_PATH_ABSOLUTE] == DBNull.Value) ? false : (bool)rowPage[PAGE_IS_PATH_ABSOLUTE];
        string content = (rowPage[PAGE_CONTENT] == DBNull.Value) ? "" : (string)rowPage[PAGE_CONTENT];
        Id taskpadId = Id.Create(rowPage[PAGE_TASKPAD]);
        string displayName = (rowPage[PAGE_DISPLAY_NAME] == DBNull.Value) ? "" : (string)rowPage[PAGE_DISPLAY_NAME];
        string labelDescriptionStringName = (rowPage[PAGE_LD_STRING_NAME] == DBNull.Value) ? "" : (string)rowPage[PAGE_LD_STRING_NAME];

        PortalPage portalPage = new PortalPage(id, name, address, isPathAbsolute, content, taskpadId, displayName, labelDescriptionStringName);
        pageCollection.Add(portalPage);
      }
      return pageCollection;
    } // BuildCollection

    /// <summary>
    /// Requires SecurityData to be filled before the call. The result is a subset of
    /// metadataCollection, not a new load.
    /// </summary>
    public override IMetadataCollection BuildFilteredCollection(
      IMetadataCollection metadataCollection,
      int loginTypeIndex,
      ICollection < Id > groupIds
      )
    {
      if (metadataCollection == null)
      {
        throw new ArgumentNullException("metadataCollection");
      }
      if (groupIds == null)
      {
        throw new ArgumentNullException("groupIds");
      }
      if (SecurityData == null)
      {
        throw new InvalidOperationException("Security data not available from the security DataSet.");
      }

      List < Id > qualifiedItemIds = new List < Id >();

      // Only the first table of the security data is read. The filter reads, for example,
      // "Login_Type = 2" for loginTypeIndex 2, and the invariant culture keeps the integer's text
      // independent of the current culture.
      foreach (System.Data.DataRow row in SecurityData.Tables[0].Select(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} = {1}", GROUP_LOGIN, loginTypeIndex)))
      {
        // Suppose groupIds is {G1,G2} and the matching rows are (G1,P1), (G2,P1) and (G3,P2). The
        // result is [P1]: G3 is not held, and the Contains check keeps P1 from being added twice.
        if (groupIds.Contains(Id.Create(row[GROUP_GROUPS_ID])))
        {
          Id pageId = Id.Create(row[PAGE_ID]);
          if (!qualifiedItemIds.Contains(pageId))
          {
            qualifiedItemIds.Add(pageId);
          }
        }
      }

      // BuildSubset must return a PortalPageCollection, or this cast throws InvalidCastException.
      return (PortalPageCollection)metadataCollection.BuildSubset(qualifiedItemIds);
    } // BuildFilteredCollection

    #endregion public methods

  } // PortalPageCollectionBuilder

  #endregion PortalPageCollectionBuilder

  #region RNodeBase

  /// <summary>
  /// A tree node that persists to an archive. Its constructor binds a ChildRNodeList to this node,
  /// so children added through ChildNodes get their ParentNode set.
  /// </summary>
  [
    ComVisible(false)
  ]
  abstract internal class RNodeBase
  {
    internal RNodeBase()
    {
      m_childNodes = new ChildRNodeList(this);
    } // RNodeBase

    internal int NodeVersion
    {
      get { return m_version; }
      set { m_version = value; }
    } // NodeVersion

    internal IList < ChildRNode > ChildNodes
    {
      get { return m_childNodes; }
      // A list assigned here replaces the bound ChildRNodeList and its parent bookkeeping.
      // Assigning null makes SerializeChildNodes write a zero count, and makes LoadChildNodes
      // throw once the stream holds a child.
      set { m_childNodes = value; }
    } // ChildNodes

    internal string Label
    {
      get { return m_label; }
      set { m_label = value; }
    } // Label

    internal int ClosedImage
    {
      get { return m_closedImage; }
      set { m_closedImage = value; }
    } // ClosedImage

    internal int OpenImage
    {
      get { return m_openImage; }
      set { m_openImage = value; }
    } // OpenImage

    internal int Level
    {
      get { return m_level; }
      set { m_level = value; }
    } // Level

    internal abstract RootRNode RootNode
    {
      get;
    } // RootNode

    /// <summary>
    /// The write order must match the read order in Load exactly. A derived override that changes
    /// one section must change its Load counterpart too.
    /// </summary>
    internal virtual void Serialize(CArchiveWriter writer)
    {
      SerializeHeader(writer);

      SerializeIds(writer);
      SerializeInts(writer);
      SerializeStrings(writer);

      SerializeChildNodes(writer);
    } // Serialize

    internal virtual void SerializeHeader(CArchiveWriter writer)
    {
      writer.Write(m_version);
      writer.Write(m_label);
      writer.Write(m_closedImage);
      writer.Write(m_openImage);
      writer.Write(m_level);
    } // SerializeHeader

    /// <summary>
    /// The base node writes a zero count for its ids, ints and strings. The Load counterparts read
    /// any count and discard that many entries, so the stream stays aligned.
    /// </summary>
    internal virtual void SerializeIds(CArchiveWriter writer)
    {
      writer.Write(0);
    } // SerializeIds

    internal virtual void SerializeInts(CArchiveWriter writer)
    {
      writer.Write(0);
    } // SerializeInts

    internal virtual void SerializeStrings(CArchiveWriter writer)
    {
      writer.Write(0);
    } // SerializeStrings

    /// <summary>
    /// Writes the child count, then each child's full record in turn. Nesting therefore follows
    /// list order depth-first.
    /// </summary>
    internal virtual void SerializeChildNodes(CArchiveWriter writer)
    {
      if (m_childNodes != null)
      {
        writer.Write(m_childNodes.Count);

        foreach (ChildRNode childNode in m_childNodes)
        {
          childNode.Serialize(writer);
        }
      }
      else
      {
        writer.Write(0);
      }
    } // SerializeChildNodes

    /// <summary>
    /// The profile is passed to every step so that derived loaders can resolve stored ids into
    /// metadata items.
    /// </summary>
    internal virtual void Load(CArchiveReader reader, UserProfile profile)
    {
      LoadHeader(reader, profile);

      LoadIds(reader, profile);
      LoadInts(reader, profile);
      LoadStrings(reader, profile);

      LoadChildNodes(reader, profile);
    } // Load

    /// <summary>
    /// Overwrites every default from the field initializers, including the version, with the stored
    /// values.
    /// </summary>
    internal virtual void LoadHeader(CArchiveReader reader, UserProfile profile)
    {
      m_version = reader.ReadInt32();
      m_label = reader.ReadString();
      m_closedImage = reader.ReadInt32();
      m_openImage = reader.ReadInt32();
      m_level = reader.ReadInt32();
    } // LoadHeader

    internal virtual void LoadIds(CArchiveReader reader, UserProfile profile)
    {
      int count = reader.ReadInt32();
      for (int i = 0; i < count; i++)
      {
        // Each id is a fixed Id.IdLength bytes, which are read only to move past them.
        reader.ReadBytes(Id.IdLength);
      }
    } // LoadIds

    internal virtual void LoadInts(CArchiveReader reader, UserProfile profile)
    {
      int count = reader.ReadInt32();
      for (int i = 0; i < count; i++)
      {
        int j = reader.ReadInt32();
      }
    } // LoadInts

    internal virtual void LoadStrings(CArchiveReader reader, UserProfile profile)
    {
      int count = reader.ReadInt32();
      for (int i = 0; i < count; i++)
      {
        string s = reader.ReadString();
      }
    } // LoadStrings

    /// <summary>
    /// Children are built by the derived LoadChildNode and appended. The list is not cleared first,
    /// so loading into a node that already has children keeps them.
    /// </summary>
    internal virtual void LoadChildNodes(CArchiveReader reader, UserProfile profile)
    {
      int childNodesCount = reader.ReadInt32();
      for (int i = 0; i < childNodesCount; i++)
      {
        ChildRNode childNode = LoadChildNode(reader, profile);
        m_childNodes.Add(childNode);
      }
    } // LoadChildNodes

    internal abstract ChildRNode LoadChildNode(CArchiveReader reader, UserProfile profile);

    #region fields

    /// <summary>
    /// Defaults for a new node: version 2, level 1, and the default image when open or closed.
    /// </summary>
    int m_version = 2;
    string m_label = "";
    int m_closedImage = (int)RNodeImage.ImageDefault;
    int m_openImage = (int)RNodeImage.ImageDefault;
    int m_level = 1;
    IList < ChildRNode > m_childNodes;

    #endregion fields

  } // RNodeBase

  [
    ComVisible(false)
  ]
  internal class ChildRNodeList : IList < ChildRNode >
  {

    #region fields

    protected RNodeBase m_parent;
    protected IList < ChildRNode > m_nodes = new System.Collections.Generic.List < ChildRNode >();

    #endregion fields

    #region constructors

    ChildRNodeList()
    {
    } // ChildRNodeList

    internal ChildRNodeList(RNodeBase parent)
    {
      m_parent = parent;
    } // ChildRNodeList

    #endregion constructors

    #region IList < ChildRNode > implementation

    //
    // implement IList < ChildRNode >
    //

    public int IndexOf(ChildRNode item)
    {
      return m_nodes.IndexOf(item);
    } // IndexOf

    public void Insert(int index, ChildRNode item)
    {
      if (item == null)
      {
        throw new ArgumentNullException("item");
      }
      m_nodes.Insert(index, item);
      item.ParentNode = m_parent;
    } // Insert

    public void RemoveAt(int index)
    {
      ChildRNode node = m_nodes[index];
      m_nodes.RemoveAt(index);
      node.ParentNode = null;
    } // RemoveAt

    public ChildRNode this[int index]
    {
      get
      {
        return m_nodes[index];
      }
      // The outgoing node is read before its slot is overwritten, so it can be detached after the
      // new node is attached.
      set
      {
        ChildRNode node = m_nodes[index];
        m_nodes[index] = value;
        m_nodes[index].ParentNode = m_parent;
        node.ParentNode = null;
      }
    } // this [ int ]

    public void Add(ChildRNode item)
    {
      if (item == null)
      {
        throw new ArgumentNullException("item");
      }
      m_nodes.Add(item);
      item.ParentNode = m_parent;
    } // Add

    public void Clear()
    {
      // Detaches every child before emptying the list, so no child keeps pointing at this parent.
      foreach (ChildRNode node in m_nodes)
      {
        node.ParentNode = null;
      }
      m_nodes.Clear();
    } // Clear

    public bool Contains(ChildRNode item)
    {
      return m_nodes.Contains(item);
    } // Contains

    public void CopyTo(ChildRNode[] array, int arrayIndex)
    {
      m_nodes.CopyTo(array, arrayIndex);
    } // CopyTo

    public int Count
    {
      get
      {
        return m_nodes.Count;
      }
    } // Count

    public bool IsReadOnly
    {
      get
      {
        return m_nodes.IsReadOnly;
      }
    } // IsReadOnly

    public bool Remove(ChildRNode item)
    {
      if (item == null)
      {
        throw new ArgumentNullException("item");
      }
      // ParentNode is cleared whether or not the item was found in this list.
      bool returnValue = m_nodes.Remove(item);
      item.ParentNode = null;
      return returnValue;
    } // Remove

    #endregion IList < ChildRNode > implementation

    #region IEnumerable < ChildRNode > Members

    //
    // IEnumerable < ChildRNode > implementation
    //

    public IEnumerator < ChildRNode > GetEnumerator()
    {
      return m_nodes.GetEnumerator();
    } // GetEnumerator

    #endregion

    #region IEnumerable Members

    //
    // IEnumerable implementation
    //

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return m_nodes.GetEnumerator();
    } // IEnumerable.GetEnumerator

    #endregion
  } // ChildRNodeList

  [
    ComVisible(false)
  ]
  abstract internal class RootRNode : RNodeBase
  {
    internal DordeLix.Pivotal.Engine.Types.Database.Table Table
    {
      get { return m_table; }
      set { m_table = value; }
    } // Table

    internal override RootRNode RootNode
    {
      get { return this; }
    } // RootNode

    internal override void SerializeIds(CArchiveWriter writer)
    {
      // Table must be assigned before serializing, or InvalidOperationException is thrown.
      if (m_table == null)
      {
        throw new InvalidOperationException(CoreResource.TableNotSet);
      }

      // Always writes a count of 1 followed by the table id's bytes.
      writer.Write(1); // count of ids
      writer.Write(m_table.Id.ToByteArray());
    } // SerializeIds

    internal override void LoadIds(CArchiveReader reader, UserProfile profile)
    {
      int count = reader.ReadInt32();
      for (int i = 0; i < count; i++)
      {
        byte[] idBytes = reader.ReadBytes(Id.IdLength);
        // Only the first id is resolved into the Table. Any further ids are still read, which
        // keeps the following sections aligned.
        if (i == 0)
        {
          m_table = profile.GetMetaItem < DordeLix.Pivotal.Engine.Types.Database.Table >(Id.Create(idBytes));
        }
      }
    } // LoadIds

    #region fields

    DordeLix.Pivotal.Engine.Types.Database.Table m_table;

    #endregion fields

  } // RootRNode

  #endregion RNodeBase
}
