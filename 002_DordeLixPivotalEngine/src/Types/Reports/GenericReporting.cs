/*
 * Exposes report descriptions, singly and as a collection, through a two-backend pattern. A
 * private SystemHelper reads a live COM description on demand and converts COMException, while a
 * ProxyHelper parses a fixed sequence of fields from a StreamReaderHelper once and answers from
 * those fields. SystemReportDescription is the concrete description type and is built only through
 * static Create methods that return null for missing input. The collection looks items up by
 * position, by name and by Id. With stream data those lookups go to a PivotalCollection filled
 * under each report's name and Id, and with COM data they go to the matching COM lookups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Pivotal.Core;
using Pivotal.Interop;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;

namespace DordeLix.Pivotal.Engine.Types.Reports
{
  /// <exclude/>
  public abstract class ReportDescription : IMetadataItem
  {
    /// <summary>
    /// Left null by the parameterless constructor; the other two constructors choose COM or stream
    /// backing.
    /// </summary>
    private IHelper m_helper;

    internal ReportDescription() { }
    internal ReportDescription(IRReportDescription reportDescription)
    {
      m_helper = new SystemHelper(reportDescription);
    }
    internal ReportDescription(global::Pivotal.Private.Core.StreamReaderHelper reader, Engine.Common.UserProfile userProfile)
    {
      m_helper = new ProxyHelper(reader, userProfile);
    }

    internal global::Pivotal.Interop.Com.IRReportDescription IRReportDescription
    {
      get { return m_helper.IRReportDescription; }
    }

    /// <summary>
    /// These three stay internal rather than being public properties, and each just forwards to the
    /// helper.
    /// </summary>
    internal bool GetIsReadOnly()
    {
      return m_helper.IsReadOnly;
    }
    internal Engine.Id GetCreatedByUserId()
    {
      return m_helper.CreatedByUserId;
    }
    internal string GetCreatedByEmployeeName()
    {
      return m_helper.CreatedByEmployeeName;
    }

    /// <exclude/>
    public Engine.Id Id
    {
      get { return m_helper.Id; }
    }
    /// <exclude/>
    public string Name
    {
      get { return m_helper.Name; }
    }
    /// <exclude/>
    public string DisplayName
    {
      get { return m_helper.DisplayName; }
    }
    /// <exclude/>
    public string Description
    {
      get { return m_helper.Description; }
    }

    private class SystemHelper : IHelper
    {
      /// <summary>
      /// Stored as the private interface so private members such as private_Name can be read. The
      /// cast in the constructor throws InvalidCastException if the COM object lacks that
      /// interface.
      /// </summary>
      private IPrivate_ReportDescription m_reportDescription;

      internal SystemHelper(IRReportDescription reportDescription)
      {
        m_reportDescription = (IPrivate_ReportDescription)reportDescription;
      }

      public global::Pivotal.Interop.Com.IRReportDescription IRReportDescription
      {
        get { return m_reportDescription; }
      }

      public bool IsReadOnly
      {
        get
        {
          // A report the current user owns is never read-only, whatever its access type, so this
          // check comes before the access-type test.
          if (m_reportDescription.IsOwnedByCurrentUser)
          {
            return false;
          }
          try
          {
            // Can only modify the report if the AccessType is PublicReadWrite
            if (m_reportDescription.AccessType == AccessTypeEnum.PublicReadWrite)
            {
              return false;
            }
            return true;
          }
          catch (System.Runtime.InteropServices.COMException exception)
          {
            throw COMExceptionConverter.Convert(exception);
          }
        }
      }

      public Engine.Id CreatedByUserId
      {
        get
        {
          try
          {
            // The creator value from COM becomes an Engine.Id the same way as the report's own Id
            // below.
            return Engine.Id.Create(m_reportDescription.CreateUser, false);
          }
          catch (System.Runtime.InteropServices.COMException exception)
          {
            throw COMExceptionConverter.Convert(exception);
          }
        }
      }

      public string CreatedByEmployeeName
      {
        get
        {
          try
          {
            // Reads through the IRReportDescription property, which returns the same object held
            // in m_reportDescription, cast back to the private interface.
            return ((IPrivate_ReportDescription)IRReportDescription).private_CreatedByEmployeeName;
          }
          catch (System.Runtime.InteropServices.COMException exception)
          {
            throw COMExceptionConverter.Convert(exception);
          }
        }
      }

      public Engine.Id Id
      {
        get
        {
          try
          {
            return Engine.Id.Create(m_reportDescription.Id, false);
          }
          catch (System.Runtime.InteropServices.COMException exception)
          {
            throw COMExceptionConverter.Convert(exception);
          }
        }
      }
      public string Name
      {
        get
        {
          try
          {
            // Name and DisplayName come from the private members, while Description uses the
            // public one.
            return m_reportDescription.private_Name;
          }
          catch (System.Runtime.InteropServices.COMException exception)
          {
            throw COMExceptionConverter.Convert(exception);
          }
        }
      }

      public string DisplayName
      {
        get
        {
          try
          {
            return m_reportDescription.private_DisplayName;
          }
          catch (System.Runtime.InteropServices.COMException exception)
          {
            throw COMExceptionConverter.Convert(exception);
          }
        }
      }

      public string Description
      {
        get
        {
          try
          {
            return m_reportDescription.Description;
          }
          catch (System.Runtime.InteropServices.COMException exception)
          {
            throw COMExceptionConverter.Convert(exception);
          }
        }
      }
    }

    /// <summary>
    /// Holds plain fields parsed once in the constructor and never refers back to COM.
    /// </summary>
    private class ProxyHelper : IHelper
    {
      private Engine.Id m_id;
      private string m_name;
      private string m_displayName;
      private string m_description;
      private Engine.Id m_createdByUserId;
      private AccessType m_accessType;
      private string m_createdByEmployeeName;
      private bool m_ownedByCurrentUser;

      /// <summary>
      /// Fields are read in a fixed order: Id bytes, 8 bytes dropped, name, display name,
      /// description, creator Id bytes, access type as an int, then creator employee name. Each
      /// read advances the reader, so the 8-byte read must stay even though its result is dropped,
      /// or every later field would come from the wrong position.
      /// </summary>
      internal ProxyHelper(global::Pivotal.Private.Core.StreamReaderHelper reader, Engine.Common.UserProfile userProfile)
      {
        m_id = Engine.Id.Create(reader.ReadBytes(Id.IdLength));
        reader.ReadBytes(8);
        m_name = reader.ReadAsCRString();
        m_displayName = reader.ReadAsCRString();
        m_description = reader.ReadAsCRString();
        m_createdByUserId = Engine.Id.Create(reader.ReadBytes(Id.IdLength));
        // The int is cast directly to AccessType; IsReadOnly only compares it with
        // PublicReadWrite.
        m_accessType = (AccessType)reader.ReadInt();
        m_createdByEmployeeName = reader.ReadAsCRString();
        // Ownership is fixed at load time by comparing the profile's UserId with the creator Id
        // using ==, so it reflects the profile passed at construction.
        m_ownedByCurrentUser = userProfile.UserId == m_createdByUserId;
      }
      public global::Pivotal.Interop.Com.IRReportDescription IRReportDescription
      {
        get { return null; }
      }

      public bool IsReadOnly
      {
        // Follows the same rule as the COM version in one expression. For example, a report
        // created by another user with PublicReadWrite access gives false, and with any other
        // access type it gives true.
        get { return !m_ownedByCurrentUser && m_accessType != AccessType.PublicReadWrite; }
      }

      public Engine.Id CreatedByUserId
      {
        get { return m_createdByUserId; }
      }
      public string CreatedByEmployeeName
      {
        get { return m_createdByEmployeeName; }
      }
      public Engine.Id Id
      {
        get { return m_id; }
      }
      public string Name
      {
        get { return m_name; }
      }
      public string DisplayName
      {
        get { return m_displayName; }
      }
      public string Description
      {
        get { return m_description; }
      }
    }

    private interface IHelper
    {
      global::Pivotal.Interop.Com.IRReportDescription IRReportDescription { get; }

      bool IsReadOnly { get; }
      Engine.Id CreatedByUserId { get; }
      string CreatedByEmployeeName { get; }
      Engine.Id Id { get; }
      string Name { get; }
      string DisplayName { get; }
      string Description { get; }
    }

  }

  /// <exclude/>
  public sealed class SystemReportDescription : ReportDescription
  {
    private SystemReportDescription() { }
    private SystemReportDescription(IRReportDescription reportDescription)
      : base(reportDescription)
    {
    }
    private SystemReportDescription(global::Pivotal.Private.Core.StreamReaderHelper reader, Engine.Common.UserProfile userProfile)
      : base(reader, userProfile)
    {
    }

    /// <summary>
    /// Null in gives null out, so indexers and enumerators that build items through Create can hand
    /// back null for a null COM item.
    /// </summary>
    internal static SystemReportDescription Create(IRReportDescription reportDescription)
    {
      if (reportDescription == null)
      {
        return null;
      }
      return new SystemReportDescription(reportDescription);
    }
    /// <summary>
    /// Both reader and userProfile are required because the profile decides ownership; if either is
    /// missing the result is null.
    /// </summary>
    internal static SystemReportDescription Create(global::Pivotal.Private.Core.StreamReaderHelper reader, Engine.Common.UserProfile userProfile)
    {
      if (reader == null || userProfile == null)
      {
        return null;
      }
      return new SystemReportDescription(reader, userProfile);
    }
  }

  /// <exclude/>
  public class SystemReportDescriptionCollection : IEnumerable<SystemReportDescription>
  {
    private IHelper m_helper;

    private SystemReportDescriptionCollection() { }
    private SystemReportDescriptionCollection(IRReportDescriptions reportDescriptions)
    {
      m_helper = new SystemHelper(reportDescriptions);
    }
    private SystemReportDescriptionCollection(global::Pivotal.Private.Core.StreamReaderHelper reader, Engine.Common.UserProfile userProfile)
    {
      m_helper = new ProxyHelper(reader, userProfile);
    }

    /// <summary>
    /// Returns null for a null COM collection rather than an empty collection.
    /// </summary>
    internal static SystemReportDescriptionCollection Create(IRReportDescriptions reportDescriptions)
    {
      if (reportDescriptions == null)
      {
        return null;
      }
      return new SystemReportDescriptionCollection(reportDescriptions);
    }
    internal static SystemReportDescriptionCollection Create(global::Pivotal.Private.Core.StreamReaderHelper reader, Engine.Common.UserProfile userProfile)
    {
      if (reader == null || userProfile == null)
      {
        return null;
      }
      return new SystemReportDescriptionCollection(reader, userProfile);
    }

    /// <exclude/>
    internal IRReportDescriptions IRReportDescriptions
    {
      get { return m_helper.IRReportDescriptions; }
    }

    /// <exclude/>
    public int Count
    {
      get { return m_helper.Count; }
    }

    /// <exclude/>
    public SystemReportDescription this[int index]
    {
      get { return m_helper[index]; }
    }

    /// <exclude/>
    public SystemReportDescription this[string name]
    {
      get { return m_helper[name]; }
    }

    /// <exclude/>
    public SystemReportDescription this[Engine.Id id]
    {
      get { return m_helper[id]; }
    }

    /// <exclude/>
    public IEnumerator<SystemReportDescription> GetEnumerator()
    {
      return m_helper.GetEnumerator();
    }
    IEnumerator IEnumerable.GetEnumerator()
    {
      return m_helper.GetEnumerator();
    }

    private class SystemHelper : IHelper
    {
      private IPrivate_ReportDescriptions m_reportDescriptions;

      internal SystemHelper(IRReportDescriptions reportDescriptions)
      {
        // This cast throws InvalidCastException if the COM collection lacks the private interface.
        m_reportDescriptions = (IPrivate_ReportDescriptions)reportDescriptions;
      }

      public IRReportDescriptions IRReportDescriptions
      {
        get { return m_reportDescriptions; }
      }

      public int Count
      {
        get
        {
          try
          {
            return m_reportDescriptions.Count;
          }
          catch (System.Runtime.InteropServices.COMException exception)
          {
            throw COMExceptionConverter.Convert(exception);
          }
        }
      }

      public SystemReportDescription this[int index]
      {
        get
        {
          try
          {
            return SystemReportDescription.Create(m_reportDescriptions[index]);
          }
          catch (System.Runtime.InteropServices.COMException exception)
          {
            throw COMExceptionConverter.Convert(exception);
          }
        }
      }

      public SystemReportDescription this[string name]
      {
        get
        {
          // Strings that look like an Id hex string are rejected with ArgumentException, so an Id
          // written as text cannot be used as a name and has to go through the Id indexer.
          if (Engine.Id.IsIdHexString(name))
          {
            throw new ArgumentException(CoreResource.NameMustBeName, "name");
          }
          try
          {
            // If the COM lookup returns null, Create passes that on as null.
            return SystemReportDescription.Create(m_reportDescriptions.GetReportDescription(name)); ;
          }
          catch (System.Runtime.InteropServices.COMException exception)
          {
            throw COMExceptionConverter.Convert(exception);
          }
        }
      }

      public SystemReportDescription this[Engine.Id id]
      {
        get
        {
          // A null Id is rejected before any COM call is made.
          if (id == null)
          {
            throw new ArgumentNullException("id");
          }
          try
          {
            // The Id is sent to the COM indexer in its byte-array form.
            return SystemReportDescription.Create(m_reportDescriptions[id.ToByteArray()]); ;
          }
          catch (System.Runtime.InteropServices.COMException exception)
          {
            throw COMExceptionConverter.Convert(exception);
          }
        }
      }

      public IEnumerator<SystemReportDescription> GetEnumerator()
      {
        try
        {
          // SystemReportDescription.Create is the converter for each COM item; only exceptions
          // thrown while obtaining the COM enumerator are converted here.
          return new GenericWrapperEnumerator<SystemReportDescription, IRReportDescription>(SystemReportDescription.Create, m_reportDescriptions.GetEnumerator());
        }
        catch (System.Runtime.InteropServices.COMException exception)
        {
          throw COMExceptionConverter.Convert(exception);
        }
      }
    }

    private class ProxyHelper : IHelper
    {
      /// <summary>
      /// Filled once in the constructor; each report is stored under its position, its Name and its
      /// Id.
      /// </summary>
      private PivotalCollection<SystemReportDescription> m_reports;

      internal ProxyHelper(global::Pivotal.Private.Core.StreamReaderHelper reader, Engine.Common.UserProfile userProfile)
      {
        // Stream layout is an int count followed by that many descriptions in the ProxyHelper
        // field order. The same userProfile is used for every description, so ownership is judged
        // against one user throughout.
        var count = reader.ReadInt();
        m_reports = new PivotalCollection<SystemReportDescription>(count);
        for (var index = 0; index < count; index++)
        {
          var report = SystemReportDescription.Create(reader, userProfile);
          // Name and Id are taken from the report just built, so they come from the stream data.
          m_reports.Add(report, report.Name, report.Id);
        }
      }
      public IRReportDescriptions IRReportDescriptions
      {
        get { return null; }
      }

      public int Count
      {
        get { return m_reports.Count; }
      }

      public SystemReportDescription this[int index]
      {
        get { return m_reports[index]; }
      }

      public SystemReportDescription this[string name]
      {
        // Unlike the COM path, there is no hex-string check here; the name goes straight to the
        // PivotalCollection.
        get { return m_reports[name]; }
      }

      public SystemReportDescription this[Engine.Id id]
      {
        get { return m_reports[id]; }
      }

      public IEnumerator<SystemReportDescription> GetEnumerator()
      {
        return m_reports.GetEnumerator();
      }
    }

    /// <summary>
    /// Shared contract that lets the outer collection forward position, name and Id lookups without
    /// knowing which backend serves them.
    /// </summary>
    private interface IHelper
    {
      IRReportDescriptions IRReportDescriptions { get; }

      int Count { get; }

      SystemReportDescription this[int index] { get; }

      SystemReportDescription this[string name] { get; }

      SystemReportDescription this[Engine.Id id] { get; }

      IEnumerator<SystemReportDescription> GetEnumerator();
    }
  }
}
