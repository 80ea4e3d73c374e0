/*
 * Represents one condition, filter, function or text-search node of a saved query tree and
 * converts it to and from a binary archive. Serialize writes a header with a text label, then the
 * id, operator, list-parameter and int sections, then the child nodes. Load reads the same
 * sections in the same order, but it parses the label only after the ids have resolved the column
 * and the operator section has set the signature and operation. The nested QueryParameterValue
 * holds the typed parameter and owns its text, byte and packed-int encodings. Subquery parameters
 * are stored on the root node by index and reattached afterwards through UpdateSubqueries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Types.Database;
using Pivotal.Core;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;

namespace DordeLix.Pivotal.Engine.Types.Searches
{
	/// <summary>
	/// Much of the layout depends on NodeVersion. The operator section exists only from SednaSP2
	/// onward and the parameter section only from ElmerFudd onward. Nodes older than SednaSP2
	/// recover their operator purely from the label text.
	/// </summary>
	internal class QueryChildRNodeInternal : ChildRNode
	{
		/// <summary>
		/// Holds a QueryParameterType value as an int. It decides the label suffix, whether a list
		/// payload is written, and which int-block layout SerializeInts uses.
		/// </summary>
		private int m_parameterType;
		/// <summary>
		/// Written and read as a single boolean in the parameter section; nothing else in this
		/// class reads it.
		/// </summary>
		private bool m_defaultQueryNodeValue;
		/// <summary>
		/// Typed value of the node; its ParameterType is set from the column by the Column setter,
		/// and LoadOperator sets it to Unknown for text searches.
		/// </summary>
		private QueryParameterValue m_parameterValue;
		/// <summary>
		/// Index into the root node's subquery list. It stays -1 until SerializeInts registers a
		/// subquery or LoadInts reads the first int of the block.
		/// </summary>
		private int m_subQueryIndex = -1;
		/// <summary>
		/// Appended verbatim between the column name and the value when the label is built, and
		/// matched back out of the label on load, so its exact spacing matters.
		/// </summary>
		private string m_operation;
		private QueryChildRNodeSignature m_type;
		/// <summary>
		/// True when the parameter is a search rather than a literal. It changes the id, parameter
		/// and int sections and suppresses the value text in the label.
		/// </summary>
		private bool m_hasSubquery;
		/// <summary>
		/// Raw label read by LoadHeader; it is parsed later by LoadLabel, once Column and Operation
		/// are known.
		/// </summary>
		private string m_label;
		/// <summary>
		/// Null means the parameter screen reported no value, in which case
		/// SearchSavedParameterValue falls back to ParameterValue.
		/// </summary>
		private object m_searchSavedParameterValue;
		/// <summary>
		/// SerializeOperator writes this only for quick and full-text searches; every other
		/// signature writes 0.
		/// </summary>
		private int m_searchCompareType;

		internal QueryChildRNodeInternal()
		{
			// New nodes are written in the ElmerFuddUnicode layout, so they include the operator
			// and parameter sections, and list strings are read back with the Unicode flag.
			this.NodeVersion = (int)QueryBinaryVersions.ElmerFuddUnicode;
			this.m_type = QueryChildRNodeSignature.None;
			this.m_parameterValue = new QueryParameterValue();
			this.ClosedImage = (int)RNodeImage.ImageAnd;
		}

		#region Internal Properties

		internal QueryChildRNodeSignature Signature
		{
			get { return this.m_type; }
			set { this.m_type = value; }
		}

		internal new Column Column
		{
			get { return base.Column; }
			set
			{
				base.Column = value;
				// For quick and full-text searches the value is free text, so it gets the Unknown
				// type and is handled as a string. The signature must therefore be set before the
				// column; during Load it is not, which is why LoadOperator resets the type
				// afterwards.
				if (this.m_type == QueryChildRNodeSignature.QuickFilter ||
					this.m_type == QueryChildRNodeSignature.FullTextFilter)
				{
					this.m_parameterValue.ParameterType = BaseType.Unknown;
				}
				else
				{
					// Other signatures take the column's base type, so ToString, FromString and
					// the binary forms all follow the column; for example, a Date column labels
					// its value as yyyy-MM-dd.
					this.m_parameterValue.ParameterType = value.DataType.BaseType;
				}
			}
		}

		internal int ParameterType
		{
			get { return this.m_parameterType; }
			set { this.m_parameterType = value; }
		}

		internal bool DefaultQueryNodeValue
		{
			get { return this.m_defaultQueryNodeValue; }
			set { this.m_defaultQueryNodeValue = value; }
		}

		internal object ParameterValue
		{
			get { return this.m_parameterValue.ParameterValue; }
			set { this.m_parameterValue.ParameterValue = value; }
		}

		internal int SearchCompareType
		{
			get { return this.m_searchCompareType; }
			set { this.m_searchCompareType = value; }
		}

		// This ensures we return the user value when saving a Favorite
		internal object SearchSavedParameterValue
		{
			get { return this.m_searchSavedParameterValue != null ? this.m_searchSavedParameterValue : this.ParameterValue; }
			set { this.m_searchSavedParameterValue = value; }
		}

		// To monitor changes in parameter screen
		internal void ValueChangeDelegateMethod(object newValue)
		{
			// Only the saved copy changes; ParameterValue, which Serialize writes, keeps its old
			// value.
			this.m_searchSavedParameterValue = newValue;
		}

		internal string Operation
		{
			get { return this.m_operation; }
			set { this.m_operation = value; }
		}

		internal bool HasSubquery
		{
			get { return this.m_hasSubquery; }
			set { this.m_hasSubquery = value; }
		}

		#endregion Internal Properties

		#region Overridden Methods

		internal override ChildRNode LoadChildNode(CArchiveReader reader, UserProfile profile)
		{
			QueryChildRNodeInternal childNode = new QueryChildRNodeInternal();
			// The parent link is set before loading, so the new node can later reach the root
			// through RootNode, which UpdateSubqueries and the subquery int block depend on.
			childNode.ParentNode = this;
			childNode.Load(reader, profile);

			return childNode;
		}

		internal override void Serialize(CArchiveWriter writer)
		{
			// The header label, the id section and the int block all read Column, so a missing
			// column is reported before anything is written.
			if (this.Column == null)
			{
				throw new InvalidOperationException(CoreResource.ColumnNotSet);
			}

			// The section order here must stay identical to the read order in Load, because the
			// archive carries no section markers.
			this.SerializeHeader(writer);
			this.SerializeIds(writer);
			this.SerializeOperator(writer);
			this.SerializeParameterValue(writer);
			this.SerializeInts(writer);
			this.SerializeStrings(writer);
			this.SerializeChildNodes(writer);
		}

		internal override void Load(CArchiveReader reader, UserProfile profile)
		{
			this.LoadHeader(reader, profile);
			this.LoadIds(reader, profile);
			this.LoadOperator(reader);
			// LoadLabel needs Column, which LoadIds sets, and for SednaSP2 and later it also needs
			// Operation and Signature, which LoadOperator sets. It cannot move ahead of these
			// calls, even though the label text was read in LoadHeader.
			this.LoadLabel(this.m_label, false);
			// The parameter section must come before LoadInts, because LoadInts branches on
			// m_parameterType, which LoadLabel and LoadParameterValue establish.
			this.LoadParameterValue(reader);
			this.LoadInts(reader, profile);
			this.LoadStrings(reader, profile);
			this.LoadChildNodes(reader, profile);
		}
		#endregion Overridden Methods

		#region Internal Methods

		internal override void SerializeHeader(CArchiveWriter writer)
		{
			// The header is the version, the label string, the closed image, the open image and
			// the level; LoadHeader reads the same five values.
			writer.Write(this.NodeVersion);
			this.SerializeLabel(writer);
			writer.Write(this.ClosedImage);
			writer.Write(this.OpenImage);
			writer.Write(this.Level);
		}

		internal override void LoadHeader(CArchiveReader reader, UserProfile profile)
		{
			this.NodeVersion = reader.ReadInt32();
			// The label is kept raw here, because the column and operator needed to parse it have
			// not been read yet.
			this.m_label = reader.ReadString();
			this.ClosedImage = reader.ReadInt32();
			this.OpenImage = reader.ReadInt32();
			this.Level = reader.ReadInt32();
		}

		internal override void SerializeIds(CArchiveWriter writer)
		{
			// The direct id path applies only to literal Normal or List parameters on Id columns.
			// Text searches and subqueries use the base layout.
			if ((this.m_parameterType == (int)QueryParameterType.Normal || this.m_parameterType == (int)QueryParameterType.List) &&
				this.m_type != QueryChildRNodeSignature.QuickFilter &&
				this.m_type != QueryChildRNodeSignature.FullTextFilter &&
				this.Column.DataType.BaseType == BaseType.Id &&
				this.m_hasSubquery == false)
			{
				// Writes a count of 2, then the parameter id as 8 bytes with no size prefix
				// (writeSize is false), then the column id bytes. LoadIds reads these back as
				// entry 0 and entry 1.
				writer.Write(2);
				this.m_parameterValue.Serialize(writer, false);
				writer.Write(this.Column.Id.ToByteArray());
			}
			else
			{
				base.SerializeIds(writer);
			}
		}

		internal override void LoadIds(CArchiveReader reader, UserProfile profile)
		{
			// Every entry is taken as exactly 8 bytes. Entries past the second are read and
			// dropped, which keeps the reader aligned for the next section.
			int idsSize = reader.ReadInt32();
			for (int i = 0; i < idsSize; i++)
			{
				byte[] bytes = reader.ReadBytes(8);
				if (i == 0)
				{
					this.m_parameterValue.ParameterValue = Id.Create(bytes);
				}
				else if (i == 1)
				{
					// This assignment goes through the Column setter, so the parameter's base type
					// is taken from the resolved column.
					this.Column = profile.GetColumn(Id.Create(bytes));
				}
			}
		}

		internal void SerializeParameterValue(CArchiveWriter writer)
		{
			if (this.NodeVersion >= (int)QueryBinaryVersions.ElmerFudd)
			{
				// The date flag is true for both Date and ListDate; LoadParameterValue combines it
				// with the list flag to rebuild the type.
				if (this.m_parameterType == (int)QueryParameterType.Date ||
					this.m_parameterType == (int)QueryParameterType.ListDate)
				{
					writer.Write(true);
				}
				else
				{
					writer.Write(false);
				}

				writer.Write(this.m_defaultQueryNodeValue);

				// Only literal lists carry a payload here. A subquery list writes false and its
				// reference travels in the int block instead.
				if ((this.m_parameterType == (int)QueryParameterType.List ||
					this.m_parameterType == (int)QueryParameterType.ListDate) &&
					this.m_hasSubquery == false)
				{
					writer.Write(true);
					// A size prefix is requested, so an Id value gets its 8 in front;
					// LoadParameterValue mirrors this by passing readSize true.
					this.m_parameterValue.Serialize(writer, true);
				}
				else
				{
					writer.Write(false);
				}
			}
		}

		private void LoadParameterValue(CArchiveReader reader)
		{
			if (this.NodeVersion >= (int)QueryBinaryVersions.ElmerFudd)
			{
				bool isDate = false;
				isDate = reader.ReadBoolean();
				// The flags combine as follows: date alone gives Date, date with list gives
				// ListDate, list alone gives List. With neither flag, m_parameterType keeps
				// whatever LoadLabel set. For example, the flags true, false, true yield ListDate,
				// and the list payload follows.
				if (isDate)
				{
					this.m_parameterType = (int)QueryParameterType.Date;
				}

				this.m_defaultQueryNodeValue = reader.ReadBoolean();

				bool isList = reader.ReadBoolean();
				if (isList)
				{
					this.m_parameterType = isDate ? (int)QueryParameterType.ListDate : (int)QueryParameterType.List;
					// The string encoding of the payload depends on the version, since only
					// ElmerFuddUnicode and later read strings with the Unicode flag.
					this.m_parameterValue.Load(reader, true, this.NodeVersion >= (int)QueryBinaryVersions.ElmerFuddUnicode);
				}
			}
		}

		private void SerializeOperator(CArchiveWriter writer)
		{
			// Versions before SednaSP2 have no operator section; for them LoadLabel finds the
			// operator by scanning the label text.
			if (this.NodeVersion >= (int)QueryBinaryVersions.SednaSP2)
			{
				int operatorValue = 0;
				int compareType = 0;

				switch (this.Signature)
				{
					case (QueryChildRNodeSignature.Condition):
						{
							// Each converter maps the operation text to a LookupOperatorType. A
							// node whose signature is None writes 0 for both the operator and the
							// compare type.
							operatorValue = (int)TypeDescriptor.GetConverter(typeof(ConditionChildRNodeOperation)).ConvertTo(m_operation, typeof(LookupOperatorType));
							break;
						}

					case (QueryChildRNodeSignature.Filter):
						{
							operatorValue = (int)TypeDescriptor.GetConverter(typeof(FilterChildRNodeOperation)).ConvertTo(m_operation, typeof(LookupOperatorType));
							break;
						}

					case (QueryChildRNodeSignature.Function):
						{
							operatorValue = (int)TypeDescriptor.GetConverter(typeof(FunctionChildRNodeOperation)).ConvertTo(m_operation, typeof(LookupOperatorType));
							break;
						}

					case (QueryChildRNodeSignature.QuickFilter):
						{
							operatorValue = (int)LookupOperatorType.QuickSearch;
							compareType = this.SearchCompareType;
							break;
						}

					case (QueryChildRNodeSignature.FullTextFilter):
						{
							operatorValue = (int)LookupOperatorType.FullTextSearch;
							compareType = this.SearchCompareType;
							break;
						}
				}

				// Exactly two ints are always written, and LoadOperator always reads exactly two
				// back.
				writer.Write(operatorValue);
				writer.Write(compareType);
			}
		}

		private void LoadOperator(CArchiveReader reader)
		{
			if (this.NodeVersion >= (int)QueryBinaryVersions.SednaSP2)
			{
				// The flag is cleared first, so that only a Subquery1 or Subquery2 operator read
				// below can set it.
				this.m_hasSubquery = false;

				LookupOperatorType lookupOperator = (LookupOperatorType)reader.ReadInt32();
				if (lookupOperator == LookupOperatorType.QuickSearch)
				{
					this.Signature = QueryChildRNodeSignature.QuickFilter;
					// The surrounding spaces are part of the operation. SerializeLabel builds
					// display name, operation and value with no separators, so a City column
					// searching abc gives the label "City Quick Search abc", and LoadOperator
					// later finds " Quick Search " at its start.
					this.Operation = " Quick Search ";
					// The Column setter already ran in LoadIds while the signature was still
					// unknown, so the type is reset here and the search text loads as a string.
					this.m_parameterValue.ParameterType = BaseType.Unknown;
				}
				else if (lookupOperator == LookupOperatorType.FullTextSearch)
				{
					this.Signature = QueryChildRNodeSignature.FullTextFilter;
					this.Operation = " FullText Search ";
					this.m_parameterValue.ParameterType = BaseType.Unknown;
				}
				else if ((ConditionChildRNodeOperation)TypeDescriptor.GetConverter(typeof(ConditionChildRNodeOperation)).ConvertFrom(lookupOperator) != ConditionChildRNodeOperation.None)
				{
					this.Signature = QueryChildRNodeSignature.Condition;
					this.Operation = (string)TypeDescriptor.GetConverter(typeof(ConditionChildRNodeOperation)).ConvertTo(lookupOperator, typeof(string));
					if (lookupOperator == LookupOperatorType.Subquery1 || lookupOperator == LookupOperatorType.Subquery2)
					{
						this.m_hasSubquery = true;
					}
				}
				else if ((FunctionChildRNodeOperation)TypeDescriptor.GetConverter(typeof(FunctionChildRNodeOperation)).ConvertFrom(lookupOperator) != FunctionChildRNodeOperation.None)
				{
					this.Signature = QueryChildRNodeSignature.Function;
					this.Operation = (string)TypeDescriptor.GetConverter(typeof(FunctionChildRNodeOperation)).ConvertTo(lookupOperator, typeof(string));
				}

				// The compare type is read for every operator, matching the second int that
				// SerializeOperator always writes.
				this.SearchCompareType = reader.ReadInt32();
			}
		}

		internal override void SerializeInts(CArchiveWriter writer)
		{
			// The subquery layout is a count of 4, then the subquery index, then 0 for a condition
			// or 1 for a filter, then two zeros. LoadInts reads the index at position 0 and the
			// filter flag at position 1.
			if (this.m_hasSubquery == true)
			{
				if (this.m_type == QueryChildRNodeSignature.Condition)
				{
					// Condition subqueries must already hold a SearchReferenceParameter; anything
					// else is rejected before anything is written.
					if (typeof(SearchReferenceParameter).IsInstanceOfType(this.m_parameterValue.ParameterValue) == false)
					{
						throw new ArgumentException(CoreResource.InvalidSearchReferenceParameter);
					}

					// Each Serialize call registers the subquery with the root and keeps the
					// returned position. The root is cast to QueryRootRNodeInternal, so the node
					// must sit in a query tree.
					this.m_subQueryIndex = ((QueryRootRNodeInternal)this.RootNode).AddSubQuery((SearchReferenceParameter)this.m_parameterValue.ParameterValue);
				}
				else
				{
					if (typeof(Search).IsInstanceOfType(this.m_parameterValue.ParameterValue) == false)
					{
						throw new ArgumentException(CoreResource.InvalidSearchReferenceParameter);
					}

					// Non-condition subqueries hold a plain Search. It is wrapped together with
					// this column before being registered.
					SearchReferenceParameter parameter = new SearchReferenceParameter(this.Column, (Search)this.m_parameterValue.ParameterValue);

					this.m_subQueryIndex = ((QueryRootRNodeInternal)this.RootNode).AddSubQuery(parameter);
				}

				writer.Write(4);
				writer.Write(this.m_subQueryIndex);
				if (this.m_type == QueryChildRNodeSignature.Condition)
				{
					writer.Write(0);
				}
				else
				{
					writer.Write(1);
				}
				writer.Write(0);
				writer.Write(0);
				return;
			}
			else if (this.m_parameterType == (int)QueryParameterType.Normal)
			{
				// Literal Byte, Bool, Date, DateTime and Time values are packed by
				// SerializeAsInts; all other types fall through to the base layout.
				if (this.Column.DataType.BaseType == BaseType.Byte)
				{
					this.m_parameterValue.SerializeAsInts(writer);
					return;
				}
				else if (this.Column.DataType.BaseType == BaseType.Bool)
				{
					this.m_parameterValue.SerializeAsInts(writer);
					return;
				}
				else if (this.Column.DataType.BaseType == BaseType.Date)
				{
					this.m_parameterValue.SerializeAsInts(writer);
					return;
				}
				else if (this.Column.DataType.BaseType == BaseType.DateTime)
				{
					this.m_parameterValue.SerializeAsInts(writer);
					return;
				}
				else if (this.Column.DataType.BaseType == BaseType.Time)
				{
					this.m_parameterValue.SerializeAsInts(writer);
					return;
				}
			}
			else if (this.m_parameterType == (int)QueryParameterType.List || this.m_parameterType == (int)QueryParameterType.ListDate)
			{
				// For lists, only DateTime and Time are packed here; the list entries themselves
				// travel in the parameter section.
				if (this.Column.DataType.BaseType == BaseType.DateTime)
				{
					this.m_parameterValue.SerializeAsInts(writer);
					return;
				}
				else if (this.Column.DataType.BaseType == BaseType.Time)
				{
					this.m_parameterValue.SerializeAsInts(writer);
					return;
				}
			}
			else if (this.ParameterType == (int)QueryParameterType.None)
			{
				// None writes a count of 2 followed by 0 and 1. On load, position 0 sets the
				// subquery index to 0, and position 1 matters only for subqueries.
				writer.Write(2);
				writer.Write(0);
				writer.Write(1);
				return;
			}

			base.SerializeInts(writer);
		}

		internal override void LoadInts(CArchiveReader reader, UserProfile profile)
		{
			int intsSize = reader.ReadInt32();
			for (int i = 0; i < intsSize; i++)
			{
				int value = reader.ReadInt32();
				if (i == 0)
				{
					// The first int is always stored as the subquery index. For Normal parameters
					// it is also decoded as the value: for Bool, 1 becomes true and any other
					// value false; a Byte value is kept as an int.
					this.m_subQueryIndex = value;
					if (this.m_parameterType == (int)QueryParameterType.Normal)
					{
						if (this.m_parameterValue.ParameterType == BaseType.Bool)
						{
							this.m_parameterValue.ParameterValue = value == 1 ? true : false;
						}
						else if (this.m_parameterValue.ParameterType == BaseType.Byte)
						{
							this.m_parameterValue.ParameterValue = value;
						}
					}
				}
				else if (i == 1)
				{
					// A subquery flagged 1 becomes a filter with no literal parameter, matching
					// the 1 that SerializeInts writes for non-condition subqueries.
					if (this.m_hasSubquery && value == 1)
					{
						this.m_type = QueryChildRNodeSignature.Filter;
						this.m_parameterType = (int)QueryParameterType.None;
					}
				}
				else if (i == 3)
				{
					// A 1 at position 3 is the last word of SerializeIntsHeader, so a packed value
					// follows. LoadAsInts returns how many ints it consumed, and i skips past
					// them. For Time with a count of 6, i goes from 3 to 5 and then to 6, ending
					// the loop; for DateTime with a count of 8, i goes 3+4+1 = 8.
					if (value == 1 && this.m_hasSubquery == false)
					{
						if (this.m_parameterType == (int)QueryParameterType.Normal ||
							this.m_parameterType == (int)QueryParameterType.List)
						{
							i += this.m_parameterValue.LoadAsInts(reader);
						}
					}
				}
			}
		}

		internal override void ProcessJoinString(string joinString, UserProfile profile)
		{
			// The extracted columns are appended to the existing JoinPath, not substituted for it.
			foreach (DordeLix.Pivotal.Engine.Types.Database.Column column in ChildRNode.ExtractJoinPathFromJoinString(joinString, this.RootNode.Table, profile)) { this.JoinPath.Add(column); }
		}

		internal void SerializeLabel(CArchiveWriter writer)
		{
			// The label is the untranslated display name plus the operation plus a value suffix;
			// LoadLabel later splits it apart using the same pieces.
			string valueString = this.Column.UntranslatedDisplayName + this.m_operation;

			switch (this.m_parameterType)
			{
				case (int)QueryParameterType.User:
				case (int)QueryParameterType.Date:
					{
						// User and Date parameters get "?", which the label parsers recognise as a
						// value to be supplied later rather than a literal.
						valueString += "?";
						break;
					}
				case (int)QueryParameterType.Normal:
				case (int)QueryParameterType.List:
				case (int)QueryParameterType.ListDate:
					{
						// Subquery nodes get no value text. If the value's ToString returns null,
						// concatenation adds nothing.
						if (this.m_hasSubquery == false)
						{
							valueString = valueString + this.m_parameterValue.ToString();
						}
						break;
					}
			}

			writer.Write(valueString);
		}

		/// <summary>
		/// Tries three ways to locate the operator in the label, and if all three fail, retries
		/// once with the stricter forced check.
		/// </summary>
		internal void LoadLabel(string label, bool forceCheckIsDefined = false)
		{
			bool loaded = false;

			string temp = label;
			// The remainder after the field name must begin with the operation. The untranslated
			// display name is tried first, then the internal column name.
			if (LookupFieldInNodeLabel(this.Column.UntranslatedDisplayName, ref temp))
			{
				loaded = this.LoadOperator(this.Column, false, temp, forceCheckIsDefined);
			}

			if (loaded == false)
			{
				temp = label;
				if (LookupFieldInNodeLabel(this.Column.Name, ref temp))
				{
					loaded = this.LoadOperator(this.Column, false, temp, forceCheckIsDefined);
				}
			}

			if (loaded == false)
			{
				// As a last attempt, the whole label is searched and the operation may appear
				// anywhere in it.
				loaded = LoadOperator(this.Column, true, label, forceCheckIsDefined);
			}

			if (loaded == false)
			{
				// The forced pass throws instead of recursing, so LoadLabel runs at most twice,
				// and any failure surfaces as InvalidAdvancedSearchDefinition.
				if (forceCheckIsDefined)
				{
					throw new InvalidOperationException(CoreResource.InvalidAdvancedSearchDefinition);
				}

				try
				{
					this.LoadLabel(label, true);   // Should not occur; force check defined
				}
				catch (Exception ex)
				{
					throw new InvalidOperationException(CoreResource.InvalidAdvancedSearchDefinition, ex);
				}
			}
		}

		private static bool LookupFieldInNodeLabel(string field, ref string label)
		{
			bool found = false;
			// The field is trimmed and given a trailing space, so it only matches where the label
			// has a space right after the field name.
			field = field.Trim();
			field = String.Format(CultureInfo.InvariantCulture, "{0} ", field);

			int i = label.IndexOf(field, StringComparison.OrdinalIgnoreCase);
			if (i >= 0)
			{
				found = true;
				// The label is kept from the trailing space onward (i + length - 1), so the
				// remainder starts with the space that begins operations such as " Quick Search ".
				// For example, field "City" in "City Quick Search abc" leaves " Quick Search abc".
				label = label.Substring(i + (field.Length - 1));
				// Leading runs of spaces collapse to a single space, so three leading spaces
				// become one.
				while (label.IndexOf("  ", StringComparison.OrdinalIgnoreCase) == 0)
				{
					label = label.Substring(1);
				}
			}

			return found;
		}

		private bool LoadOperator(Column column, bool ignoreStartPos, string label, bool forceCheckIsDefined)
		{
			bool operatorFound = false;
			int pos = 0;

			if (this.NodeVersion >= (int)QueryBinaryVersions.SednaSP2)
			{
				// For SednaSP2 and later the operation is already known from the operator section,
				// so only its position is checked, and a miss throws instead of returning false.
				pos = label.IndexOf(this.Operation, StringComparison.Ordinal);
				if (pos == 0 || (ignoreStartPos && pos > 0))
				{
					label = label.Substring(pos + this.Operation.Length);
					operatorFound = true;
					if (label.Equals("?", StringComparison.Ordinal))
					{
						// A "?" marks a prompted value. A subquery still counts as Normal, because
						// its value comes from the subquery list.
						this.m_parameterType = this.m_hasSubquery ? (int)QueryParameterType.Normal : (int)QueryParameterType.User;
					}
					else if (this.m_type == QueryChildRNodeSignature.QuickFilter || this.m_type == QueryChildRNodeSignature.FullTextFilter)
					{
						this.m_parameterType = (int)QueryParameterType.Normal;
						// Quick and full-text searches take the rest of the label verbatim as the
						// search text.
						this.ParameterValue = label;
					}
					else if (this.m_type == QueryChildRNodeSignature.Condition)
					{
						this.m_parameterType = (int)QueryParameterType.Normal;
						bool found = false;
						// Named condition parameters are matched by exact text before any literal
						// is parsed. Subqueries and Id columns skip literal parsing, because their
						// values come from the int and id sections.
						var parameters = ConditionChildRNode.GetAvailableParameters(column);
						foreach (ConditionChildRNodeParameter parameter in parameters)
						{
							string value = parameter.ToString();
							if (label.Equals(value, StringComparison.Ordinal))
							{
								this.m_parameterValue.ParameterValue = parameter;
								found = true;
								break;
							}
						}
						if (found == false && this.m_hasSubquery == false && column.DataType.BaseType != BaseType.Id)
						{
							this.m_parameterValue.FromString(label);
						}
					}
				}
				else
				{
					throw new InvalidOperationException(CoreResource.InvalidAdvancedSearchDefinition);
				}
			}
			else
			{
				// Older nodes have no operator section, so condition operators and then function
				// operators are matched against the label text.
				operatorFound = this.LoadConditionOperator(column, ignoreStartPos, label);
				if (operatorFound == false)
				{
					operatorFound = this.LoadFunctionOperator(ignoreStartPos, label, forceCheckIsDefined);
				}
			}

			return operatorFound;
		}

		private bool LoadConditionOperator(Column column, bool ignoreStartPos, string label)
		{
			bool operatorFound = false;
			int pos = 0;

			// Each available operator's text is tried in turn, at the start of the label, or
			// anywhere in it when ignoreStartPos is set.
			var operators = ConditionChildRNode.GetAvailableOperators(column);
			var parameters = ConditionChildRNode.GetAvailableParameters(column);
			foreach (ConditionChildRNodeOperation currentOperator in operators)
			{
				string value = (string)TypeDescriptor.GetConverter(typeof(ConditionChildRNodeOperation)).ConvertTo(currentOperator, typeof(string));

				pos = label.IndexOf(value, StringComparison.Ordinal);
				if (pos == 0 || (ignoreStartPos && pos > 0))
				{
					operatorFound = true;
					this.m_operation = value;
					this.m_type = QueryChildRNodeSignature.Condition;
					if (currentOperator == ConditionChildRNodeOperation.In ||
						currentOperator == ConditionChildRNodeOperation.NotIn)
					{
						// In and NotIn take their values from a subquery, which later selects the
						// subquery layout in SerializeInts and LoadInts.
						this.m_hasSubquery = true;
					}
					// The label is shortened to the text after the operator. Unless that text is
					// "?", the loop keeps going and searches the shortened label, so a later
					// operator that also matches replaces m_operation.
					label = label.Substring(pos + value.Length);
					if (label.Equals("?", StringComparison.Ordinal))
					{
						if (this.m_hasSubquery)
						{
							this.m_parameterType = (int)QueryParameterType.Normal;
						}
						else
						{
							this.m_parameterType = (int)QueryParameterType.User;
						}
						break;
					}
					else
					{
						this.m_parameterType = (int)QueryParameterType.Normal;
						bool found = false;
						foreach (ConditionChildRNodeParameter parameter in parameters)
						{
							string parameterValue = parameter.ToString();
							if (label.Equals(parameterValue, StringComparison.Ordinal))
							{
								this.m_parameterValue.ParameterValue = parameter;
								found = true;
								break;
							}
						}
						// Here too, Id columns and subqueries skip literal parsing; their values
						// come from the other sections.
						if (found == false && this.m_hasSubquery == false && column.DataType.BaseType != BaseType.Id)
						{
							this.m_parameterValue.FromString(label);
						}
					}
				}
			}

			return operatorFound;
		}

		private bool LoadFunctionOperator(bool ignoreStartPos, string label, bool forceCheckIsDefined)
		{
			bool operatorFound = false;
			int pos = 0;

			var operators = FunctionChildRNode.GetAvailableOperators(this.Column);

			// Special check; complex function strings defined can hide 'Empty' // NotEmpty
			// Forced check
			if (forceCheckIsDefined && operators.Contains(FunctionChildRNodeOperation.Empty) && operators.Contains(FunctionChildRNodeOperation.NotEmpty))
			{
				var list = operators.ToList();
				list.Add(FunctionChildRNodeOperation.Defined);
				list.Add(FunctionChildRNodeOperation.NotDefined);
				operators = list;
			}

			foreach (FunctionChildRNodeOperation currentOperator in operators)
			{
				string value = (string)TypeDescriptor.GetConverter(typeof(FunctionChildRNodeOperation)).ConvertTo(currentOperator, typeof(string));

				pos = label.IndexOf(value, StringComparison.Ordinal);
				// The first matching function operator wins; functions carry no value, so the rest
				// of the label is not used.
				if (pos == 0 || (ignoreStartPos && pos > 0))
				{
					this.m_operation = value;
					this.m_type = QueryChildRNodeSignature.Function;
					label = label.Substring(pos + value.Length);
					operatorFound = true;
					break;
				}
			}

			return operatorFound;
		}
		#endregion Internal Methods

		#region Private Methods

		internal void UpdateSubqueries()
		{
			if (this.m_hasSubquery)
			{
				// The index comes from position 0 of the int block read by LoadInts, and the root
				// must already hold the matching subquery.
				SearchReferenceParameter subQueryReferenceParameter = ((QueryRootRNodeInternal)this.RootNode).GetSubQuery(this.m_subQueryIndex);
				if (this.m_type == QueryChildRNodeSignature.Filter)
				{
					this.m_parameterValue.ParameterValue = subQueryReferenceParameter.Search;
				}
				else
				{
					this.m_parameterValue.ParameterValue = subQueryReferenceParameter;
				}
			}

			// Recursion casts every child, so all descendants must be QueryChildRNodeInternal;
			// non-subquery nodes pass through unchanged.
			foreach (ChildRNode childNode in this.ChildNodes)
			{
				((QueryChildRNodeInternal)childNode).UpdateSubqueries();
			}
		}

		#endregion Private Methods

		#region Private Class QueryParameterValue

		/// <summary>
		/// Pairs a raw value with a BaseType. The type, not the runtime class of the value, chooses
		/// the text form, the byte form and the packed-int form.
		/// </summary>
		private class QueryParameterValue
		{
			private object m_value = null;
			private BaseType m_type = BaseType.Unknown;

			#region Internal Properties

			internal object ParameterValue
			{
				get { return this.m_value; }
				set { this.m_value = value; }
			}

			internal BaseType ParameterType
			{
				get { return this.m_type; }
				set { this.m_type = value; }
			}
			#endregion Internal Properties

			#region Overridden Methods

			public override string ToString()
			{
				// A null value yields null text, which SerializeLabel turns into an empty suffix.
				if (this.m_value == null)
				{
					return null;
				}

				switch (this.m_type)
				{
					case BaseType.Date:
					case BaseType.DateTime:
						{
							if (typeof(ConditionChildRNodeParameter).IsInstanceOfType(this.m_value))
							{
								return this.m_value.ToString();
							}
							// Date and DateTime both drop the time of day in the label, and a
							// named parameter uses its own text.
							return this.GetDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
						}
					case BaseType.Time:
						{
							// Time uses the invariant general format, which includes a date part,
							// and FromString parses it back with DateTime.Parse.
							return this.GetDateTime.ToString(CultureInfo.InvariantCulture);
						}
					case BaseType.Unknown:
					case BaseType.String:
					case BaseType.Document:
						{
							return this.m_value.ToString();
						}
					case BaseType.Byte:
					case BaseType.Integer:
						{
							return this.GetInteger.ToString(CultureInfo.InvariantCulture);
						}
					case BaseType.Float:
						{
							return this.GetDouble.ToString(CultureInfo.InvariantCulture);
						}
					case BaseType.Currency:
						{
							return this.GetCurrency.ToString(CultureInfo.InvariantCulture);
						}
					case BaseType.Bool:
						{
							return this.GetBoolean.ToString(CultureInfo.InvariantCulture);
						}
					case BaseType.Id:
						{
							return this.GetId.ToString();
						}
					default:
						{
							return null;
						}
				}
			}

			#endregion Overridden Methods

			#region Internal Methods

			internal void FromString(string str)
			{
				// Null input leaves the current value unchanged.
				if (null != str)
				{
					switch (this.m_type)
					{
						case BaseType.Unknown:
						case BaseType.String:
						case BaseType.Document:
							{
								this.m_value = str;
							}
							break;
						case BaseType.Date:
						case BaseType.DateTime:
							{
								DateTime temp;
								// Only the exact yyyy-MM-dd form is accepted; unparsable text
								// leaves the previous value in place.
								if (DateTime.TryParseExact(str, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out temp))
								{
									this.m_value = temp;
								}
							}
							break;
						case BaseType.Time:
							{
								// Time, Integer, Float and Currency use Parse, which throws on bad
								// text. Byte and Bool have no case, so their value stays
								// unchanged.
								this.m_value = DateTime.Parse(str, CultureInfo.InvariantCulture);
							}
							break;
						case BaseType.Integer:
							{
								this.m_value = int.Parse(str, CultureInfo.InvariantCulture);
							}
							break;
						case BaseType.Float:
						case BaseType.Currency:
							{
								this.m_value = double.Parse(str, CultureInfo.InvariantCulture);
							}
							break;
						case BaseType.Id:
							{
								this.m_value = Id.Create(str);
							}
							break;
					}
				}
			}

			/// <summary>
			/// Most types write a size int before their bytes; strings get none here, and Id gets
			/// one only when writeSize is set.
			/// </summary>
			internal void Serialize(CArchiveWriter writer, bool writeSize)
			{
				switch (this.m_type)
				{
					case BaseType.Integer:
						{
							writer.Write(4);
							writer.Write(this.GetInteger);
							break;
						}
					case BaseType.Unknown:
					case BaseType.String:
					case BaseType.Document:
						{
							writer.Write((string)this.m_value, false);
							break;
						}
					case BaseType.Byte:
						{
							writer.Write(1);
							writer.Write(this.GetByte);
							break;
						}
					case BaseType.Float:
						{
							writer.Write(8);
							writer.Write(this.GetDouble);
							break;
						}
					case BaseType.Currency:
						{
							writer.Write(8);
							writer.Write(this.GetCurrency);
							break;
						}
					case BaseType.Date:
						{
							// A Date takes 6 bytes: either three shorts for year, month and day,
							// or the named parameter's ASCII text padded with zeros. For example,
							// a 4-character name is followed by 2 zero bytes.
							writer.Write(6);
							if (typeof(ConditionChildRNodeParameter).IsInstanceOfType(this.m_value))
							{
								string parameterText = ((ConditionChildRNodeParameter)this.m_value).ToString();
								int size = Encoding.ASCII.GetByteCount(parameterText);
								if (size > 6)
								{
									throw new InvalidOperationException(CoreResource.InvalidAdvancedSearchDefinition);
								}

								writer.Write(Encoding.ASCII.GetBytes(parameterText));
								for (int i = 0; i < (6 - size); i++)
								{
									writer.Write((byte)0);
								}
							}
							else
							{
								DateTime value = this.GetDateTime;
								writer.Write((short)value.Year);
								writer.Write((short)value.Month);
								writer.Write((short)value.Day);
							}
							break;
						}
					case BaseType.DateTime:
						{
							// 16 bytes is six shorts (12 bytes) plus a 4-byte millisecond int;
							// Load checks for exactly this size.
							writer.Write(16);
							if (typeof(ConditionChildRNodeParameter).IsInstanceOfType(this.m_value))
							{
								string parameterText = ((ConditionChildRNodeParameter)this.m_value).ToString();
								int size = Encoding.ASCII.GetByteCount(parameterText);
								if (size > 16)
								{
									throw new InvalidOperationException(CoreResource.InvalidAdvancedSearchDefinition);
								}

								writer.Write(Encoding.ASCII.GetBytes(parameterText));
								for (int i = 0; i < (16 - size); i++)
								{
									writer.Write((byte)0);
								}
							}
							else
							{
								DateTime value = this.GetDateTime;
								writer.Write((short)value.Year);
								writer.Write((short)value.Month);
								writer.Write((short)value.Day);
								writer.Write((short)value.Hour);
								writer.Write((short)value.Minute);
								writer.Write((short)value.Second);
								writer.Write(value.Millisecond);
							}
							break;
						}
					case BaseType.Time:
						{
							// A Time takes 6 bytes as hour, minute and second, each written as a
							// ushort.
							writer.Write(6);
							DateTime value = this.GetDateTime;
							writer.Write((ushort)value.Hour);
							writer.Write((ushort)value.Minute);
							writer.Write((ushort)value.Second);
							break;
						}
					case BaseType.Bool:
						{
							writer.Write(1);
							writer.Write(this.GetBoolean);
							break;
						}
					case BaseType.Id:
						{
							// SerializeIds passes false, because the id section assumes fixed
							// 8-byte entries; the list section passes true.
							if (writeSize)
							{
								writer.Write(8);
							}
							writer.Write(this.GetId.ToByteArray());
							break;
						}
				}
			}

			/// <summary>
			/// Reads back the layout that Serialize writes for the same type, and throws
			/// InvalidAdvancedSearchDefinition whenever a size int differs from the fixed size.
			/// </summary>
			internal void Load(CArchiveReader reader, bool readSize, bool unicodeSystem)
			{
				int size;
				byte[] bytes;
				switch (this.m_type)
				{
					case BaseType.Integer:
						{
							size = reader.ReadInt32();
							if (size != 4)
							{
								throw new InvalidOperationException(CoreResource.InvalidAdvancedSearchDefinition);
							}

							this.m_value = reader.ReadInt32();
							break;
						}
					case BaseType.Unknown:
					case BaseType.String:
					case BaseType.Document:
						{
							this.m_value = reader.ReadString(unicodeSystem);
							break;
						}
					case BaseType.Byte:
						{
							size = reader.ReadInt32();
							if (size != 1)
							{
								throw new InvalidOperationException(CoreResource.InvalidAdvancedSearchDefinition);
							}

							this.m_value = reader.ReadByte();
							break;
						}
					case BaseType.Float:
					case BaseType.Currency:
						{
							size = reader.ReadInt32();
							if (size != 8)
							{
								throw new InvalidOperationException(CoreResource.InvalidAdvancedSearchDefinition);
							}

							this.m_value = reader.ReadDouble();
							break;
						}
					case BaseType.Date:
						{
							size = reader.ReadInt32();
							if (size != 6)
							{
								throw new InvalidOperationException(CoreResource.InvalidAdvancedSearchDefinition);
							}

							bytes = reader.ReadBytes(size);
							string storedText = Encoding.ASCII.GetString(bytes);
							string todayText = ConditionChildRNodeParameter.Today.ToString();

							// Stored bytes that begin with the Today parameter's text restore
							// Today. Any other content is read as year, month and day shorts, so
							// other named parameters are not recognised here.
							if (storedText.IndexOf(todayText, StringComparison.Ordinal) == 0)
							{
								this.m_value = ConditionChildRNodeParameter.Today;
							}
							else
							{
								DateTime value = new DateTime(BitConverter.ToInt16(bytes, 0), BitConverter.ToInt16(bytes, 2), BitConverter.ToInt16(bytes, 4));
								this.m_value = value;
							}
							break;
						}
					case BaseType.DateTime:
						{
							size = reader.ReadInt32();
							if (size != 16)
							{
								throw new InvalidOperationException(CoreResource.InvalidAdvancedSearchDefinition);
							}

							bytes = reader.ReadBytes(size);
							string storedText = Encoding.ASCII.GetString(bytes);
							string todayText = ConditionChildRNodeParameter.Today.ToString();

							if (storedText.IndexOf(todayText, StringComparison.Ordinal) == 0)
							{
								this.m_value = ConditionChildRNodeParameter.Today;
							}
							else
							{
								DateTime value = new DateTime(
									BitConverter.ToInt16(bytes, 0),		// year
									BitConverter.ToInt16(bytes, 2),		// month
									BitConverter.ToInt16(bytes, 4),		// day
									BitConverter.ToInt16(bytes, 6),		// hour
									BitConverter.ToInt16(bytes, 8),		// minute
									BitConverter.ToInt16(bytes, 10),	// second
									BitConverter.ToInt32(bytes, 12));	// millisec
								this.m_value = value;
							}
							break;
						}
					case BaseType.Time:
						{
							size = reader.ReadInt32();
							if (size != 6)
							{
								throw new InvalidOperationException(CoreResource.InvalidAdvancedSearchDefinition);
							}

							// Only the time of day is meaningful; the date part is a fixed base
							// day, and the shorts are read straight from the stream.
							DateTime value = new DateTime(1900, 1, 1, reader.ReadInt16(), reader.ReadInt16(), reader.ReadInt16(), 0);
							this.m_value = value;
							break;
						}
					case BaseType.Bool:
						{
							size = reader.ReadInt32();
							if (size != 1)
							{
								throw new InvalidOperationException(CoreResource.InvalidAdvancedSearchDefinition);
							}

							this.m_value = reader.ReadBoolean();
							break;
						}
					case BaseType.Id:
						{
							// readSize affects only Id; every other type's size handling is fixed.
							if (readSize)
							{
								size = reader.ReadInt32();
								if (size != 8)
								{
									throw new InvalidOperationException(CoreResource.InvalidAdvancedSearchDefinition);
								}
							}

							bytes = reader.ReadBytes(8);
							this.m_value = Id.Create(bytes);
							break;
						}
				}
			}

			/// <summary>
			/// The last word, 1, is the flag that LoadInts checks at position 3 before it calls
			/// LoadAsInts.
			/// </summary>
			private static void SerializeIntsHeader(CArchiveWriter writer)
			{
				writer.Write(0);
				writer.Write(0);
				writer.Write(0);
				writer.Write(1);
			}

			/// <summary>
			/// Writes a count of ints and then the ints themselves; the count includes the four
			/// header words for the packed date and time forms.
			/// </summary>
			internal void SerializeAsInts(CArchiveWriter writer)
			{
				if (this.m_value == null)
				{
					// A null value writes a count of 0, so LoadInts reads nothing further.
					writer.Write(0);
					return;
				}

				switch (this.m_type)
				{
					case BaseType.Bool:
						{
							writer.Write(1);
							// Bool goes out as 0 or 1, which LoadInts turns back into false or
							// true at position 0.
							int value = this.GetBoolean ? 1 : 0;
							writer.Write(value);
							break;
						}
					case BaseType.Byte:
						{
							writer.Write(1);
							int value = this.GetInteger;
							writer.Write(value);
							break;
						}
					case BaseType.Time:
						{
							writer.Write(6);
							SerializeIntsHeader(writer);
							DateTime value = this.GetDateTime;
							// The hour goes in the top byte and the minute in bits 8 to 15; the
							// second goes in the top byte of the next int. For 13:05:30 this gives
							// (13<<24)+(5<<8) = 218105088 and 30<<24 = 503316480.
							writer.Write(((value.Hour & 0xFF) << 24) + ((value.Minute & 0xFF) << 8));
							writer.Write(((value.Second & 0xFF) << 24));
							break;
						}
					case BaseType.Date:
						{
							if (typeof(ConditionChildRNodeParameter).IsInstanceOfType(this.m_value))
							{
								// A named date writes a count of 4 with all-zero words. Position 3
								// is then 0, so LoadInts reads no packed value back.
								writer.Write(4);
								writer.Write(0);
								writer.Write(0);
								writer.Write(0);
								writer.Write(0);
							}
							else
							{
								writer.Write(6);
								SerializeIntsHeader(writer);
								DateTime value = this.GetDateTime;
								// The year's low byte goes to the top byte, its high byte to bits
								// 16 to 23, and the month to bits 8 to 15. Year 513 (0x0201) with
								// month 3 packs as 0x01020300, and LoadAsInts rebuilds 1 + 512 =
								// 513.
								writer.Write(((value.Year & 0xFF) << 24) + ((value.Year & 0xFF00) << 8) + ((value.Month & 0xFF) << 8));
								writer.Write(((value.Day & 0xFF) << 24));
							}
							break;
						}
					case BaseType.DateTime:
						{
							if (typeof(ConditionChildRNodeParameter).IsInstanceOfType(this.m_value))
							{
								writer.Write(4);
								writer.Write(0);
								writer.Write(0);
								writer.Write(0);
								writer.Write(0);
							}
							else
							{
								// A count of 8 is the four header words plus four packed words for
								// date, time and millisecond.
								writer.Write(8);
								SerializeIntsHeader(writer);
								DateTime value = this.GetDateTime;
								writer.Write(((value.Year & 0xFF) << 24) + ((value.Year & 0xFF00) << 8) + ((value.Month & 0xFF) << 8));
								writer.Write(((value.Day & 0xFF) << 24) + ((value.Hour & 0xFF) << 8));
								writer.Write(((value.Minute & 0xFF) << 24) + ((value.Second & 0xFF) << 8));
								writer.Write(value.Millisecond & 0xFFFF);
							}
							break;
						}
				}
			}

			/// <summary>
			/// Returns how many ints it consumed, so LoadInts can skip them. Types without a case
			/// read nothing and return 0.
			/// </summary>
			internal int LoadAsInts(CArchiveReader reader)
			{
				int ints;
				int intsSize = 0;
				switch (this.m_type)
				{
					case BaseType.Time:
						{
							ints = reader.ReadInt32();
							// The mask 0xFF000000 is a uint, so int & uint is evaluated as long
							// and the shift yields 0 to 255 without sign extension; the result is
							// then cast back to int.
							DateTime value = new DateTime(1900, 1, 1, (int)((ints & 0xFF000000) >> 24), (ints & 0x0000FF00) >> 8, (int)((reader.ReadInt32() & 0xFF000000) >> 24));
							this.m_value = value;
							intsSize = 2;
							break;
						}
					case BaseType.Date:
						{
							ints = reader.ReadInt32();
							// The year is rebuilt as top byte plus bits 16 to 23 shifted down by
							// 8; for 0x01020300 that is 1 + 0x200 = 513, with month 3.
							DateTime value = new DateTime((int)(((ints & 0xFF000000) >> 24) + ((ints & 0x00FF0000) >> 8)), (ints & 0x0000FF00) >> 8, (int)((reader.ReadInt32() & 0xFF000000) >> 24));
							this.m_value = value;
							intsSize = 2;
							break;
						}
					case BaseType.DateTime:
						{
							ints = reader.ReadInt32();
							int year = (int)(((ints & 0xFF000000) >> 24) + ((ints & 0x00FF0000) >> 8));
							int month = (ints & 0x0000FF00) >> 8;
							ints = reader.ReadInt32();
							int day = (int)((ints & 0xFF000000) >> 24);
							int hour = (ints & 0x0000FF00) >> 8;
							ints = reader.ReadInt32();
							int minute = (int)((ints & 0xFF000000) >> 24);
							int second = (ints & 0x0000FF00) >> 8;
							int millisecond = (reader.ReadInt32() & 0x0000FFFF);
							DateTime value = new DateTime(year, month, day, hour, minute, second, millisecond);
							this.m_value = value;
							intsSize = 4;
							break;
						}
				}

				return intsSize;
			}

			#endregion Internal Methods

			#region Private Properties

			/// <summary>
			/// Each getter converts through the value's ToString text and throws
			/// InvalidCastException naming the BaseType when parsing fails. bool.TryParse accepts
			/// only true or false text, so a value stored as the int 1 fails here.
			/// </summary>
			private bool GetBoolean
			{
				get
				{
					bool boolValue;
					if (!bool.TryParse(this.m_value.ToString(), out boolValue))
					{
						throw new InvalidCastException(string.Format(CultureInfo.InvariantCulture, CoreResource.InvalidParameterValue, this.m_type.ToString()));
					}
					return boolValue;
				}
			}

			private int GetInteger
			{
				get
				{
					int intValue;
					// NumberStyles.Any with the current culture accepts signs, group separators
					// and currency symbols in that culture's format.
					if (!int.TryParse(this.m_value.ToString(), NumberStyles.Any, CultureInfo.CurrentCulture, out intValue))
					{
						throw new InvalidCastException(string.Format(CultureInfo.InvariantCulture, CoreResource.InvalidParameterValue, this.m_type.ToString()));
					}
					return intValue;
				}
			}

			private byte GetByte
			{
				get
				{
					byte byteValue;
					// Text outside 0 to 255 does not parse as a byte and therefore throws.
					if (!byte.TryParse(this.m_value.ToString(), NumberStyles.Any, CultureInfo.CurrentCulture, out byteValue))
					{
						throw new InvalidCastException(string.Format(CultureInfo.InvariantCulture, CoreResource.InvalidParameterValue, this.m_type.ToString()));
					}
					return byteValue;
				}
			}

			private double GetDouble
			{
				get
				{
					double doubleValue;
					if (!double.TryParse(this.m_value.ToString(), NumberStyles.Any, CultureInfo.CurrentCulture, out doubleValue))
					{
						throw new InvalidCastException(string.Format(CultureInfo.InvariantCulture, CoreResource.InvalidParameterValue, this.m_type.ToString()));
					}
					return doubleValue;
				}
			}

			private double GetCurrency
			{
				get
				{
					double currencyValue;
					// Currency is handled as a double, exactly like Float, in both Serialize and
					// Load.
					if (!double.TryParse(this.m_value.ToString(), NumberStyles.Any, CultureInfo.CurrentCulture, out currencyValue))
					{
						throw new InvalidCastException(string.Format(CultureInfo.InvariantCulture, CoreResource.InvalidParameterValue, this.m_type.ToString()));
					}
					return currencyValue;
				}
			}

			private DateTime GetDateTime
			{
				get
				{
					DateTime dateValue;
					// A DateTime value round-trips through its current-culture text, so parsing
					// uses the same culture its ToString used.
					if (!DateTime.TryParse(this.m_value.ToString(), CultureInfo.CurrentCulture, DateTimeStyles.None, out dateValue))
					{
						throw new InvalidCastException(string.Format(CultureInfo.InvariantCulture, CoreResource.InvalidParameterValue, this.m_type.ToString()));
					}
					return dateValue;
				}
			}

			private Id GetId
			{
				get
				{
					Id idValue;
					// An exact Id instance is used directly; anything else goes through Id.Create,
					// and a null result throws.
					if (this.m_value.GetType() == typeof(Id))
					{
						idValue = (Id)this.m_value;
					}
					else
					{
						idValue = Id.Create(this.m_value);
					}
					if (idValue == null)
					{
						throw new InvalidCastException(string.Format(CultureInfo.InvariantCulture, CoreResource.InvalidParameterValue, this.m_type.ToString()));
					}
					return idValue;
				}
			}
			#endregion Private Properties
		}
		#endregion Private Class QueryParameterValue
	}
}
