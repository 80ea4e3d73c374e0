/*
 * Wraps Crystal report parameters and their default values in two read-only collections, and each
 * collection forwards every member to a private IHelper chosen when it is built. SystemHelper
 * keeps a live COM object, reads it on demand and rethrows any COMException as the exception
 * returned by COMExceptionConverter.Convert. ProxyHelper reads everything once from a
 * StreamReaderHelper into a List and answers from memory after that. The static Create methods
 * return null for a null source rather than an empty collection. ReportParameterValue and
 * ReportParameterRange carry caller-set values the other way, writing themselves into a
 * ReportParameterAccumulator in a fixed field order.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Pivotal.Private.Common;
using Pivotal.Interop;
using Pivotal.Interop.Com;

using Engine = DordeLix.Pivotal.Engine;

namespace DordeLix.Pivotal.Engine.Types.Reports
{

  /// <exclude/>
  public class ReportParameterCollection : IEnumerable<ReportParameter>
  {
    /// <summary>
    /// Only the parameterised constructors assign this, with SystemHelper for a COM source or
    /// ProxyHelper for stream data; the outer members only forward to it.
    /// </summary>
    private IHelper m_helper;

    private ReportParameterCollection() { }
    private ReportParameterCollection(IRCrystalParameters crystalParameters)
    {
      m_helper = new SystemHelper(crystalParameters);
    }
    private ReportParameterCollection(global::Pivotal.Private.Core.StreamReaderHelper reader)
    {
      m_helper = new ProxyHelper(reader);
    }

    /// <summary>
    /// Returns null rather than a collection when no COM parameters object is given, so callers
    /// must check the result.
    /// </summary>
    internal static ReportParameterCollection Create(IRCrystalParameters crystalParameters)
    {
      if (crystalParameters == null)
      {
        return null;
      }
      return new ReportParameterCollection(crystalParameters);
    }
    /// <summary>
    /// The reader must be positioned at the collection's count, because ProxyHelper consumes the
    /// count and every parameter at once and leaves the reader just past the last one.
    /// </summary>
    internal static ReportParameterCollection Create(global::Pivotal.Private.Core.StreamReaderHelper reader)
    {
      if (reader == null)
      {
        return null;
      }
      return new ReportParameterCollection(reader);
    }

    /// <exclude/>
    internal IRCrystalParameters IRCrystalParameters
    {
      // Null for a collection built from a stream, since ProxyHelper keeps no COM object.
      get { return m_helper.IRCrystalParameters; }
    }

    /// <exclude/>
    public int Count
    {
      get { return m_helper.Count; }
    }

    /// <exclude/>
    public ReportParameter this[int index]
    {
      get { return m_helper[index]; }
    }

    /// <exclude/>
    public IEnumerator<ReportParameter> GetEnumerator()
    {
      return m_helper.GetEnumerator();
    }
    IEnumerator IEnumerable.GetEnumerator()
    {
      return m_helper.GetEnumerator();
    }

    /// <summary>
    /// Keeps only the COM reference, so Count, indexing and enumeration each go back to the COM
    /// object at the time of the call and see its state at that moment.
    /// </summary>
    private class SystemHelper : IHelper
    {
      private IRCrystalParameters m_reportParameters;

      internal SystemHelper(IRCrystalParameters reportParameters)
      {
        m_reportParameters = reportParameters;
      }


      public IRCrystalParameters IRCrystalParameters
      {
        get { return m_reportParameters; }
      }

      public int Count
      {
        get
        {
          try
          {
            return m_reportParameters.Count;
          }
          catch (System.Runtime.InteropServices.COMException exception)
          {
            throw COMExceptionConverter.Convert(exception);
          }
        }
      }

      public ReportParameter this[int index]
      {
        get
        {
          try
          {
            // The index is passed straight to the COM indexer with no range check here, so an
            // invalid index surfaces as whatever the converted COM failure is.
            return ReportParameter.Create(m_reportParameters[index]);
          }
          catch (System.Runtime.InteropServices.COMException exception)
          {
            throw COMExceptionConverter.Convert(exception);
          }
        }
      }

      public IEnumerator<ReportParameter> GetEnumerator()
      {
        try
        {
          // ReportParameter.Create is handed in as the converter for the COM items; this try
          // covers only creating the enumerator, so exceptions raised later during MoveNext are
          // not converted here.
          return new GenericWrapperEnumerator<ReportParameter, IRCrystalParameter>(ReportParameter.Create, m_reportParameters.GetEnumerator());
        }
        catch (System.Runtime.InteropServices.COMException exception)
        {
          throw COMExceptionConverter.Convert(exception);
        }
      }
    }

    /// <summary>
    /// A snapshot read once from the stream; nothing later changes its contents.
    /// </summary>
    private class ProxyHelper : IHelper
    {
      private List<ReportParameter> m_reportParameters;

      internal ProxyHelper(global::Pivotal.Private.Core.StreamReaderHelper reader)
      {
        // Stream layout is an int count followed by that many serialised parameters, read in order
        // by ReportParameter.Create. A count of 0 leaves the list empty, and the count also
        // presizes the list.
        var count = reader.ReadInt();
        m_reportParameters = new List<ReportParameter>(count);
        for (var index = 0; index < count; index++)
        {
          var reportParameter = ReportParameter.Create(reader);
          m_reportParameters.Add(reportParameter);
        }
      }

      public IRCrystalParameters IRCrystalParameters
      {
        get { return null; }
      }

      public int Count
      {
        get { return m_reportParameters.Count; }
      }

      public ReportParameter this[int index]
      {
        get
        {
          // Valid indices run from 0 to Count - 1; with three parameters, index 3 or -1 throws.
          if (index < 0 || index >= m_reportParameters.Count)
          {
            throw new ArgumentOutOfRangeException("index");
          }
          return m_reportParameters[index];
        }
      }

      public IEnumerator<ReportParameter> GetEnumerator()
      {
        return m_reportParameters.GetEnumerator();
      }
    }

    /// <summary>
    /// Shared contract that lets the outer collection forward every member without knowing whether
    /// COM or stream data backs it.
    /// </summary>
    private interface IHelper
    {
      IRCrystalParameters IRCrystalParameters { get; }

      int Count { get; }

      ReportParameter this[int index] { get; }

      IEnumerator<ReportParameter> GetEnumerator();
    }
  }

  /// <summary>
  /// A parameter name paired with any number of discrete values and ranges, filled in by the caller
  /// and serialised by WriteToStream.
  /// </summary>
  public class ReportParameterValue
  {
    private string m_name;
    /// <summary>
    /// Both lists are created here, so Values, Ranges, Value and Range never see a null list.
    /// </summary>
    private List<object> m_values = new List<object>();
    private List<ReportParameterRange> m_ranges = new List<ReportParameterRange>();

    public ReportParameterValue()
    {
    }

    public ReportParameterValue(string parameterName)
    {
      m_name = parameterName;
    }

    public string Name
    {
      get { return m_name; }
      set { m_name = value; }
    }

    /// <summary>
    /// A shortcut for the first entry of Values. For Values [5, 7] the getter returns 5, and
    /// setting 9 gives [9, 7]. On an empty list the getter returns null and the setter adds one
    /// entry, so even setting null makes Values.Count 1.
    /// </summary>
    public object Value
    {
      get
      {
        if (m_values.Count > 0)
        {
          return m_values[0];
        }
        return null;
      }
      set
      {
        if (m_values.Count > 0)
        {
          m_values[0] = value;
        }
        else
        {
          m_values.Add(value);
        }
      }
    }

    /// <summary>
    /// The same first-entry shortcut over Ranges that Value is over Values; on an empty list the
    /// getter returns null and the setter appends.
    /// </summary>
    public ReportParameterRange Range
    {
      get
      {
        if (m_ranges.Count > 0)
        {
          return m_ranges[0];
        }
        return null;
      }
      set
      {
        if (m_ranges.Count > 0)
        {
          m_ranges[0] = value;
        }
        else
        {
          m_ranges.Add(value);
        }
      }
    }

    /// <summary>
    /// Returns the live list rather than a copy, so callers add or remove values directly and
    /// WriteToStream sees those changes.
    /// </summary>
    public IList<object> Values
    {
      get { return m_values; }
    }

    public IList<ReportParameterRange> Ranges
    {
      get { return m_ranges; }
    }

    /// <summary>
    /// Writes the name, the value count, each value as a variant, the range count, then each range.
    /// Each count comes just before the items it counts, so the number written always matches the
    /// number of items that follow.
    /// </summary>
    internal void WriteToStream(ReportParameterAccumulator accumulator)
    {
      accumulator.WriteAsCRString(m_name);
      accumulator.Write(m_values.Count);
      foreach (var value in m_values)
      {
        accumulator.WriteAsVariant(value);
      }
      accumulator.Write(m_ranges.Count);
      foreach (var range in m_ranges)
      {
        range.WriteToStream(accumulator);
      }
    }
  }

  /// <summary>
  /// One range for a parameter, with a minimum and a maximum bound, each of which can be included
  /// or excluded.
  /// </summary>
  public class ReportParameterRange
  {
    private object m_minValue;
    private object m_maxValue;
    private bool m_includeMin;
    private bool m_includeMax;

    /// <summary>
    /// Defaults to both ends inclusive, with null minimum and maximum values.
    /// </summary>
    public ReportParameterRange()
    {
      m_includeMax = true;
      m_includeMin = true;
    }

    /// <summary>
    /// Takes the bounds and both inclusion flags as given, with no check that min is below max.
    /// </summary>
    public ReportParameterRange(object min, object max, bool includeMin, bool includeMax)
    {
      m_minValue = min;
      m_maxValue = max;
      m_includeMin = includeMin;
      m_includeMax = includeMax;
    }

    public object MinValue
    {
      get { return m_minValue; }
      set { m_minValue = value; }
    }

    public object MaxValue
    {
      get { return m_maxValue; }
      set { m_maxValue = value; }
    }

    public bool IncludeMin
    {
      get { return m_includeMin; }
      set { m_includeMin = value; }
    }

    public bool IncludeMax
    {
      get { return m_includeMax; }
      set { m_includeMax = value; }
    }

    internal void WriteToStream(ReportParameterAccumulator accumulator)
    {
      accumulator.WriteAsVariant(m_minValue);
      accumulator.WriteAsVariant(m_maxValue);
      // Convert.ToByte turns each flag into 1 for true or 0 for false, so a range is written as
      // two variants followed by the two flags as bytes.
      accumulator.Write(Convert.ToByte(m_includeMin));
      accumulator.Write(Convert.ToByte(m_includeMax));
    }
  }

  /// <exclude/>
  public class ReportParameterDefaultValueCollection : IEnumerable
  {
    /// <summary>
    /// Uses the same helper split as ReportParameterCollection, but over one parameter's default
    /// values, which come back as plain objects.
    /// </summary>
    private IHelper m_helper;

    private ReportParameterDefaultValueCollection() { }
    private ReportParameterDefaultValueCollection(IRCrystalParameter parameter)
    {
      m_helper = new SystemHelper(parameter);
    }
    private ReportParameterDefaultValueCollection(global::Pivotal.Private.Core.StreamReaderHelper reader)
    {
      m_helper = new ProxyHelper(reader);
    }

    /// <summary>
    /// Null in gives null out, as with the other Create methods in this file.
    /// </summary>
    internal static ReportParameterDefaultValueCollection Create(IRCrystalParameter parameter)
    {
      if (parameter == null)
      {
        return null;
      }
      return new ReportParameterDefaultValueCollection(parameter);
    }
    internal static ReportParameterDefaultValueCollection Create(global::Pivotal.Private.Core.StreamReaderHelper reader)
    {
      if (reader == null)
      {
        return null;
      }
      return new ReportParameterDefaultValueCollection(reader);
    }

    /// <exclude/>
    internal IRCrystalParameter IRCrystalParameter
    {
      get { return m_helper.IRCrystalParameter; }
    }

    /// <exclude/>
    public int Count
    {
      get { return m_helper.Count; }
    }

    /// <exclude/>
    public object this[int index]
    {
      get { return m_helper[index]; }
    }

    /// <exclude/>
    public IEnumerator GetEnumerator()
    {
      return m_helper.GetEnumerator();
    }

    private class SystemHelper : IHelper
    {
      private IRCrystalParameter m_parameter;

      internal SystemHelper(IRCrystalParameter parameter)
      {
        m_parameter = parameter;
      }

      public IRCrystalParameter IRCrystalParameter
      {
        get { return m_parameter; }
      }


      public int Count
      {
        get
        {
          try
          {
            // Read from NumberOfDefaultValues on the parameter itself; there is no separate COM
            // collection object here.
            return m_parameter.NumberOfDefaultValues;
          }
          catch (System.Runtime.InteropServices.COMException exception)
          {
            throw COMExceptionConverter.Convert(exception);
          }
        }
      }

      public object this[int index]
      {
        get
        {
          try
          {
            // Each default value is fetched through COM by position at the time of access.
            return m_parameter.GetNthDefaultValue(index);
          }
          catch (System.Runtime.InteropServices.COMException exception)
          {
            throw COMExceptionConverter.Convert(exception);
          }
        }
      }
      /// <summary>
      /// As an iterator method, nothing runs until the first MoveNext. Count is read through COM
      /// again on every loop step, so each item costs a Count call and a GetNthDefaultValue call.
      /// If the COM count changes during enumeration, the loop stops at the new count.
      /// </summary>
      public IEnumerator GetEnumerator()
      {
        for (int index = 0; index < Count; index++)
        {
          yield return this[index];
        }
      }

    }

    private class ProxyHelper : IHelper
    {
      private List<object> m_values;

      internal ProxyHelper(global::Pivotal.Private.Core.StreamReaderHelper reader)
      {
        // Stream layout is an int count, then each value read with ReadAsObject; a count of 0
        // gives an empty list.
        var count = reader.ReadInt();
        m_values = new List<object>(count);
        for (var index = 0; index < count; index++)
        {
          m_values.Add(reader.ReadAsObject());
        }
      }

      public IRCrystalParameter IRCrystalParameter
      {
        get { return null; }
      }
      public int Count
      {
        get { return m_values.Count; }
      }

      public object this[int index]
      {
        get
        {
          if (index < 0 || index >= m_values.Count)
          {
            throw new ArgumentOutOfRangeException("index");
          }
          return m_values[index];
        }
      }

      public IEnumerator GetEnumerator()
      {
        return m_values.GetEnumerator();
      }
    }

    private interface IHelper
    {
      IRCrystalParameter IRCrystalParameter { get; }

      int Count { get; }

      object this[int index] { get; }

      IEnumerator GetEnumerator();
    }

  }
}
