/*
 * Wraps several server-facing services behind plain .NET types: an XML writer that carries a
 * target namespace, a delegated-security client, a COM-backed group lookup, email messages with
 * attachments and custom properties, and a holder for a web ping. The delegated-security client
 * packs each request into an object array and calls a named server method through HTTPProxy. Each
 * of these requests ends with a connection-info blob that embeds a configuration version, which is
 * fetched from the server once and cached under a lock. EmailMessage keeps recipients, body,
 * attachments and custom properties in its own collections until Send copies them onto one of two
 * senders: a COM send object or a MailAdaptor. Dispose then releases the sender and any temporary
 * attachment files. Most wrappers convert COMException through COMExceptionConverter before
 * rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;
using DordeLix.Pivotal.Engine.DataServices;
using DordeLix.Pivotal.Engine.ServerProxy;
using DordeLix.Pivotal.Engine.Types.Security;
using global::Pivotal.Core;
using global::Pivotal.Core.Common.Email;
using global::Pivotal.Interop.Com;
using global::Pivotal.Private.Common;
using global::Pivotal.Private.Core;
using global::Pivotal.Private.Client;
using UserProfile = DordeLix.Pivotal.Engine.Common.UserProfile;

namespace DordeLix.Pivotal.Engine.Xml
{
/// <summary>
/// XmlTextWriter that also carries a target namespace. Outside code can read the namespace, but
/// only this assembly can assign it.
/// </summary>
public class LegacyXmlWriter : XmlTextWriter
{
  /// <summary>
  /// Creation is limited to this assembly; the stream and encoding go unchanged to XmlTextWriter.
  /// </summary>
  internal LegacyXmlWriter(Stream stream, Encoding encoding) : base(stream, encoding)
  {
  }
  /// <summary>
  /// No validation is done on assignment, so whatever the assembly sets is returned as is.
  /// </summary>
  public XmlNamespace TargetNamespace
  {
    get
    {
      return m_targetNamespace;
    }
    internal set
    {
      m_targetNamespace = value;
    }
  }

  private XmlNamespace m_targetNamespace;
}
}
namespace DordeLix.Pivotal.Engine.SecurityServices
{
/// <summary>
/// Client for delegated security data. Each public operation builds an argument array whose last
/// element is the connection-info blob, then sends it through CallServerMethod to a named server
/// method. The user identity, system name and server URL are fixed at construction.
/// </summary>
public class DelegatedSecurityService : IDisposable
{
  private DelegatedSecurityService()
  {
  }
  /// <summary>
  /// Picks the credential form: a token credential wins over a network credential, and with neither
  /// the user is built from the profile's login type and name alone. userProfile is dereferenced
  /// here, which is why Create screens out null. The version starts at -1 and is marked unloaded,
  /// so the first ConfigurationVersion read goes to the server.
  /// </summary>
  private DelegatedSecurityService(string systemName, string serverUrl, UserProfile userProfile, NetworkCredential authenticationAccount, TokenCredential tokenAuthenticationAccount)
  {
    if (tokenAuthenticationAccount is null)
    {
      if (authenticationAccount is null)
      {
        m_userInfo = UserInfo.CreateUser(userProfile.LoginType, userProfile.UserName);
      }
      else
      {
        m_userInfo = UserInfo.CreateUser(userProfile.LoginType, userProfile.UserName, authenticationAccount);

      }
    }
    else
    {
      m_userInfo = UserInfo.CreateUser(userProfile.LoginType, tokenAuthenticationAccount);
    }
    m_systemName = systemName;
    m_serverUrl = serverUrl;
    m_userProfile = userProfile;
    m_configurationVersionLoaded = false;
    m_configurationVersion = -1;
  }
  /// <summary>
  /// Returns null rather than throwing when there is no user profile, so callers must check the
  /// result. The token credential is optional and defaults to null.
  /// </summary>
  internal static DelegatedSecurityService Create(string systemName, string serverUrl, UserProfile userProfile, NetworkCredential authenticationAccount, TokenCredential tokenAuthenticationAccount = null)
  {
    if (userProfile is not null)
    {
      return new DelegatedSecurityService(systemName, serverUrl, userProfile, authenticationAccount, tokenAuthenticationAccount);
    }
    return null;
  }
  private UserProfile UserProfile
  {
    get
    {
      return m_userProfile;
    }
  }
  /// <summary>
  /// Lazily loads the server's configuration version once per instance. The lock stops two threads
  /// from both calling the server. If GetConfigurationVersion throws, the flag stays false and the
  /// next read retries.
  /// </summary>
  private int ConfigurationVersion
  {
    get
    {
      lock (m_sync)
      {
        if (m_configurationVersionLoaded is false)
        {
          // The fetch is sent with the current field value, which is -1 on the first load.
          m_configurationVersion = GetConfigurationVersion();
          m_configurationVersionLoaded = true;
        }
      }
      return m_configurationVersion;
    }
  }
  /// <summary>
  /// Calls GetDelegatedSecurityData and converts the reply into a DataSet with Group, User and
  /// Group_Membership tables. The reply must be object[2] of {groups, users}. Each group is
  /// object[4] {id, name, display name, description}. Each user is object[3] {id, name, membership
  /// flags}, with one flag per group in the same order as the groups. Any other shape throws
  /// InvalidDataException.
  /// </summary>
  public DataSet LoadDelegateSecurityData(SecurityType securityType)
  {
    // Enum.GetName yields null for a value that is not defined in SecurityType, and that null is
    // sent to the server as is.
    string securityTypeName = Enum.GetName(typeof(SecurityType), securityType);
    object connectionInfo = GetConnectionInfoStream(ConfigurationVersion);
    object[] args =
    {
      securityTypeName,
      connectionInfo
    };
    // One flag per argument, all left false.
    bool[] byrefs = new bool[2];
    // The server call runs before any DataSet exists, so proxy failures propagate with nothing to
    // clean up.
    object returnObject = CallServerMethod(readAccess: true, methodName: "GetDelegatedSecurityData", parameters : args, byrefs: byrefs);
    DataSet returnDataSet = null;
    // The finally block disposes this DataSet unless it was handed off to returnDataSet, so a
    // validation failure partway through does not leak it.
    DataSet dataSet = new DataSet("DelegatedSecurityDataSet");
    try
    {
      dataSet.Locale = CultureInfo.InvariantCulture;
      DataTable groupTable = new DataTable("Group");
      dataSet.Tables.Add(groupTable);
      groupTable.Locale = CultureInfo.InvariantCulture;
      groupTable.Columns.Add("Group_Id", typeof(byte[]));
      groupTable.PrimaryKey = new DataColumn[]
      {
        groupTable.Columns["Group_Id"]
      };
      DataColumn groupNameColumn = new DataColumn("Group_Name", typeof(string));
      groupTable.Columns.Add(groupNameColumn);
      // Group_Name must be unique because it is the parent key of the GroupToGroupMembership
      // relation. A reply with a repeated group name fails when the row is added.
      groupNameColumn.Unique = true;
      groupTable.Columns.Add("Display_Name", typeof(string));
      groupTable.Columns.Add("Description", typeof(string));
      DataTable userTable = new DataTable("User");
      dataSet.Tables.Add(userTable);
      userTable.Locale = CultureInfo.InvariantCulture;
      userTable.Columns.Add("User_Id", typeof(byte[]));
      userTable.PrimaryKey = new DataColumn[]
      {
        userTable.Columns["User_Id"]
      };
      DataColumn userNameColumn = new DataColumn("User_Name", typeof(string));
      userTable.Columns.Add(userNameColumn);
      userNameColumn.Unique = true;
      DataTable membershipTable = new DataTable("Group_Membership");
      dataSet.Tables.Add(membershipTable);
      membershipTable.Locale = CultureInfo.InvariantCulture;
      membershipTable.Columns.Add("User_Name", typeof(string));
      membershipTable.Columns.Add("Group_Name", typeof(string));
      // Adding these relations also creates foreign-key constraints. Every membership row must
      // therefore name an existing group and user, which is why groups are loaded first and each
      // user row is added before its membership rows.
      DataRelation groupToGroupMembershipRelation = new DataRelation("GroupToGroupMembership", dataSet.Tables["Group"].Columns["Group_Name"], dataSet.Tables["Group_Membership"].Columns["Group_Name"]);
      DataRelation userToGroupMembershipRelation = new DataRelation("UserToGroupMembership", dataSet.Tables["User"].Columns["User_Name"], dataSet.Tables["Group_Membership"].Columns["User_Name"]);
      dataSet.Tables["Group_Membership"].ParentRelations.Add(groupToGroupMembershipRelation);
      dataSet.Tables["Group_Membership"].ParentRelations.Add(userToGroupMembershipRelation);
      // The top-level reply must be exactly two arrays; anything else, including null, is
      // rejected.
      object[] outputObjects = returnObject as object[];
      if (outputObjects is null || outputObjects.Length != 2)
      {
        throw new InvalidDataException(CoreResource.InvalidDelegatedSecurityServiceResponse);
      }
      object[] outputGroups = outputObjects[0] as object[];
      if (outputGroups is null)
      {
        throw new InvalidDataException(CoreResource.InvalidDelegatedSecurityServiceResponse);
      }
      object[] outputUsers = outputObjects[1] as object[];
      if (outputUsers is null)
      {
        throw new InvalidDataException(CoreResource.InvalidDelegatedSecurityServiceResponse);
      }
      foreach (object outputGroupObject in outputGroups)
      {
        object[] outputGroup = outputGroupObject as object[];
        if (outputGroup is null || outputGroup.Length != 4)
        {
          throw new InvalidDataException(CoreResource.InvalidDelegatedSecurityServiceResponse);
        }
        DataRow groupDataRow = groupTable.NewRow();
        // Id.Create normalizes the server's id value so the column always holds a byte array.
        groupDataRow["Group_Id"] = Id.Create(outputGroup[0]).ToByteArray();
        groupDataRow["Group_Name"] = outputGroup[1] as string;
        groupDataRow["Display_Name"] = outputGroup[2] as string;
        groupDataRow["Description"] = outputGroup[3] as string;
        groupTable.Rows.Add(groupDataRow);
      }
      foreach (object outputUserObject in outputUsers)
      {
        object[] outputUser = outputUserObject as object[];
        if (outputUser is null || outputUser.Length != 3)
        {
          throw new InvalidDataException(CoreResource.InvalidDelegatedSecurityServiceResponse);
        }
        byte[] id = Id.Create(outputUser[0]).ToByteArray();
        string userName = outputUser[1] as string;
        object[] membership = outputUser[2] as object[];
        // Membership flags are matched to groups by position, so the length must equal the group
        // count. For example, 3 groups need exactly 3 flags.
        if (membership is null || membership.Length != outputGroups.Length)
        {
          throw new InvalidDataException(CoreResource.InvalidDelegatedSecurityServiceResponse);
        }
        DataRow userDataRow = userTable.NewRow();
        userDataRow["User_Id"] = id;
        userDataRow["User_Name"] = userName;
        userTable.Rows.Add(userDataRow);
        // groupTable row order is the server's group order, because each group added exactly one
        // row. For example, with groups [Admins, Sales] and flags [Member, NotMember], only (user,
        // Admins) becomes a membership row.
        for (int index = 0; index < groupTable.Rows.Count; index++)
        {
          // Only the Member flag produces a row; NotMember, Unknown or any other flag adds
          // nothing.
          if ((DelegatedSecurityGroupMemberFlag)membership[index] == DelegatedSecurityGroupMemberFlag.Member)
          {
            DataRow membershipDataRow = membershipTable.NewRow();
            membershipDataRow["User_Name"] = userName;
            membershipDataRow["Group_Name"] = groupTable.Rows[index]["Group_Name"];
            membershipTable.Rows.Add(membershipDataRow);
          }
        }
      }
      // Ownership passes to the caller; clearing the local keeps the finally block from disposing
      // the returned set.
      returnDataSet = dataSet;
      dataSet = null;
    }
    finally
    {
      dataSet?.Dispose();
    }
    return returnDataSet;
  }
  /// <summary>
  /// Does the reverse of LoadDelegateSecurityData: it flattens the DataSet into the same
  /// nested-array shape and sends it with SaveDelegatedSecurityData. The set must have the Group
  /// and User tables and the UserToGroupMembership relation that Load creates. Unlike the other
  /// calls, the data array comes before the type name.
  /// </summary>
  public void SaveDelegateSecurityData(SecurityType securityType, DataSet securityData)
  {
    if (securityData is null)
    {
      throw new ArgumentNullException("securityData");
    }
    object[] securityDataArray = new object[2];
    DataTable groupTable = securityData.Tables["Group"];
    DataTable userTable = securityData.Tables["User"];
    DataRow groupDataRow;
    object[] groups = new object[groupTable.Rows.Count];
    for (int groupIndex = 0; groupIndex < groups.Length; groupIndex++)
    {
      groupDataRow = groupTable.Rows[groupIndex];
      object[] group = new object[4];
      // Group_Name and User_Name are cast with (string), so a DBNull there throws
      // InvalidCastException. Display name and description use as, so DBNull becomes null.
      group[0] = Id.Create(groupDataRow["Group_Id"]).ToByteArray();
      group[1] = (string)groupDataRow["Group_Name"];
      group[2] = groupDataRow["Display_Name"] as string;
      group[3] = groupDataRow["Description"] as string;
      groups[groupIndex] = group;
    }
    securityDataArray[0] = groups;
    object[] users = new object[userTable.Rows.Count];
    for (int index = 0; index < users.Length; index++)
    {
      DataRow userDataRow = userTable.Rows[index];
      object[] user = new object[3];
      user[0] = Id.Create(userDataRow["User_Id"]).ToByteArray();
      user[1] = (string)userDataRow["User_Name"];
      // Membership rows are found through the relation name that Load assigned; a DataSet built
      // without that relation cannot be saved.
      var membershipDataRows = userDataRow.GetChildRows("UserToGroupMembership");
      // Flags are built in group row order, giving the positional shape Load expects. For example,
      // with groups [A, B] and one child row naming B, the result is [NotMember, Member] as ints.
      object[] membership = new object[groupTable.Rows.Count];
      for (int membershipIndex = 0; membershipIndex < membership.Length; membershipIndex++)
      {
        membership[membershipIndex] = 0;
        membership[membershipIndex] = GroupInArray(groupName: (string)groupTable.Rows[membershipIndex]["Group_Name"], currentUserRights: membershipDataRows) ? (int)DelegatedSecurityGroupMemberFlag.Member : (int)DelegatedSecurityGroupMemberFlag.NotMember;
      }
      user[2] = membership;
      users[index] = user;
    }
    securityDataArray[1] = users;
    string securityTypeName = Enum.GetName(typeof(SecurityType), securityType);
    object connectionInfo = GetConnectionInfoStream(ConfigurationVersion);
    object[] args =
    {
      securityDataArray,
      securityTypeName,
      connectionInfo
    };
    bool[] byrefs = new bool[3];
    CallServerMethod(readAccess: false, methodName: "SaveDelegatedSecurityData", parameters : args, byrefs: byrefs);
  }
  /// <summary>
  /// Linear scan of a user's membership rows. Names are compared with string ==, so the match is
  /// ordinal and case-sensitive. Saving costs groups × memberships comparisons per user.
  /// </summary>
  private static bool GroupInArray(string groupName, DataRow[] currentUserRights)
  {
    for (int index = 0; index < currentUserRights.Length; index++)
    {
      if ((string)currentUserRights[index]["Group_Name"] == groupName)
      {
        return true;
      }
    }
    return false;
  }
  /// <summary>
  /// Empty names are rejected too, with ArgumentNullException. Arguments go in the order group,
  /// user, type name, connection info, and the call uses write access.
  /// </summary>
  public void AddUserToGroup(SecurityType securityType, string userName, string groupName)
  {
    if (string.IsNullOrEmpty(userName))
    {
      throw new ArgumentNullException("userName");
    }
    if (string.IsNullOrEmpty(groupName))
    {
      throw new ArgumentNullException("groupName");
    }
    string securityTypeName = Enum.GetName(typeof(SecurityType), securityType);
    object connectionInfo = GetConnectionInfoStream(ConfigurationVersion);
    object[] args =
{
                groupName,
                userName,
                securityTypeName,
                connectionInfo
            };
    bool[] byrefs = new bool[4];
    CallServerMethod(readAccess: false, methodName: "AddUserToGroup", parameters : args, byrefs: byrefs);
  }
  /// <summary>
  /// Same argument order and validation as AddUserToGroup, sent to RemoveUserFromGroup with write
  /// access.
  /// </summary>
  public void RemoveUserFromGroup(SecurityType securityType, string userName, string groupName)
  {
    if (string.IsNullOrEmpty(userName))
    {
      throw new ArgumentNullException("userName");
    }
    if (string.IsNullOrEmpty(groupName))
    {
      throw new ArgumentNullException("groupName");
    }
    string securityTypeName = Enum.GetName(typeof(SecurityType), securityType);
    object connectionInfo = GetConnectionInfoStream(ConfigurationVersion);
    object[] args =
{
                groupName,
                userName,
                securityTypeName,
                connectionInfo
            };
    bool[] byrefs = new bool[4];
    CallServerMethod(readAccess: false, methodName: "RemoveUserFromGroup", parameters : args, byrefs: byrefs);
  }
  /// <summary>
  /// Asks the server for one user's membership and maps the server flag to the public GroupMember
  /// enum. Any flag outside the three handled values throws InvalidOperationException. A null reply
  /// fails when it is unboxed to the enum.
  /// </summary>
  public GroupMember IsUserInGroup(SecurityType securityType, string userName, string groupName)
  {
    if (string.IsNullOrEmpty(userName))
    {
      throw new ArgumentNullException("userName");
    }
    if (string.IsNullOrEmpty(groupName))
    {
      throw new ArgumentNullException("groupName");
    }
    string securityTypeName = Enum.GetName(typeof(SecurityType), securityType);
    object connectionInfo = GetConnectionInfoStream(ConfigurationVersion);
    object[] args =
{
                groupName,
                userName,
                securityTypeName,
                connectionInfo
            };
    bool[] byrefs = new bool[4];
    object returnObject = CallServerMethod(readAccess: true, methodName: "IsUserInGroup", parameters : args, byrefs: byrefs);
    switch ((DelegatedSecurityGroupMemberFlag)returnObject)
    {
      case DelegatedSecurityGroupMemberFlag.Member:
        {
          return GroupMember.Member;
        }
      case DelegatedSecurityGroupMemberFlag.NotMember:
        {
          return GroupMember.NotMember;
        }
      case DelegatedSecurityGroupMemberFlag.Unknown:
        {
          return GroupMember.Unknown;
        }
      default:
        {
          throw new InvalidOperationException();
        }
    }
  }
  /// <summary>
  /// Standard dispose pattern. This class releases nothing itself; Dispose(bool) is the override
  /// point for derived classes.
  /// </summary>
  public void Dispose()
  {
    Dispose(disposing: true);
    GC.SuppressFinalize(this);
  }
  protected virtual void Dispose(bool disposing)
  {
  }
  /// <summary>
  /// HTTPProxy.Invoke reports failure by returning an exception instead of throwing it, so this
  /// method rethrows it. The caller therefore sees the server error rather than a null result. The
  /// profiler service comes from the user profile on every call.
  /// </summary>
  private object CallServerMethod(bool readAccess, string methodName, object[] parameters, bool[] byrefs)
  {
    object outputObject = null;
    Exception exception = HTTPProxy.Invoke(m_serverUrl, m_userInfo.AuthenticationAccount, m_userInfo.TokenAuthenticationAccount, m_systemName, readAccess, methodName, out outputObject, parameters, byrefs, UserProfile.ProfilerService);
    if (exception is not null)
    {
      throw exception;
    }
    return outputObject;
  }
  /// <summary>
  /// Statistics collection is always off for these requests.
  /// </summary>
  private object GetConnectionInfoStream(int configurationVersion)
  {
    return ConnectionInfoToStream(m_userInfo, m_systemName, configurationVersion, false);
  }
  /// <summary>
  /// Writes the connection fields in a fixed order: user name, an empty string, system name, login
  /// type, configuration version, constant bytes, time zone, the statistics flag, the
  /// authentication provider, and the authentication info. The order of writes is the payload
  /// layout, so reordering or dropping a write changes what the server receives.
  /// </summary>
  private static object ConnectionInfoToStream(UserInfo userInfo, string systemName, int configurationVersion, bool collectStatistics = false)
  {
    using (StreamWriterHelper helper = new StreamWriterHelper())
    {
      helper.WriteAsCRString(userInfo.UserName);
      helper.WriteAsCRString(string.Empty);
      helper.WriteAsCRString(systemName);
      helper.WriteAsCRString(userInfo.LoginType);
      helper.Write(configurationVersion);
      helper.Write((byte)1);
      userInfo.WriteTimeZone(helper);
      helper.Write((byte)(collectStatistics ? 1 : 0));
      helper.Write((byte)0);
      helper.WriteAsCRString(userInfo.UserAuthenticationProvider);
      // Authentication info is binary-serialized into a byte array. When it is absent, a null
      // variant is written instead so the slot stays in the layout.
      if (userInfo.UserAuthenticationInfo is not null)
      {
        using (MemoryStream writeStream = new MemoryStream())
        {
          BinaryFormatter binaryFormatter = new BinaryFormatter();
          binaryFormatter.Serialize(writeStream, userInfo.UserAuthenticationInfo);
          helper.WriteAsVariant(writeStream.ToArray(), false);
        }
      }
      else
      {
        helper.WriteAsVariant(null, false);
      }
      return helper.ToArray(false);
    }
  }
  /// <summary>
  /// Reads the field directly, not the ConfigurationVersion property. This method runs inside that
  /// property's lock with the loaded flag still false, so going through the property would recurse
  /// without end. A reply that is not a boxed int throws InvalidCastException.
  /// </summary>
  private int GetConfigurationVersion()
  {
    object connectionInfo = GetConnectionInfoStream(m_configurationVersion);
    object[] args = { connectionInfo };
    bool[] byrefs = new bool[1];
    return (int)CallServerMethod(readAccess: true, methodName: "GetConfigurationVersion", parameters : args, byrefs: byrefs);
  }

  /// <summary>
  /// Guards the lazy load of m_configurationVersion and m_configurationVersionLoaded.
  /// </summary>
  private readonly object m_sync = new object();
  private string m_systemName;
  private string m_serverUrl;
  private UserProfile m_userProfile;
  private UserInfo m_userInfo;
  private int m_configurationVersion;
  private bool m_configurationVersionLoaded;
}

/// <summary>
/// Looks up a user's security groups through the COM system object and converts COM failures into
/// managed exceptions.
/// </summary>
public class SecurityService
{
  private SecurityService()
  {
  }
  /// <summary>
  /// The cast throws InvalidCastException if the system object does not implement IPrivate_System.
  /// </summary>
  private SecurityService(IRSystem system)
  {
    m_system = (IPrivate_System)system;
  }
  /// <summary>
  /// A null system yields null rather than an exception.
  /// </summary>
  internal static SecurityService Create(IRSystem system)
  {
    if (system is null)
    {
      return null;
    }
    return new SecurityService(system);
  }
  /// <summary>
  /// Name-based lookup. A name that passes Id.IsIdHexString is rejected, so it cannot be confused
  /// with an id. Only Intranet and Extranet are accepted; any other security type throws
  /// InvalidEnumArgumentException.
  /// </summary>
  public SecurityGroupCollection GetGroupsForUser(SecurityType securityType, string userName)
  {
    if (string.IsNullOrEmpty(userName))
    {
      throw new ArgumentNullException("userName");
    }
    if (Id.IsIdHexString(userName))
    {
      throw new ArgumentException(CoreResource.NameMustBeName, "userName");
    }
    string securityTypeName;
    switch (securityType)
    {
      case SecurityType.Intranet:
        {
          securityTypeName = "Intranet";
          break;
        }
      case SecurityType.Extranet:
        {
          securityTypeName = "Extranet";
          break;
        }
      default:
        {
          throw new InvalidEnumArgumentException("securityType", (int)securityType, typeof(SecurityType));
        }
    }
    try
    {
      return SecurityGroupCollection.Create(m_system.private_GetSecurityGroupsForUser(securityTypeName, userName));
    }
    catch (COMException exception)
    {
      throw COMExceptionConverter.Convert(exception);
    }
  }
  /// <summary>
  /// Id-based lookup. The null check uses Id's own equality operator, and the id is sent to the COM
  /// call as a byte array.
  /// </summary>
  public SecurityGroupCollection GetGroupsForUser(SecurityType securityType, Id userId)
  {
    if (userId == (Id)null)
    {
      throw new ArgumentNullException("userId");
    }
    string securityTypeName;
    switch (securityType)
    {
      case SecurityType.Intranet:
        {
          securityTypeName = "Intranet";
          break;
        }
      case SecurityType.Extranet:
        {
          securityTypeName = "Extranet";
          break;
        }
      default:
        {
          throw new InvalidEnumArgumentException("securityType", (int)securityType, typeof(SecurityType));
        }
    }
    try
    {
      return SecurityGroupCollection.Create(m_system.private_GetSecurityGroupsForUser(securityTypeName, userId.ToByteArray()));
    }
    catch (COMException exception)
    {
      throw COMExceptionConverter.Convert(exception);
    }
  }

  private IPrivate_System m_system;
}
}
namespace DordeLix.Pivotal.Engine.Mail
{
/// <summary>
/// Describes one custom email property. It can carry an extended MAPI property (namespace GUID,
/// name and value), an SMTP property (name and value), or both.
/// </summary>
public class CustomEmailMessageProperty
{
  public CustomEmailMessageProperty()
  {
  }
  /// <summary>
  /// Emits one entry for each part whose name is set, as an object[] of object[]. With both names
  /// set, the result is {"ExtendedMAPI", guid in "B" format (braced), name, value} followed by
  /// {"SMTP", name, value}. With neither name set, the result is an empty array.
  /// </summary>
  internal object ToObjectArray()
  {
    List<object> mapiCustomPropertiesList = new();
    if (!string.IsNullOrEmpty(m_mapiName))
    {
      mapiCustomPropertiesList.Add(
        new object[] { "ExtendedMAPI", m_mapiNamespaceGuid.ToString("B"), 
          m_mapiName, m_mapiValue });
    }
    if (!string.IsNullOrEmpty(m_smtpName))
    {
      mapiCustomPropertiesList.Add(
        new object[] { "SMTP", m_smtpName, 
          m_smtpValue });
    }
    return mapiCustomPropertiesList.ToArray();
  }
  public Guid MapiNamespaceGuid
  {
    get
    {
      return m_mapiNamespaceGuid;
    }
    set
    {
      m_mapiNamespaceGuid = value;
    }
  }
  public string MapiName
  {
    get
    {
      return m_mapiName;
    }
    set
    {
      m_mapiName = value;
    }
  }
  public object MapiValue
  {
    get
    {
      return m_mapiValue;
    }
    set
    {
      m_mapiValue = value;
    }
  }
  public string SmtpName
  {
    get
    {
      return m_smtpName;
    }
    set
    {
      m_smtpName = value;
    }
  }
  public string SmtpValue
  {
    get
    {
      return m_smtpValue;
    }
    set
    {
      m_smtpValue = value;
    }
  }

  private Guid m_mapiNamespaceGuid;
  private string m_mapiName;
  private object m_mapiValue;
  private string m_smtpName;
  private string m_smtpValue;
}

/// <summary>
/// An email message that sends through one of two backends. Instances from Create wrap a COM send
/// object; the public constructor wraps a MailAdaptor and sets IsSystemProxy. From, Subject, the
/// HTML body file and the message id are read from and written to the backend at once. Recipients,
/// body, attachments and custom properties stay in local collections until Send.
/// </summary>
public class EmailMessage : IDisposable
{
  private EmailMessage() : base()
  {
  }
  /// <summary>
  /// Selects the MailAdaptor backend; m_send stays null in this mode.
  /// </summary>
  [CLSCompliant(false)]
  public EmailMessage(MailAdaptor sendMail)
  {
    this.sendMail = sendMail;
    this.IsSystemProxy = true;
  }
  /// <summary>
  /// The cast throws InvalidCastException if the object does not implement IPrivate_Send.
  /// </summary>
  private EmailMessage(IRSend send)
  {
    m_send = (IPrivate_Send)send;
  }
  internal static EmailMessage Create(IRSend send)
  {
    return new EmailMessage(send);
  }
  /// <summary>
  /// Returns the COM send object, which is null for messages built on a MailAdaptor.
  /// </summary>
  internal IRSend IRSend
  {
    get
    {
      return m_send;
    }
  }
  /// <summary>
  /// Live collection: add addresses before Send. To, CC and Bcc entries are joined with ';'.
  /// </summary>
  public ICollection<string> To
  {
    get
    {
      return m_to;
    }
  }
  public ICollection<string> CC
  {
    get
    {
      return m_cc;
    }
  }
  public ICollection<string> Bcc
  {
    get
    {
      return m_bcc;
    }
  }
  /// <summary>
  /// Unlike the other recipient lists, Reply-To entries are joined with ','.
  /// </summary>
  public ICollection<string> ReplyTo
  {
    get
    {
      return m_replyTo;
    }
  }
  /// <summary>
  /// Passed straight through to the backend. In COM mode the setter writes private_From while the
  /// getter reads From.
  /// </summary>
  public string From
  {
    get
    {
      if (IsSystemProxy)
      {
        return sendMail.From;
      }
      else
      {
        try
        {
          return m_send.From;
        }
        catch (COMException exception)
        {
          throw COMExceptionConverter.Convert(exception);
        }
      }
    }
    set
    {
      if (this.IsSystemProxy)
      {
        sendMail.From = value ;
      }
      else
      {
        try
        {
          m_send.private_From = value;
        }
        catch (COMException exception)
        {
          throw COMExceptionConverter.Convert(exception);
        }
      }
    }
  }
  public string Subject
  {
    get
    {
      if (IsSystemProxy)
      {
        return sendMail.Subject;
      }
      else
      {
        try
        {
          return m_send.Subject;
        }
        catch (COMException exception)
        {
          throw COMExceptionConverter.Convert(exception);
        }
      }
    }
    set
    {
      if (IsSystemProxy)
      {
        sendMail.Subject = value;
      }
      else
      {
        try
        {
          m_send.Subject = value;
        }
        catch (COMException exception)
        {
          throw COMExceptionConverter.Convert(exception);
        }
      }
    }
  }
  /// <summary>
  /// Held locally and applied at Send, but only when no HTML body file has been set on the backend.
  /// </summary>
  public string Body
  {
    get
    {
      return m_body;
    }
    set
    {
      m_body = value;
    }
  }
  /// <summary>
  /// Stored on the backend right away. A non-empty value makes Send skip Body and IsBodyHtml.
  /// </summary>
  public string MimeHtmlBodyFileName
  {
    get
    {
      if (IsSystemProxy)
      {
        return sendMail.HTMLBodyFile;
      }
      else
      {
        try
        {
          return m_send.HTMLBodyFile;
        }
        catch (COMException exception)
        {
          throw COMExceptionConverter.Convert(exception);
        }
      }
    }
    set
    {
      if (IsSystemProxy)
      {
        sendMail.HTMLBodyFile = value;
      }
      else
      {

        try
        {
          m_send.HTMLBodyFile = value;
        }
        catch (COMException exception)
        {
          throw COMExceptionConverter.Convert(exception);
        }
      }
    }
  }
  /// <summary>
  /// Chooses at Send whether Body goes to the HTML body or the plain body of the backend.
  /// </summary>
  public bool IsBodyHtml
  {
    get
    {
      return m_isBodyHtml;
    }
    set
    {
      m_isBodyHtml = value;
    }
  }
  public ICollection<EmailMessageAttachment> Attachments
  {
    get
    {
      return m_attachments;
    }
  }
  /// <summary>
  /// Read from the backend on each access.
  /// </summary>
  public string MessageId
  {
    get
    {
      if (IsSystemProxy)
      {
        return sendMail.GetMessageId();
      }
      else
      {
        try
        {
          return m_send.MessageId;
        }
        catch (COMException exception)
        {
          throw COMExceptionConverter.Convert(exception);
        }
      }
    }
  }
  public ICollection<CustomEmailMessageProperty> CustomEmailMessageProperties
  {
    get
    {
      return m_customProperties;
    }
  }
  /// <summary>
  /// Delegates to the backend; this wrapper does no formatting of its own.
  /// </summary>
  public string GetFaxAddress(string name, string faxNumber)
  {
    if (IsSystemProxy) 
    {
      return sendMail.GetFaxAddress(name, faxNumber);
    }
    else
    {

      try
      {
        return m_send.GetFaxAddress(name, faxNumber);
      }
      catch (COMException exception)
      {
        throw COMExceptionConverter.Convert(exception);
      }
    }
  }
  /// <summary>
  /// Copies the local state onto the backend in a fixed order (recipients, attachments, body,
  /// custom properties), then sends. A recipient list is only assigned when it has entries, so
  /// empty collections leave the backend value untouched. For example, To = {"a", "b"} becomes
  /// "a;b".
  /// </summary>
  public void Send()
  {
    if (!IsSystemProxy)
    {
      try
      {
        StringBuilder list = new();
        if (m_to.Count > 0)
        {
          foreach (string recipient in m_to)
          {
            list.AppendFormat("{0};", recipient);
          }
          // Drops the trailing separator. This is only valid because the Count > 0 check
          // guarantees at least one was appended.
          list.Length -= 1;
          m_send.To = list.ToString();
        }
        // Clears the builder so the next list does not carry over earlier addresses.
        list.Length = 0;
        if (m_cc.Count > 0)
        {
          foreach (string recipient in m_cc)
          {
            list.AppendFormat("{0};", recipient);
          }
          list.Length -= 1;
          m_send.CC = list.ToString();
        }
        list.Length = 0;
        if (m_bcc.Count > 0)
        {
          foreach (string recipient in m_bcc)
          {
            list.AppendFormat("{0};", recipient);
          }
          list.Length -= 1;
          m_send.BCC = list.ToString();
        }
        list.Length = 0;
        if (m_replyTo.Count > 0)
        {
          foreach (string recipient in m_replyTo)
          {
            list.AppendFormat("{0},", recipient);
          }
          list.Length -= 1;
          m_send.private_ReplyTo = list.ToString();
        }
        // Path attachments are attached directly. Content attachments are first written to a
        // temporary file. The temporary directory is created once, on first need, and kept until
        // Dispose so the files still exist while the message is sent.
        for (int index = 0; index < m_attachments.Count; index++)
        {
          EmailMessageAttachment attachment = m_attachments[index];
          if (!string.IsNullOrEmpty(attachment.Path))
          {
            m_send.AddAttachment(attachment.Path);
          }
          else
          {
            if (m_tempAttachmentDir is null)
            {
              m_tempAttachmentDir = new TemporaryDirectory();
            }
            // Each content attachment gets its own subfolder named by its index in hex. For
            // example, index 10 gives "A", so two attachments with the same name do not overwrite
            // each other.
            string filePath = Path.Combine(m_tempAttachmentDir.TemporaryFiles.TempDir, index.ToString("X", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(filePath);
            // The attachment name is passed through SanitizeFileName before it becomes part of the
            // path.
            filePath = Path.Combine(filePath, AttachmentService.SanitizeFileName(attachment.Name));
            using (FileStream fileStream = new(filePath, FileMode.Create))
            {
              fileStream.Write(attachment.Content, 0, attachment.Content.Length);
            }
            // Registers the written file with the temporary directory's file tracking.
            m_tempAttachmentDir.TemporaryFiles.AddFile(filePath, false);
            m_send.AddAttachment(filePath);
          }
        }
        // Checks the backend's HTML body file, so a file set through MimeHtmlBodyFileName takes
        // precedence over Body.
        if (string.IsNullOrEmpty(m_send.HTMLBodyFile))
        {
          if (m_isBodyHtml)
          {
            m_send.private_HTMLBody = m_body;
          }
          else
          {
            m_send.Body = m_body;
          }
        }
        // One backend call per custom property, even when ToObjectArray returns an empty array.
        foreach (CustomEmailMessageProperty customProperty in m_customProperties)
        {
          m_send.private_AddCustomProperty(customProperty.ToObjectArray());
        }
        m_send.Send();
      }
      catch (COMException exception)
      {
        throw COMExceptionConverter.Convert(exception);
      }
    }
    else
    {
      // Repeats the same steps, in the same order, against the MailAdaptor; Reply-To goes to
      // Private_ReplyTo.
      try
      {
        StringBuilder list = new();

        if (m_to.Count > 0)
        {
          foreach (string recipient in m_to)
          {
            list.AppendFormat("{0};", recipient);
          }
          list.Length -= 1;
          sendMail.To = list.ToString();
        }
        list.Length = 0;
        if (m_cc.Count > 0)
        {
          foreach (string recipient in m_cc)
          {
            list.AppendFormat("{0};", recipient);
          }
          list.Length -= 1;
          sendMail.CC = list.ToString();
        }
        list.Length = 0;
        if (m_bcc.Count > 0)
        {
          foreach (string recipient in m_bcc)
          {
            list.AppendFormat("{0};", recipient);
          }
          list.Length -= 1;
          sendMail.BCC = list.ToString();
        }
        list.Length = 0;
        if (m_replyTo.Count > 0)
        {
          foreach (string recipient in m_replyTo)
          {
            list.AppendFormat("{0},", recipient);
          }
          list.Length -= 1;
          sendMail.Private_ReplyTo = list.ToString();
        }
        for (int index = 0; index < m_attachments.Count; index++)
        {
          EmailMessageAttachment attachment = m_attachments[index];
          if (!string.IsNullOrEmpty(attachment.Path))
          {
            sendMail.AddAttachment(attachment.Path);
          }
          else
          {
            if (m_tempAttachmentDir is null)
            {
              m_tempAttachmentDir = new TemporaryDirectory();
            }
            string filePath = Path.Combine(m_tempAttachmentDir.TemporaryFiles.TempDir, index.ToString("X", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(filePath);
            filePath = Path.Combine(filePath, AttachmentService.SanitizeFileName(attachment.Name));
            using (FileStream fileStream = new(filePath, FileMode.Create))
            {
              fileStream.Write(attachment.Content, 0, attachment.Content.Length);
            }
            m_tempAttachmentDir.TemporaryFiles.AddFile(filePath, false);
            sendMail.AddAttachment(filePath);
          }
        }
        if (string.IsNullOrEmpty(sendMail.HTMLBodyFile))
        {
          if (m_isBodyHtml)
          {
            sendMail.Private_HTMLBody = m_body;
          }
          else
          {
            sendMail.Body = m_body;
          }
        }
        foreach (CustomEmailMessageProperty customProperty in m_customProperties)
        {
          sendMail.AddCustomProperty(customProperty.ToObjectArray());
        }
        sendMail.Send();
      }
      catch (COMException exception)
      {
        throw exception;
      }
    }
  }
  /// <summary>
  /// Standard dispose pattern; the work is done in Dispose(bool).
  /// </summary>
  public void Dispose()
  {
    Dispose(disposing: true);
    GC.SuppressFinalize(this);
  }
  /// <summary>
  /// In COM mode with disposing true, fully releases the COM object when it is a runtime callable
  /// wrapper, then disposes the temporary attachment directory. Both fields are nulled, so a second
  /// call does nothing. In MailAdaptor mode, the adaptor is disposed whatever the disposing flag
  /// is.
  /// </summary>
  protected virtual void Dispose(bool disposing)
  {
    if (!IsSystemProxy)
    {
      if (disposing)
      {
        if (m_send is not null)
        {
          if (Marshal.IsComObject(m_send)) Marshal.FinalReleaseComObject(m_send);
          m_send = null;
        }
        if (m_tempAttachmentDir is not null)
        {
          m_tempAttachmentDir.Dispose();
          m_tempAttachmentDir = null;
        }
      }
    }
    else
    {
      sendMail.Dispose();
    }
  }

  /// <summary>
  /// Null for messages built on a MailAdaptor, and null again after Dispose.
  /// </summary>
  private IPrivate_Send m_send;
  /// <summary>
  /// Created lazily by Send for content attachments; disposed in Dispose in COM mode.
  /// </summary>
  private TemporaryDirectory m_tempAttachmentDir;
  private Collection<string> m_to = new();
  private Collection<string> m_cc = new();
  private Collection<string> m_bcc = new();
  private Collection<string> m_replyTo = new();
  private string m_body;
  private bool m_isBodyHtml;
  private Collection<EmailMessageAttachment> m_attachments = new();
  /// <summary>
  /// The MailAdaptor backend; set only by the public constructor.
  /// </summary>
  private MailAdaptor sendMail;
  /// <summary>
  /// True only for messages built with the public MailAdaptor constructor. It selects which backend
  /// every property and Send uses.
  /// </summary>
  private bool IsSystemProxy;
  private Collection<CustomEmailMessageProperty> m_customProperties = new();
}

/// <summary>
/// An attachment given either as an existing file path or as in-memory content with a name. Send
/// uses the path when it is non-empty, otherwise it writes the content to a temporary file.
/// </summary>
public class EmailMessageAttachment
{
  private EmailMessageAttachment()
  {
  }
  /// <summary>
  /// Existence is checked only here; the file can still change before Send. File.Exists returns
  /// false for null, so a null path also throws ArgumentException.
  /// </summary>
  public EmailMessageAttachment(string path)
  {
    if (!File.Exists(path))
    {
      throw new ArgumentException(CoreResource.FileNotFound, "path");
    }
    m_path = path;
  }
  /// <summary>
  /// The name is required and is later sanitized into a file name. The array is stored by
  /// reference, so changes the caller makes to it before Send show up in the written file.
  /// </summary>
  public EmailMessageAttachment(byte[] content, string name)
  {
    if (string.IsNullOrEmpty(name))
    {
      throw new ArgumentNullException("name");
    }
    m_content = content;
    m_name = name;
  }
  internal string Path
  {
    get
    {
      return m_path;
    }
  }
  internal byte[] Content
  {
    get
    {
      return m_content;
    }

  }
  internal string Name
  {
    get
    {
      return m_name;
    }
  }

  private string m_path;
  private byte[] m_content;
  private string m_name;
}
}
namespace DordeLix.Pivotal.Engine.Diagnostics
{
/// <summary>
/// Holds the endpoint URI and credential and exposes one WebPing built from them.
/// </summary>
public class DiagnosticsService
{
  private DiagnosticsService()
  {
  }
  /// <summary>
  /// The WebPing is created once, here, and the same instance is returned on every read of the
  /// property.
  /// </summary>
  internal DiagnosticsService(Uri uri, NetworkCredential credential)
  {
    m_uri = uri;
    m_credential = credential;
    m_webPing = new WebPing(m_uri, m_credential);
  }
  public WebPing WebPing
  {
    get
    {
      return m_webPing;
    }
  }

  private Uri m_uri;
  private NetworkCredential m_credential;
  private WebPing m_webPing;
}
}
