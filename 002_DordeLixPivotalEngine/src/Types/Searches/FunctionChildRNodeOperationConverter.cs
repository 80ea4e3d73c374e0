/*
 * Converts among three forms of the same search-node operator: the FunctionChildRNodeOperation
 * enum, padded display strings, and the interop LookupOperatorType, with a one-way route to
 * ParameterOperator. Every conversion is a lookup in one of seven static dictionaries whose pairs
 * must stay in step, and all string keys come from the nine constants at the end of the class.
 * ConvertFrom never throws and falls back to FunctionChildRNodeOperation.None. ConvertTo returns a
 * value only on a dictionary hit and passes every other value or target to the base TypeConverter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

using Pivotal.Interop.Com;

namespace DordeLix.Pivotal.Engine.Types.Searches
{
    internal class FunctionChildRNodeOperationConverter : TypeConverter
    {
		/// <summary>
		/// Beyond what the base converter accepts, only string and LookupOperatorType are reported,
		/// and these are the two source types ConvertFrom looks up.
		/// </summary>
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			if (sourceType == typeof (string)) { return true; }
			if (sourceType == typeof (LookupOperatorType)) { return true; }
			return base.CanConvertFrom(context, sourceType);
		}

		/// <summary>
		/// ParameterOperator is offered as a target only from a FunctionChildRNodeOperation value,
		/// while string and LookupOperatorType targets also have cross routes in ConvertTo.
		/// </summary>
		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			if (destinationType == typeof (string)) { return true; }
			if (destinationType == typeof (ParameterOperator)) { return true; }
			if (destinationType == typeof (LookupOperatorType)) { return true; }
			return base.CanConvertTo(context, destinationType);
		}

		/// <summary>
		/// Culture is ignored and matching is exact against the padded constants, so " Is Empty "
		/// yields Empty. "Is Empty" without the spaces, a null value, an unmapped
		/// LookupOperatorType or any other type yields None.
		/// </summary>
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			FunctionChildRNodeOperation operation;
			if (typeof (string).IsInstanceOfType(value))
			{
				string delimitedOperator = value as string;
				if ((delimitedOperator != null) && s_StringToFunctionOperation.TryGetValue(delimitedOperator, out operation)) { return operation; }
			}
			else if (typeof (LookupOperatorType).IsInstanceOfType(value))
			{
				LookupOperatorType pivotalOperator = (LookupOperatorType) value;
				if (s_LookupOperatorToFunctionOperation.TryGetValue(pivotalOperator, out operation)) { return operation; }
			}

			// This is the single fallback for unmatched input, and the base ConvertFrom is never
			// called, so callers get None rather than an exception.
			return FunctionChildRNodeOperation.None;
		}

		/// <summary>
		/// Branches first on the runtime type of value, then on the destination, and each branch
		/// returns only when its dictionary lookup succeeds.
		/// </summary>
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			// A FunctionChildRNodeOperation can reach all three targets. For example, CurrentUser
			// gives " Is Current User " as a string, ParameterOperator.IsCurrentUser, or
			// LookupOperatorType.IsCurrentUser.
			if (typeof (FunctionChildRNodeOperation).IsInstanceOfType(value))
			{
				FunctionChildRNodeOperation operation = (FunctionChildRNodeOperation) value;
				if (destinationType == typeof (string))
				{
					string delimitedOperator;
					if (s_FunctionOperationToString.TryGetValue(operation, out delimitedOperator)) { return delimitedOperator; }
				}
				else if (destinationType == typeof(ParameterOperator))
				{
					ParameterOperator parameterOperator;
					if (s_FunctionOperationToParameterOperator.TryGetValue(operation, out parameterOperator)) { return parameterOperator; }
				}
				else if (destinationType == typeof (LookupOperatorType))
				{
					LookupOperatorType pivotalOperator;
					if (s_FunctionOperationToLookupOperator.TryGetValue(operation, out pivotalOperator)) { return pivotalOperator; }
				}
			}
			else if (typeof (string).IsInstanceOfType(value))
			{
				// Text converts straight to LookupOperatorType without passing through the enum,
				// using the same padded keys as ConvertFrom.
				if (destinationType == typeof (LookupOperatorType))
				{
					string delimitedOperator = (string) value;
					LookupOperatorType pivotalOperator;
					if ((delimitedOperator != null) && s_StringToLookupOperator.TryGetValue(delimitedOperator, out pivotalOperator)) { return pivotalOperator; }
				}
			}
			else if (typeof (LookupOperatorType).IsInstanceOfType(value))
			{
				// This is the reverse route, giving the padded text for an interop operator, so
				// IsNull gives " Is Defined ".
				if (destinationType == typeof (string))
				{
					LookupOperatorType pivotalOperator = (LookupOperatorType) value;
					string delimitedOperator;
					if (s_LookupOperatorToString.TryGetValue(pivotalOperator, out delimitedOperator)) { return delimitedOperator; }
				}
			}

			// This line is reached for None, for any pair with no table entry, and for other value
			// types. The base TypeConverter returns ToString text for a string target and throws
			// NotSupportedException for other targets.
			return base.ConvertTo(context, culture, value, destinationType);
		}

		/// <summary>
		/// Each table below is static and shared by all converter instances. String keys use the
		/// default ordinal comparer, so case and the surrounding spaces must match exactly.
		/// </summary>
		private static IDictionary<string, FunctionChildRNodeOperation> s_StringToFunctionOperation = new Dictionary<string, FunctionChildRNodeOperation>
			{
				{ EMPTY, FunctionChildRNodeOperation.Empty },
				{ NOTEMPTY, FunctionChildRNodeOperation.NotEmpty },
				{ DEFINED, FunctionChildRNodeOperation.Defined },
				{ NOTDEFINED, FunctionChildRNodeOperation.NotDefined },
				{ CURRENTUSER, FunctionChildRNodeOperation.CurrentUser },
				{ NOTCURRENTUSER, FunctionChildRNodeOperation.NotCurrentUser },
				{ CURRENTCONTACT, FunctionChildRNodeOperation.CurrentContact },
				{ NOTCURRENTCONTACT, FunctionChildRNodeOperation.NotCurrentContact },
				{ CURRENTWEBCONTACT, FunctionChildRNodeOperation.CurrentWebContact }
			};

		/// <summary>
		/// This is the inverse of s_FunctionOperationToLookupOperator, and both must hold the same
		/// nine pairs so that a round trip returns the starting value.
		/// </summary>
		private static IDictionary<LookupOperatorType, FunctionChildRNodeOperation> s_LookupOperatorToFunctionOperation = new Dictionary<LookupOperatorType, FunctionChildRNodeOperation>
			{
				{ LookupOperatorType.IsEmpty, FunctionChildRNodeOperation.Empty },
				{ LookupOperatorType.IsNotEmpty, FunctionChildRNodeOperation.NotEmpty },
				{ LookupOperatorType.IsNull, FunctionChildRNodeOperation.Defined },
				{ LookupOperatorType.IsNotNull, FunctionChildRNodeOperation.NotDefined },
				{ LookupOperatorType.IsCurrentUser, FunctionChildRNodeOperation.CurrentUser },
				{ LookupOperatorType.IsNotCurrentUser, FunctionChildRNodeOperation.NotCurrentUser },
				{ LookupOperatorType.IsCurrentContact, FunctionChildRNodeOperation.CurrentContact },
				{ LookupOperatorType.IsNotCurrentContact, FunctionChildRNodeOperation.NotCurrentContact },
				{ LookupOperatorType.IsCurrentWebContact, FunctionChildRNodeOperation.CurrentWebContact }
			};

		private static IDictionary<FunctionChildRNodeOperation, string> s_FunctionOperationToString = new Dictionary<FunctionChildRNodeOperation, string>
			{
				{ FunctionChildRNodeOperation.Empty, EMPTY },
				{ FunctionChildRNodeOperation.NotEmpty, NOTEMPTY },
				{ FunctionChildRNodeOperation.Defined, DEFINED },
				{ FunctionChildRNodeOperation.NotDefined, NOTDEFINED },
				{ FunctionChildRNodeOperation.CurrentUser, CURRENTUSER },
				{ FunctionChildRNodeOperation.NotCurrentUser, NOTCURRENTUSER },
				{ FunctionChildRNodeOperation.CurrentContact, CURRENTCONTACT },
				{ FunctionChildRNodeOperation.NotCurrentContact, NOTCURRENTCONTACT },
				{ FunctionChildRNodeOperation.CurrentWebContact, CURRENTWEBCONTACT }
			};

		/// <summary>
		/// Only ConvertTo reads this table, and it has no reverse, so a ParameterOperator cannot be
		/// converted back.
		/// </summary>
		private static IDictionary<FunctionChildRNodeOperation, ParameterOperator> s_FunctionOperationToParameterOperator = new Dictionary<FunctionChildRNodeOperation, ParameterOperator>
			{
				{ FunctionChildRNodeOperation.Empty, ParameterOperator.IsEmpty },
				{ FunctionChildRNodeOperation.NotEmpty, ParameterOperator.IsNotEmpty },
				{ FunctionChildRNodeOperation.Defined, ParameterOperator.IsNull },
				{ FunctionChildRNodeOperation.NotDefined, ParameterOperator.IsNotNull },
				{ FunctionChildRNodeOperation.CurrentUser, ParameterOperator.IsCurrentUser },
				{ FunctionChildRNodeOperation.NotCurrentUser, ParameterOperator.IsNotCurrentUser },
				{ FunctionChildRNodeOperation.CurrentContact, ParameterOperator.IsCurrentContact },
				{ FunctionChildRNodeOperation.NotCurrentContact, ParameterOperator.IsNotCurrentContact },
				{ FunctionChildRNodeOperation.CurrentWebContact, ParameterOperator.IsCurrentContact }
			};

		private static IDictionary<FunctionChildRNodeOperation, LookupOperatorType> s_FunctionOperationToLookupOperator = new Dictionary<FunctionChildRNodeOperation, LookupOperatorType>
			{
				{ FunctionChildRNodeOperation.Empty, LookupOperatorType.IsEmpty },
				{ FunctionChildRNodeOperation.NotEmpty, LookupOperatorType.IsNotEmpty },
				{ FunctionChildRNodeOperation.Defined, LookupOperatorType.IsNull },
				{ FunctionChildRNodeOperation.NotDefined, LookupOperatorType.IsNotNull },
				{ FunctionChildRNodeOperation.CurrentUser, LookupOperatorType.IsCurrentUser },
				{ FunctionChildRNodeOperation.NotCurrentUser, LookupOperatorType.IsNotCurrentUser },
				{ FunctionChildRNodeOperation.CurrentContact, LookupOperatorType.IsCurrentContact },
				{ FunctionChildRNodeOperation.NotCurrentContact, LookupOperatorType.IsNotCurrentContact },
				{ FunctionChildRNodeOperation.CurrentWebContact, LookupOperatorType.IsCurrentWebContact }
			};

		/// <summary>
		/// Maps text to an interop operator in one step, giving for each string the same operator
		/// that chaining s_StringToFunctionOperation and s_FunctionOperationToLookupOperator would
		/// give.
		/// </summary>
		private static IDictionary<string, LookupOperatorType> s_StringToLookupOperator = new Dictionary<string, LookupOperatorType>
			{
				{ EMPTY, LookupOperatorType.IsEmpty },
				{ NOTEMPTY, LookupOperatorType.IsNotEmpty },
				{ DEFINED, LookupOperatorType.IsNull },
				{ NOTDEFINED, LookupOperatorType.IsNotNull },
				{ CURRENTUSER, LookupOperatorType.IsCurrentUser },
				{ NOTCURRENTUSER, LookupOperatorType.IsNotCurrentUser },
				{ CURRENTCONTACT, LookupOperatorType.IsCurrentContact },
				{ NOTCURRENTCONTACT, LookupOperatorType.IsNotCurrentContact },
				{ CURRENTWEBCONTACT, LookupOperatorType.IsCurrentWebContact }
			};

		/// <summary>
		/// Gives the text for an interop operator and is the inverse of s_StringToLookupOperator.
		/// </summary>
		private static IDictionary<LookupOperatorType, string> s_LookupOperatorToString = new Dictionary<LookupOperatorType, string>
			{
				{ LookupOperatorType.IsEmpty, EMPTY },
				{ LookupOperatorType.IsNotEmpty, NOTEMPTY },
				{ LookupOperatorType.IsNull, DEFINED },
				{ LookupOperatorType.IsNotNull, NOTDEFINED },
				{ LookupOperatorType.IsCurrentUser, CURRENTUSER },
				{ LookupOperatorType.IsNotCurrentUser, NOTCURRENTUSER },
				{ LookupOperatorType.IsCurrentContact, CURRENTCONTACT },
				{ LookupOperatorType.IsNotCurrentContact, NOTCURRENTCONTACT },
				{ LookupOperatorType.IsCurrentWebContact, CURRENTWEBCONTACT }
			};

		/// <summary>
		/// These constants are compile-time values, so the static tables above can use them even
		/// though they are declared earlier. The spaces are part of every key and of every string
		/// ConvertTo returns.
		/// </summary>
		private const string EMPTY = " Is Empty ";
		private const string NOTEMPTY = " Is Not Empty ";
		private const string DEFINED = " Is Defined ";
		private const string NOTDEFINED = " Is Not Defined ";

		private const string CURRENTUSER = " Is Current User ";
		private const string NOTCURRENTUSER = " Is Not Current User ";
		private const string CURRENTCONTACT = " Is Current Contact ";
		private const string NOTCURRENTCONTACT = " Is Not Current Contact ";
		private const string CURRENTWEBCONTACT = " Is Current Web Contact ";
	}
}
