using System;
using System.Collections.Generic;

using Pivotal.Interop.Com;
using DordeLix.Pivotal.Engine.Types.Database;

namespace DordeLix.Pivotal.Engine.Types.Searches
{
  /// <summary>Represents a quick filter node of a search.</summary>
  public class QuickFilterChildRNode : QueryChildRNode
  {
    //-------------------------------------------------------------------------
    // PUBLIC CONSTRUCTOR(S)
    //-------------------------------------------------------------------------

    /// <summary>Initializes an instance of the 
    /// <see cref="DordeLix.Pivotal.Engine.Types.Searches.QuickFilterChildRNode">
    /// QuickFilterChildRNode</see> class.</summary>
    public QuickFilterChildRNode()
      : base()
    {
      // The public constructor builds a fresh internal node and stamps it as a quick filter; the
      // internal constructor wraps an existing node and sets none of these fields.
      InternalNode = new QueryChildRNodeInternal();
      InternalNode.Signature = QueryChildRNodeSignature.QuickFilter;
      InternalNode.NodeVersion = (int)QueryBinaryVersions.SednaSP2;
      // The operation text keeps its leading and trailing spaces, so a trimmed string would not be
      // the same value.
      InternalNode.Operation = " Quick Search ";  // Yes, with Spaces around
    }
    
    //-------------------------------------------------------------------------
    // INTERNAL CONSTRUCTOR(S)
    //-------------------------------------------------------------------------
    internal QuickFilterChildRNode(QueryChildRNodeInternal node)
      : base()
    {
      InternalNode = node;
    }

    /// <summary>
    /// Returns null for a null node rather than throwing, so callers must check the result.
    /// </summary>
    internal static new QuickFilterChildRNode Create(
     QueryChildRNodeInternal node)
    {
      if (node == null)
        return null;

      return new QuickFilterChildRNode(node);
    }


    /// <summary>
    /// Adds a parameter only when the type is not Fixed, then always lets the base class add its
    /// own parameters after this one.
    /// </summary>
    internal override void GetParameter(ref List<SearchParameter> paramList)
    {
      if (this.ParameterType != ConditionChildRNodeParameterType.Fixed)
      {
        // Optional covers both Optional and OptionalWithDefault; the default flag below covers
        // Default and OptionalWithDefault, so OptionalWithDefault sets both.
        bool optional = ((this.ParameterType == 
          ConditionChildRNodeParameterType.Optional) || 
          (this.ParameterType == 
          ConditionChildRNodeParameterType.OptionalWithDefault));

        bool isDefaultValue = ((this.ParameterType == 
          ConditionChildRNodeParameterType.Default) || 
          (this.ParameterType == 
          ConditionChildRNodeParameterType.OptionalWithDefault));

        // Make sure that QuickSearchCompareType=StartsWith   
        // results in a BeginsWith operation being passed in.
        ConditionChildRNodeOperation operation = (this.QuickSearchCompareType == 
          QuickSearchCompareType.ExactlySameValue ? 
          ConditionChildRNodeOperation.Equal : 
          ConditionChildRNodeOperation.BeginsWith);

        // The QuickSearch/Filter behaves different than the regular 
        // Search Condition.
        // We use SearchSavedParameterValue instead of ParameterValue here.
        // This way the underlying parameter object will remember
        // that it got a user parameter value for the next time
        // the filter is run.
        // Without this, any user-filter-box value
        // won't be saved when the filter is run from the BRGroup toolbar.
        paramList.Add(TableSearchParameter.Create(
          this.InternalNode.Column.Table, 
          this.InternalNode.SearchSavedParameterValue, 
          optional,
          isDefaultValue,
          this.ParameterValue,
          (ParameterOperator)System.ComponentModel.TypeDescriptor.GetConverter(
            typeof(DordeLix.Pivotal.Engine.Types.Searches.ConditionChildRNodeOperation)).ConvertTo(
            operation,
            typeof(ParameterOperator)),
            new ValueChangeDelegate(this.InternalNode.ValueChangeDelegateMethod)));
      }
      
      // Runs for every parameter type, Fixed included, so the base parameters are always appended
      // after the quick filter's own.
      base.GetParameter(ref paramList);
    }

    /// <summary>Gets or sets the table the quick filter searches.</summary>
    public DordeLix.Pivotal.Engine.Types.Database.Table Table
    {
      // Reads the table through the node's column; this throws if no column has been set yet.
      get { return this.InternalNode.Column.Table; }
      set
      {
        if (value == null)
          throw new System.ArgumentNullException("value");

        // Setting the table stores its primary key column, so reading Table back gives the owning
        // table of that key.
        this.InternalNode.Column = value.PrimaryKeyColumn;
      }
    }
    
    /// <summary>Gets or sets how the quick search compares values.</summary>
    public QuickSearchCompareType QuickSearchCompareType
    {
      get 
      { 
        // The node keeps the compare type as an int; the cast does no range check, so an
        // out-of-range value comes back as an undefined enum member.
        return (QuickSearchCompareType)this.InternalNode.SearchCompareType; 
      }

      set { this.InternalNode.SearchCompareType = (int)value; }
    }

    /// <summary>Gets or sets whether the parameter is optional or required.
    /// </summary>
    public ConditionChildRNodeParameterType ParameterType
    {
      get { 
        // Stored as an int on the node, like the compare type, with no range check on the cast.
        return (ConditionChildRNodeParameterType)this.InternalNode.ParameterType; 
      }

      set 
      { 
        this.InternalNode.ParameterType = (int)value; 
      }
    }

    /// <summary>
    /// Passed as the value argument when the parameter is built; the saved parameter value is
    /// passed separately.
    /// </summary>
    public object ParameterValue
    {
      get { return this.InternalNode.ParameterValue; }
      set { this.InternalNode.ParameterValue = value; }
    }

    /// <summary>Gets or sets whether this is the default filter value.
    /// </summary>
    public bool DefaultFilterValue
    {
      get
      {
        return this.InternalNode.DefaultQueryNodeValue;
      }

      set
      {
        this.InternalNode.DefaultQueryNodeValue = value;
      }
    }
  }
}
