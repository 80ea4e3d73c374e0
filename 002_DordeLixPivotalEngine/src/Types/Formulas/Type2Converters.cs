using System;
using System.Globalization;
using Pivotal.Core;

namespace DordeLix.Pivotal.Engine.Types.Formulas
{
	/// <summary>
	/// This abstract class acts as a base class for Type2Type conversion objects.
	/// </summary>
	internal abstract class Type2Type
	{
		/// <summary>
		/// When true, converters replace an empty value with the target type's default, such as an
		/// empty string, 0, 0.0 or false. Converters with no natural default leave it empty.
		/// </summary>
		private bool nonNull;

		internal abstract FormulaOperandType SourceType { get; }
		internal abstract FormulaOperandType TargetType { get; }

		/// <summary>
		/// Returns false when the value cannot be converted, leaving the operand unchanged. Throws
		/// from CheckOperandType when the operand does not fit SourceType. On success the operand's
		/// Value and OperandType are updated in place.
		/// </summary>
		internal abstract bool TryCoerce(FormulaOperand operand, FormulaContext context);

		protected Type2Type()
		{
			nonNull = false;
		}

		internal bool NonNull
		{
			get { return nonNull; }
			set { nonNull = value; }
		}

		/// <summary>
		/// Validates the operand before any conversion. Throws ArgumentException if the declared
		/// type is neither SourceType nor Combo standing in for Text, or if a non-empty value's
		/// runtime type does not match the declared type.
		/// </summary>
		protected void CheckOperandType(FormulaOperand operand)
		{
			#region Check the FormulaOperandType

			// A Combo operand is accepted where Text is expected because both carry a string
			// value, so text converters also take combo operands. Any other mismatch between the
			// operand's declared type and SourceType throws.
			if (operand.OperandType != SourceType)
				if (operand.OperandType == FormulaOperandType.Combo &&
					SourceType == FormulaOperandType.Text)
					;
				else
					throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
						CoreResource.FormulaUnexpectedOperandType,
						SourceType,
						operand.OperandType));

			#endregion

			#region Check the type of operand.Value against FormulaOperandType

			// Null and DBNull values skip the runtime type check, so every operand type may carry
			// an empty value. Converters must handle both forms of empty themselves.
			if (operand.Value != DBNull.Value && operand.Value != null)
			{
				Type expectedValueType;
				switch (operand.OperandType)
				{
					case FormulaOperandType.Text:
						expectedValueType = typeof(string);
						break;
					case FormulaOperandType.Memo:
						expectedValueType = typeof(string);
						break;
					case FormulaOperandType.Integer:
						expectedValueType = typeof(Int32);
						break;
					case FormulaOperandType.Id:
						expectedValueType = typeof(Id);
						break;
					case FormulaOperandType.Currency:
						expectedValueType = typeof(double);
						break;
					case FormulaOperandType.Double:
						expectedValueType = typeof(double);
						break;
					case FormulaOperandType.Boolean:
						expectedValueType = typeof(bool);
						break;
					case FormulaOperandType.Date:
						expectedValueType = typeof(DateTime);
						break;
					case FormulaOperandType.Time:
						expectedValueType = typeof(DateTime);
						break;
					case FormulaOperandType.DateTime:
						expectedValueType = typeof(DateTime);
						break;
					case FormulaOperandType.Choice:
						expectedValueType = typeof(byte);
						break;
					case FormulaOperandType.Combo:
						expectedValueType = typeof(string);
						break;
					case FormulaOperandType.Graphic:
						expectedValueType = typeof(byte[]);
						break;
					case FormulaOperandType.Binary:
						expectedValueType = typeof(byte[]);
						break;
					case FormulaOperandType.Logical:
						expectedValueType = typeof(bool);
						break;
					// A Null operand with a non-null value must hold DBNull.Value, but that case
					// is caught by the null check above, so in practice only null or DBNull
					// reaches here.
					case FormulaOperandType.Null:
						expectedValueType = typeof(DBNull);
						break;
					// An operand type not listed above throws here, even when the value is
					// empty-free and the declared type matched SourceType.
					default:
						throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
							CoreResource.FormulaUnsupportedOperandType, operand.OperandType));
				}

				// The value's runtime type must match exactly, not merely be assignable. A boxed
				// Int64 in an Integer operand, or a decimal in a Currency operand, throws here.
				if (operand.Value != null && operand.Value.GetType() != expectedValueType)
					throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
						CoreResource.FormulaUnexpectedOperandType,
						expectedValueType.FullName,
						operand.Value.GetType().FullName));
			}

			#endregion
		}
	}
	/// <summary>
	/// This class converts from type NULL to type text and coerces the operand to match.
	/// </summary>
	internal class Null2Text : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Null; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Text; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			// Without NonNull the value stays null or DBNull and only the declared type changes.
			if (NonNull)
				operand.Value = string.Empty;
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type NULL to type memo and coerces the operand to match.
	/// </summary>
	internal class Null2Memo : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Null; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Memo; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			// No default is substituted for memo, so the value stays empty even when NonNull is
			// set.
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type NULL to type NULL and coerces the operand to match.
	/// </summary>
	internal class Null2Null : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Null; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Null; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			return true;
		}
	}
	/// <summary>
	/// This class converts from type NULL to type integer and coerces the operand to match.
	/// </summary>
	internal class Null2Integer : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Null; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Integer; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			if (NonNull)
				operand.Value = (Int32)0;
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type NULL to type double and coerces the operand to match.
	/// </summary>
	internal class Null2Double : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Null; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Double; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			if (NonNull)
				operand.Value = (double)0;
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type NULL to type currency and coerces the operand to match.
	/// </summary>
	internal class Null2Currency : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Null; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Currency; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			if (NonNull)
				operand.Value = (double)0;
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type NULL to type boolean and coerces the operand to match.
	/// </summary>
	internal class Null2Boolean : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Null; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Boolean; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			if (NonNull)
				operand.Value = false;
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type NULL to type id and coerces the operand to match.
	/// </summary>
	internal class Null2Id : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Null; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Id; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			// Id, date, time, choice, combo, graphic and binary targets have no default here, so
			// NonNull has no effect for them.
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type NULL to type date and coerces the operand to match.
	/// </summary>
	internal class Null2Date : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Null; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Date; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type NULL to type time and coerces the operand to match.
	/// </summary>
	internal class Null2Time : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Null; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Time; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type NULL to type datetime and coerces the operand to match.
	/// </summary>
	internal class Null2DateTime : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Null; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.DateTime; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type NULL to type choice and coerces the operand to match.
	/// </summary>
	internal class Null2Choice : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Null; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Choice; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type NULL to type combo and coerces the operand to match.
	/// </summary>
	internal class Null2Combo : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Null; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Combo; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type NULL to type graphic and coerces the operand to match.
	/// </summary>
	internal class Null2Graphic : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Null; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Graphic; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type NULL to type binary and coerces the operand to match.
	/// </summary>
	internal class Null2Binary : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Null; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Binary; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type binary to type binary and coerces the operand to match.
	/// </summary>
	internal class Binary2Binary : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Binary; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Binary; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			return true;
		}
	}
	/// <summary>
	/// This class converts from type graphic to type graphic and coerces the operand to match.
	/// </summary>
	internal class Graphic2Graphic : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Graphic; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Graphic; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			return true;
		}
	}
	/// <summary>
	/// This class converts from type logical to type logical and coerces the operand to match.
	/// </summary>
	internal class Logical2Logical : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Logical; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Logical; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			return true;
		}
	}
	/// <summary>
	/// This class converts from type text to type text and coerces the operand to match.
	/// </summary>
	internal class Text2Text : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Text; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Text; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			// The declared type is not reassigned, so a Combo operand accepted through the Text
			// exception keeps its Combo type.
			if ((operand.Value == null) || (operand.Value == DBNull.Value))
			{
				if (NonNull)
					operand.Value = string.Empty;
			}

			return true;
		}
	}
	/// <summary>
	/// This class converts from type text to type memo and coerces the operand to match.
	/// </summary>
	internal class Text2Memo : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Text; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Memo; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type text to type integer and coerces the operand to match.
	/// </summary>
	internal class Text2Integer : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Text; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Integer; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			int o;

			CheckOperandType(operand);

			// We allow nulls to be coerced
			if ((operand.Value == null) || (operand.Value == DBNull.Value))
			{
				// The boxed value is an Int32, matching what CheckOperandType expects for Integer.
				if (NonNull)
					operand.Value = 0;
				operand.OperandType = TargetType;
				return true;
			}

			// NumberStyles.Number allows thousands separators and a decimal point, but
			// int.TryParse rejects any non-zero fraction. With an en-US culture "1,234" gives
			// 1234, while "12.5" fails. Overflow past Int32 also returns false.
			if (int.TryParse((string)operand.Value, NumberStyles.Number, context.UserProfile.CultureInfo, out o))
			{
				operand.Value = o;
				operand.OperandType = TargetType;
				return true;
			}

			// On a failed parse the operand keeps its text value and Text type, so the caller can
			// try another conversion.
			return false;
		}
	}
	/// <summary>
	/// This class converts from type text to type combo and coerces the operand to match.
	/// </summary>
	internal class Text2Combo : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Text; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Combo; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type memo to type memo and coerces the operand to match.
	/// </summary>
	internal class Memo2Memo : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Memo; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Memo; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			return true;
		}
	}
	/// <summary>
	/// This class converts from type memo to type text and coerces the operand to match.
	/// </summary>
	internal class Memo2Text : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Memo; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Text; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			if ((operand.Value == null) || (operand.Value == DBNull.Value))
			{
				if (NonNull)
					operand.Value = string.Empty;
			}
			// The string value passes through unchanged; only an empty value is replaced when
			// NonNull is set.
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type integer to type text and coerces the operand to match.
	/// </summary>
	internal class Integer2Text : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Integer; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Text; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			if ((operand.Value == null) || (operand.Value == DBNull.Value))
			{
				if (NonNull)
					operand.Value = string.Empty;
			}
			else
				operand.Value = ((Int32)operand.Value).ToString(context.UserProfile.CultureInfo);
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type id to type text and coerces the operand to match.
	/// </summary>
	internal class Id2Text : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Id; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Text; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			if ((operand.Value == null) || (operand.Value == DBNull.Value))
			{
				if (NonNull)
					operand.Value = string.Empty;
			}
			else
				operand.Value = ((Id)operand.Value).ToString("U");
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type currency to type text and coerces the operand to match.
	/// </summary>
	internal class Currency2Text : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Currency; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Text; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			if ((operand.Value == null) || (operand.Value == DBNull.Value))
			{
				if (NonNull)
					operand.Value = string.Empty;
			}
			else
			{
				// The culture's NumberFormatInfo is cloned because culture formats can be
				// read-only and shared, and the symbol must be removed without changing it for
				// others.
				NumberFormatInfo nfi = (NumberFormatInfo)
					context.UserProfile.CultureInfo.NumberFormat.
						Clone();
				nfi.CurrencySymbol = string.Empty;

				// "C" keeps the culture's grouping, decimals and negative pattern but with no
				// symbol. In en-US, -1234.5 gives "(1,234.50)".
				operand.Value = ((double)operand.Value).ToString("C", nfi);
			}
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type double to type text and coerces the operand to match.
	/// </summary>
	internal class Double2Text : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Double; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Text; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			if ((operand.Value == null) || (operand.Value == DBNull.Value))
			{
				if (NonNull)
					operand.Value = string.Empty;
			}
			else
				operand.Value = ((double)operand.Value).ToString("f", context.UserProfile.CultureInfo);
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type boolean to type text and coerces the operand to match.
	/// </summary>
	internal class Boolean2Text : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Boolean; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Text; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			if ((operand.Value == null) || (operand.Value == DBNull.Value))
			{
				if (NonNull)
					operand.Value = string.Empty;
			}
			else
				operand.Value = ((bool)operand.Value) ? "True" : "False";
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type date to type text and coerces the operand to match.
	/// </summary>
	internal class Date2Text : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Date; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Text; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			if ((operand.Value == null) || (operand.Value == DBNull.Value))
			{
				if (NonNull)
					operand.Value = string.Empty;
			}
			else
				operand.Value = ((DateTime)operand.Value).ToString("d", context.UserProfile.CultureInfo);
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type date to type datetime and coerces the operand to match.
	/// </summary>
	internal class Date2DateTime : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Date; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.DateTime; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			// The DateTime value is kept as is; any time part it carries is not cleared.
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type time to type text and coerces the operand to match.
	/// </summary>
	internal class Time2Text : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Time; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Text; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			if ((operand.Value == null) || (operand.Value == DBNull.Value))
			{
				if (NonNull)
					operand.Value = string.Empty;
			}
			else
				operand.Value = ((DateTime)operand.Value).ToString("T", context.UserProfile.CultureInfo);
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type datetime to type text and coerces the operand to match.
	/// </summary>
	internal class DateTime2Text : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.DateTime; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Text; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			if ((operand.Value == null) || (operand.Value == DBNull.Value))
			{
				if (NonNull)
					operand.Value = string.Empty;
			}
			else
				operand.Value = ((DateTime)operand.Value).ToString(context.UserProfile.CultureInfo);
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type choice to type text and coerces the operand to match.
	/// </summary>
	internal class Choice2Text : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Choice; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Text; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			if ((operand.Value == null) || (operand.Value == DBNull.Value))
			{
				if (NonNull)
					operand.Value = string.Empty;
			}
			else
				operand.Value = ((byte)operand.Value).ToString(context.UserProfile.CultureInfo);
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type combo to type text and coerces the operand to match.
	/// </summary>
	internal class Combo2Text : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Combo; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Text; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			if ((operand.Value == null) || (operand.Value == DBNull.Value))
			{
				if (NonNull)
					operand.Value = string.Empty;
			}
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type combo to type combo and coerces the operand to match.
	/// </summary>
	internal class Combo2Combo : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Combo; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Combo; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			return true;
		}
	}
	/// <summary>
	/// This class converts from type logical to type text and coerces the operand to match.
	/// </summary>
	internal class Logical2Text : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Logical; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Text; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			if ((operand.Value == null) || (operand.Value == DBNull.Value))
			{
				if (NonNull)
					operand.Value = string.Empty;
			}
			else
				operand.Value = ((bool)operand.Value) ? "True" : "False";
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type logical to type boolean and coerces the operand to match.
	/// </summary>
	internal class Logical2Boolean : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Logical; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Boolean; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			if ((operand.Value == null) || (operand.Value == DBNull.Value))
			{
				// The boolean value carries over unchanged because Logical and Boolean both hold
				// bool.
				if (NonNull)
					operand.Value = false;
			}
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type integer to type integer and coerces the operand to match.
	/// </summary>
	internal class Integer2Integer : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Integer; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Integer; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			// This does not change the type; it only substitutes 0 for an empty value when NonNull
			// is set.
			if ((operand.Value == null) || (operand.Value == DBNull.Value))
			{
				if (NonNull)
					operand.Value = 0;
			}

			return true;
		}
	}
	/// <summary>
	/// This class converts from type boolean to type boolean and coerces the operand to match.
	/// </summary>
	internal class Boolean2Boolean : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Boolean; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Boolean; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			if ((operand.Value == null) || (operand.Value == DBNull.Value))
			{
				if (NonNull)
					operand.Value = false;
			}

			return true;
		}
	}
	/// <summary>
	/// This class converts from type currency to type currency and coerces the operand to match.
	/// </summary>
	internal class Currency2Currency : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Currency; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Currency; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			if ((operand.Value == null) || (operand.Value == DBNull.Value))
			{
				if (NonNull)
					operand.Value = (double)0;
			}

			return true;
		}
	}
	/// <summary>
	/// This class converts from type currency to type double and coerces the operand to match.
	/// </summary>
	internal class Currency2Double : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Currency; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Double; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			if ((operand.Value == null) || (operand.Value == DBNull.Value))
			{
				if (NonNull)
					operand.Value = (double)0;
			}
			// Currency and Double both hold a double, so only the declared type changes.
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type double to type double and coerces the operand to match.
	/// </summary>
	internal class Double2Double : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Double; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Double; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			if ((operand.Value == null) || (operand.Value == DBNull.Value))
			{
				if (NonNull)
					operand.Value = (double)0;
			}

			return true;
		}
	}
	/// <summary>
	/// This class converts from type double to type integer and coerces the operand to match.
	/// </summary>
	internal class Double2Integer : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Double; } }

		internal override FormulaOperandType TargetType { get { return FormulaOperandType.Integer; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			if ((operand.Value == null) || (operand.Value == DBNull.Value))
			{
				if (NonNull)
					operand.Value = 0;
			}
			else
				operand.Value = (int)(double)operand.Value;
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type double to type currency and coerces the operand to match.
	/// </summary>
	internal class Double2Currency : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Double; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Currency; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			if ((operand.Value == null) || (operand.Value == DBNull.Value))
			{
				if (NonNull)
					operand.Value = (double)0;
			}
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type double to type time and coerces the operand to match.
	/// </summary>
	internal class Double2Time : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Double; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Time; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			// Null and DBNull values are left empty. The number is read as
			// seconds past 1 Jan 1900, so 3723.0 becomes 01:02:03 on 1900-01-01.
			if (operand.Value != DBNull.Value && operand.Value != null)
				operand.Value = new DateTime(1900,1,1).AddSeconds((double)operand.Value);
			operand.OperandType = TargetType;

			return true;
		}
	}
	/// <summary>
	/// This class converts from type date to type date and coerces the operand to match.
	/// </summary>
	internal class Date2Date : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Date; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Date; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			return true;
		}
	}
	/// <summary>
	/// This class converts from type time to type time and coerces the operand to match.
	/// </summary>
	internal class Time2Time : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.Time; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Time; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			return true;
		}
	}
	/// <summary>
	/// This class converts from type datetime to type datetime and coerces the operand to match.
	/// </summary>
	internal class DateTime2DateTime : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.DateTime; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.DateTime; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			return true;
		}
	}
	/// <summary>
	/// This class converts from type datetime to type date and coerces the operand to match.
	/// </summary>
	internal class DateTime2Date : Type2Type
	{
		internal override FormulaOperandType SourceType
		{ get { return FormulaOperandType.DateTime; } }

		internal override FormulaOperandType TargetType
		{ get { return FormulaOperandType.Date; } }

		internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
		{
			CheckOperandType(operand);

			// Null and DBNull values are left empty. The time of day is
			// dropped, so 2024-03-05 14:30 becomes 2024-03-05 00:00 with DateTimeKind left
			// Unspecified.
			if (operand.Value != DBNull.Value && operand.Value != null)
			{
				DateTime dt = (DateTime)operand.Value;
				operand.Value = new DateTime(dt.Year, dt.Month, dt.Day);
			}
			operand.OperandType = TargetType;

			return true;
		}
	}
}
