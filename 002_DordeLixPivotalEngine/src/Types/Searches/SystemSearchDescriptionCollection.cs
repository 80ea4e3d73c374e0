/*
 * Gives indexed, Id-keyed and name-keyed lookup and enumeration over system search descriptions
 * from one of two sources. One constructor wraps a COM IRSearchDescriptions object, and each
 * access builds a new SystemSearchDescription from the COM item, converting COMExceptions. The
 * other reads a count and that many descriptions from a stream into a keyed collection when it is
 * built. Every public member forwards to whichever helper the Create overload chose.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DordeLix.Pivotal.Engine;
using Pivotal.Core;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;

namespace DordeLix.Pivotal.Engine.Types.Searches
{
  /// <summary>
  /// Class representing a collection of system search descriptions.
  /// </summary>
  public class SystemSearchDescriptionCollection : IEnumerable<SystemSearchDescription>
  {
    /// <summary>
    /// Holds no descriptions of its own. Every indexer call asks the COM object again and wraps the
    /// result with SystemSearchDescription.Create.
    /// </summary>
    private class SystemHelper : IHelper
    {
      private IPrivate_SearchDescriptions m_searchDescriptions;

      internal SystemHelper(IRSearchDescriptions searchDescriptions)
      {
        // The cast throws InvalidCastException if the COM object does not also implement
        // IPrivate_SearchDescriptions, which the name lookup needs.
        m_searchDescriptions = (IPrivate_SearchDescriptions)searchDescriptions;
      }

      public IRSearchDescriptions IRSearchDescriptions
      {
        get { return m_searchDescriptions; }
      }

      public int Count
      {
        get
        {
          try
          {
            return m_searchDescriptions.Count;
          }
          catch (COMException e)
          {
            throw COMExceptionConverter.Convert(e);
          }
        }
      }

      public SystemSearchDescription this[int index]
      {
        get
        {
          try
          {
            return SystemSearchDescription.Create(m_searchDescriptions[index]);
          }
          catch (COMException e)
          {
            throw COMExceptionConverter.Convert(e);
          }
        }
      }

      /// <summary>
      /// A null Id is rejected before ToByteArray would be called on it.
      /// </summary>
      public SystemSearchDescription this[Id id]
      {
        get
        {
          if (id == null)
            throw new System.ArgumentNullException("id");

          try
          {
            return SystemSearchDescription.Create(m_searchDescriptions[id.ToByteArray()]);
          }
          catch (COMException e)
          {
            throw COMExceptionConverter.Convert(e);
          }
        }
      }

      /// <summary>
      /// A name that parses as an Id hex string is rejected, so the name lookup is never given what
      /// looks like an Id; such values belong with the Id indexer.
      /// </summary>
      public SystemSearchDescription this[string name]
      {
        get
        {
          if (Id.IsIdHexString(name))
            throw new System.ArgumentException(CoreResource.NameMustBeName, "name");

          try
          {
            return SystemSearchDescription.Create(m_searchDescriptions.private_GetSearchDescription(name));
          }
          catch (COMException e)
          {
            throw COMExceptionConverter.Convert(e);
          }
        }
      }

      /// <summary>
      /// Each COM item is wrapped by SystemSearchDescription.Create as it is enumerated. Only a
      /// COMException raised while obtaining the COM enumerator is converted here, because later
      /// steps of enumeration run outside this method.
      /// </summary>
      public IEnumerator<SystemSearchDescription> GetEnumerator()
      {
        try
        {
          return new GenericWrapperEnumerator<SystemSearchDescription, IRSearchDescription>(
            new GenericWrapperEnumerator<SystemSearchDescription, IRSearchDescription>.CreateDelegate(SystemSearchDescription.Create), m_searchDescriptions.GetEnumerator());
        }
        catch (COMException e)
        {
          throw COMExceptionConverter.Convert(e);
        }
      }
    }

    /// <summary>
    /// Reads every description when it is built and then answers all lookups from memory without
    /// further reads.
    /// </summary>
    private class ProxyHelper : IHelper
    {
      private PivotalCollection<SystemSearchDescription> m_systemSearchDescriptions;

      internal ProxyHelper(StreamReaderHelper reader)
      {
        // The stream holds an int count followed by that many serialized descriptions. A count of
        // zero gives an empty collection.
        int count = reader.ReadInt();
        m_systemSearchDescriptions = new PivotalCollection<SystemSearchDescription>(count);
        for (int i = 0; i < count; ++i)
        {
          SystemSearchDescription systemSearchDesc = SystemSearchDescription.Create(reader);
          // Each description is keyed by both its Name and its Id, so the name and Id indexers can
          // find it.
          m_systemSearchDescriptions.Add(systemSearchDesc, systemSearchDesc.Name, systemSearchDesc.Id);
        }
      }

      /// <summary>
      /// Always null, because this helper wraps no COM object.
      /// </summary>
      public IRSearchDescriptions IRSearchDescriptions
      {
        get { return null; }
      }

      public int Count
      {
        get { return m_systemSearchDescriptions.Count; }
      }

      public SystemSearchDescription this[int index]
      {
        get { return m_systemSearchDescriptions[index]; }
      }

      /// <summary>
      /// No null or hex-string checks are made here; what a missing key returns depends on
      /// PivotalCollection.
      /// </summary>
      public SystemSearchDescription this[Id id]
      {
        get { return m_systemSearchDescriptions[id]; }
      }

      public SystemSearchDescription this[string name]
      {
        get { return m_systemSearchDescriptions[name]; }
      }

      public IEnumerator<SystemSearchDescription> GetEnumerator()
      {
        return m_systemSearchDescriptions.GetEnumerator();
      }
    }

    private interface IHelper
    {
      IRSearchDescriptions IRSearchDescriptions { get; }
      int Count { get; }
      SystemSearchDescription this[int index] { get; }
      SystemSearchDescription this[Id id] { get; }
      SystemSearchDescription this[string name] { get; }

      IEnumerator<SystemSearchDescription> GetEnumerator();
    }

    private IHelper m_helper;

    #region Private Constructors
    private SystemSearchDescriptionCollection()
    {
    }

    private SystemSearchDescriptionCollection(IRSearchDescriptions searchDescription)
    {
      m_helper = new SystemHelper(searchDescription);
    }

    private SystemSearchDescriptionCollection(StreamReaderHelper reader)
    {
      m_helper = new ProxyHelper(reader);
    }
    #endregion

    #region Internal Methods
    internal static SystemSearchDescriptionCollection Create(IRSearchDescriptions searchDescriptions)
    {
      if (searchDescriptions == null)
        return null;

      return new SystemSearchDescriptionCollection(searchDescriptions);
    }

    /// <summary>
    /// Returns null when there is no reader instead of building an empty collection.
    /// </summary>
    internal static SystemSearchDescriptionCollection Create(StreamReaderHelper reader)
    {
      if (reader == null)
        return null;

      return new SystemSearchDescriptionCollection(reader);
    }
    #endregion

    #region Internal Properties
    internal IRSearchDescriptions IRSearchDescriptions
    {
      get { return m_helper.IRSearchDescriptions; }
    }
    #endregion

    #region Public Properties
    /// <summary>
    /// Gets the number of elements in the collection.
    /// </summary>
    public int Count
    {
      get { return m_helper.Count; }
    }
    #endregion

    #region Indexers
    /// <summary>
    /// Gets the element at the specified index.
    /// </summary>
    /// <param name="index">The zero-based index of the element to get.</param>
    /// <returns>The element at the specified index.</returns>
    public SystemSearchDescription this[int index]
    {
      get { return m_helper[index]; }
    }

    /// <summary>
    /// Gets the search description with the specified ID.
    /// </summary>
    /// <param name="id">The ID of the search description to get.</param>
    /// <returns>The search description with the specified ID; otherwise; <b>null</b></returns>
    public SystemSearchDescription this[Id id]
    {
      get { return m_helper[id]; }
    }

    /// <summary>
    /// Gets element with the specified name.
    /// </summary>
    /// <param name="name">The name of the element to get.</param>
    /// <returns>The element with the specified name; otherwise, <b>null</b>.</returns>
    public SystemSearchDescription this[string name]
    {
      get { return m_helper[name]; }
    }
    #endregion

    #region IEnumerable<T> Members
    /// <summary>
    /// Gets the enumerator for the search description collection.
    /// </summary>
    /// <returns>The enumerator for the search description collection.</returns>
    public IEnumerator<SystemSearchDescription> GetEnumerator()
    {
      return m_helper.GetEnumerator();
    }
    #endregion

    #region IEnumerable Members
    /// <summary>
    /// The non-generic enumerator comes from the same helper as the generic one.
    /// </summary>
    IEnumerator IEnumerable.GetEnumerator()
    {
      return m_helper.GetEnumerator();
    }
    #endregion
  }
}
