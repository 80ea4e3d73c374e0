/*
 * Defines one-way coercions of formula operand values. Each class names a source and a target
 * FormulaOperandType, and its TryCoerce rewrites operand.Value, and usually operand.OperandType,
 * in place. All but Memo2Choice first call the inherited CheckOperandType; most then treat null
 * and DBNull as empty and put in a typed zero only when the inherited NonNull flag is set. Numeric
 * conversions unbox to the exact CLR type they expect, choice values are bytes clamped to 0..255,
 * and time values are anchored on 1900-01-01. The logical conversions go through
 * FormulaOperand.TryChangeValueType and fall back to false, while Text2Choice is the only one that
 * can return false.
 */
using System;
using System.Globalization;
using DordeLix.Pivotal.Engine.Types.Formulas;
using System.Linq;

namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    #region Choice to Choice Conversion

    /// <summary>
    /// Keeps a choice value as a choice, so only the empty case can change anything.
    /// </summary>
    internal class Choice2Choice : Type2Type
    {
        internal override FormulaOperandType SourceType
        {
            get
            {
                return FormulaOperandType.Choice;
            }
        }

        internal override FormulaOperandType TargetType
        {
            get
            {
                return FormulaOperandType.Choice;
            }
        }

        internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
        {
            CheckOperandType(operand);

            // With NonNull set, a null or DBNull choice becomes byte 0; any other value is left
            // untouched, and OperandType is never assigned because source and target are both
            // Choice.
            if ((operand.Value == null) || (operand.Value == DBNull.Value))
            {
                //  Null value...
                if (this.NonNull == true)
                    operand.Value = Convert.ToByte(0);
            }

            return true;
        }
    }
    #endregion

    #region Choice to Integer Conversion

    internal class Choice2Integer : Type2Type
    {
        internal override FormulaOperandType SourceType
        {
            get
            {
                return FormulaOperandType.Choice;
            }
        }

        internal override FormulaOperandType TargetType
        {
            get
            {
                return FormulaOperandType.Integer;
            }
        }

        internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
        {
            CheckOperandType(operand);

            if ((operand.Value == null) || (operand.Value == DBNull.Value))
            {
                //  Null value...
                if (this.NonNull == true)
                    operand.Value = 0;
            }
            else
            {
                // The boxed value must be a byte, because unboxing it straight to int would throw
                // InvalidCastException; hence the double cast. Example: byte 3 becomes int 3.
                operand.Value = (int)(byte)operand.Value;
            }

            // Retagged after the value changes, even when a null value stays null because NonNull
            // is off.
            operand.OperandType = this.TargetType;

            return true;
        }
    }
    #endregion

    #region Id to Id Conversion

    internal class Id2Id : Type2Type
    {
        internal override FormulaOperandType SourceType
        {
            get
            {
                return FormulaOperandType.Id;
            }
        }

        internal override FormulaOperandType TargetType
        {
            get
            {
                return FormulaOperandType.Id;
            }
        }

        /// <summary>
        /// Beyond CheckOperandType nothing changes: the value and the type are returned as given.
        /// </summary>
        internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
        {
            CheckOperandType(operand);

            //  There is no special processing required; convert value to target type.
            return true;
        }
    }
    #endregion

    #region Integer to Double Conversion

    internal class Integer2Double : Type2Type
    {
        internal override FormulaOperandType SourceType
        {
            get
            {
                return FormulaOperandType.Integer;
            }
        }

        internal override FormulaOperandType TargetType
        {
            get
            {
                return FormulaOperandType.Double;
            }
        }

        internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
        {
            CheckOperandType(operand);

            if ((operand.Value == null) || (operand.Value == DBNull.Value))
            {
                //  Null value...
                if (this.NonNull == true)
                    operand.Value = (double)0.0;
            }
            else
            {
                // The value must be a boxed int, and a boxed long or short fails to unbox.
                // Example: 7 becomes 7.0.
                operand.Value = (double)(int)operand.Value;
            }

            operand.OperandType = this.TargetType;

            return true;
        }
    }
    #endregion

    #region Integer to Currency Conversion

    /// <summary>
    /// The currency result is stored as a double, the same as in Integer2Double; only the
    /// OperandType tag differs.
    /// </summary>
    internal class Integer2Currency : Type2Type
    {
        internal override FormulaOperandType SourceType
        {
            get
            {
                return FormulaOperandType.Integer;
            }
        }

        internal override FormulaOperandType TargetType
        {
            get
            {
                return FormulaOperandType.Currency;
            }
        }

        internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
        {
            CheckOperandType(operand);

            if ((operand.Value == null) || (operand.Value == DBNull.Value))
            {
                //  Null value...
                if (this.NonNull == true)
                    operand.Value = (double)0.0;
            }
            else
            {
                // Example: 125 becomes 125.0, tagged Currency below.
                operand.Value = (double)(int)operand.Value;
            }

            operand.OperandType = this.TargetType;

            return true;
        }
    }
    #endregion

    #region Integer to Time Conversion

    /// <summary>
    /// Null and DBNull are skipped, and NonNull is not consulted, so empty values are never defaulted.
    /// </summary>
    internal class Integer2Time : Type2Type
    {
        internal override FormulaOperandType SourceType
        {
            get
            {
                return FormulaOperandType.Integer;
            }
        }

        internal override FormulaOperandType TargetType
        {
            get
            {
                return FormulaOperandType.Time;
            }
        }

        /// <summary>
        /// Example: 3661 seconds gives 1900-01-01 01:01:01, and a negative count lands before the
        /// anchor, so -1 gives 1899-12-31 23:59:59.
        /// </summary>
        internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
        {
            CheckOperandType(operand);

            // Null and DBNull values are both skipped, so the cast to int below only sees a value.
            if ((operand.Value != null) && (operand.Value != DBNull.Value))
            {
                //  The source datetime value is relative number of seconds from a given "zero" time point.
                operand.Value = new DateTime(1900, 1, 1).AddSeconds((int)operand.Value);
            }

            // The tag switches to Time even when the value stayed null, so an empty integer
            // becomes an empty Time.
            operand.OperandType = this.TargetType;

            return true;
        }
    }
    #endregion

    #region Integer to Choice Conversion

    internal class Integer2Choice : Type2Type
    {
        internal override FormulaOperandType SourceType
        {
            get
            {
                return FormulaOperandType.Integer;
            }
        }

        internal override FormulaOperandType TargetType
        {
            get
            {
                return FormulaOperandType.Choice;
            }
        }

        /// <summary>
        /// Example: 300 becomes byte 255 and -5 becomes byte 0. Clamping first keeps Convert.ToByte
        /// from throwing OverflowException on values outside a byte.
        /// </summary>
        internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
        {
            CheckOperandType(operand);

            if ((operand.Value == null) || (operand.Value == DBNull.Value))
            {
                //  Null value...
                if (this.NonNull == true)
                    operand.Value = Convert.ToByte(0);
            }
            else
            {
                //  Coerce the integer value to a byte data type constrained to the range 0..255
                operand.Value = Convert.ToByte(Math.Max(0, Math.Min(255, (int)operand.Value)));
            }

            // The tag switches to Choice for the empty case too, whether or not a default byte was
            // put in.
            operand.OperandType = this.TargetType;

            return true;
        }
    }
    #endregion

    #region DateTime to Time Conversion

    internal class DateTime2Time : Type2Type
    {
        internal override FormulaOperandType SourceType
        {
            get
            {
                return FormulaOperandType.DateTime;
            }
        }

        internal override FormulaOperandType TargetType
        {
            get
            {
                return FormulaOperandType.Time;
            }
        }

        internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
        {
            CheckOperandType(operand);

            if ((operand.Value != null) && (operand.Value != DBNull.Value))
            {
                // The value must be a boxed DateTime, or the unboxing throws InvalidCastException.
                DateTime temp = (DateTime)operand.Value;

                // The date part is dropped and the time of day, to the millisecond, moves onto
                // 1900-01-01, the same anchor Integer2Time uses. Example: any day at 14:30:05.250
                // becomes 1900-01-01 14:30:05.250; ticks below a millisecond are lost.
                operand.Value  = new DateTime(1900, 1, 1,
                                              temp.Hour, temp.Minute, temp.Second, temp.Millisecond);
            }

            // The tag switches to Time even when the value is null or DBNull.
            operand.OperandType = this.TargetType;

            return true;
        }
    }
    #endregion

    #region Memo to Choice Conversion

    internal class Memo2Choice : Type2Type
    {
        internal override FormulaOperandType SourceType
        {
            get
            {
                return FormulaOperandType.Memo;
            }
        }

        internal override FormulaOperandType TargetType
        {
            get
            {
                return FormulaOperandType.Choice;
            }
        }

        /// <summary>
        /// CheckOperandType is not called, so every call throws whatever the operand holds.
        /// </summary>
        internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
        {
            //  We shouldn't be here.  Coercion to the String data type is controlled by the platform.  Unlike more strongly
            //  typed languages, string values can be treated like most any other simple data type.  Whether to coerce an
            //  operand to a string is easily determined by examining the "Type" of the operand - if we're here, some data
            //  or logic error has occurred!

            throw new System.NotSupportedException();
        }
    }
    #endregion


    #region Text to Choice Conversion

    /// <summary>
    /// Text holding a whole number becomes a choice index clamped to 0..255, as Integer2Choice does.
    /// </summary>
    internal class Text2Choice : Type2Type
    {
        internal override FormulaOperandType SourceType
        {
            get
            {
                return FormulaOperandType.Text;
            }
        }

        internal override FormulaOperandType TargetType
        {
            get
            {
                return FormulaOperandType.Choice;
            }
        }

        internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
        {
            CheckOperandType(operand);

            // Holds the parsed number only when TryParse succeeds.
            int index;
            // Null text is handled as in the other choice conversions: byte 0 with NonNull,
            // otherwise left empty but still retagged as Choice below. Any non-null value must be
            // a string, or the cast in the parse throws InvalidCastException.
            if ((operand.Value == null) || (operand.Value == DBNull.Value))
            {
                if (this.NonNull == true)
                    operand.Value = Convert.ToByte(0);
            }
            else if (int.TryParse((string)operand.Value, NumberStyles.Integer, context.UserProfile.CultureInfo, out index))
            {
                // Parsing uses the user's culture with NumberStyles.Integer, so surrounding
                // whitespace and a leading sign are accepted. Example: " 42 " gives 42, "300"
                // gives 255 and "-7" gives 0; text beyond the int range fails to parse and takes
                // the false branch.
                operand.Value = Convert.ToByte(Math.Max(0, Math.Min(255, index)));
            }
            else
            {
                // Text that is no number keeps its value and type, so the caller can try another conversion.
                return false;
            }

            // Reached only after a null or a successful parse, so a false return never retags the
            // operand.
            operand.OperandType = this.TargetType;

            return true;
        }
    }
    #endregion

    #region Integer to Logical Conversion

    internal class Integer2Logical : Type2Type
    {
        internal override FormulaOperandType SourceType
        {
            get
            {
                return FormulaOperandType.Integer;
            }
        }

        internal override FormulaOperandType TargetType
        {
            get
            {
                return FormulaOperandType.Logical;
            }
        }

        /// <summary>
        /// Any value that TryChangeValueType cannot turn into a Boolean becomes false, so this
        /// coercion never reports failure.
        /// </summary>
        internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
        {
            CheckOperandType(operand);

            object o;
            // The user's culture is read through context.UserProfile, so a null context or a null
            // profile ends in NullReferenceException before any conversion.
            if (FormulaOperand.TryChangeValueType(operand.Value, typeof(Boolean), context.UserProfile.CultureInfo, out o))
            {
                operand.Value = (bool)o;
            }
            else
            {
                // The fallback is false rather than null, so after this method the value is always
                // a bool.
                operand.Value = false;
            }

            operand.OperandType = this.TargetType;

            return true;
        }
    }
    #endregion

    #region Currency to Logical Conversion

    /// <summary>
    /// Same steps as Integer2Logical; only the source tag differs, and a failed conversion still
    /// yields false.
    /// </summary>
    internal class Currency2Logical : Type2Type
    {
        internal override FormulaOperandType SourceType
        {
            get
            {
                return FormulaOperandType.Currency;
            }
        }

        internal override FormulaOperandType TargetType
        {
            get
            {
                return FormulaOperandType.Logical;
            }
        }

        internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
        {
            CheckOperandType(operand);

            object o;
            if (FormulaOperand.TryChangeValueType(operand.Value, typeof(Boolean), context.UserProfile.CultureInfo, out o))
            {
                operand.Value = (bool)o;
            }
            else
            {
                operand.Value = false;
            }

            operand.OperandType = this.TargetType;

            return true;
        }
    }
    #endregion


    #region Double to Logical Conversion

    /// <summary>
    /// Same steps as Integer2Logical, applied to a Double source.
    /// </summary>
    internal class Double2Logical : Type2Type
    {
        internal override FormulaOperandType SourceType
        {
            get
            {
                return FormulaOperandType.Double;
            }
        }

        internal override FormulaOperandType TargetType
        {
            get
            {
                return FormulaOperandType.Logical;
            }
        }

        internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
        {
            CheckOperandType(operand);

            object o;
            if (FormulaOperand.TryChangeValueType(operand.Value, typeof(Boolean), context.UserProfile.CultureInfo, out o))
            {
                operand.Value = (bool)o;
            }
            else
            {
                operand.Value = false;
            }

            operand.OperandType = this.TargetType;

            return true;
        }
    }
    #endregion

    #region Boolean to Logical Conversion

    /// <summary>
    /// Even a Boolean source goes through TryChangeValueType; the main change is the Logical tag,
    /// and an unconvertible value still ends as false.
    /// </summary>
    internal class Boolean2Logical : Type2Type
    {
        internal override FormulaOperandType SourceType
        {
            get
            {
                return FormulaOperandType.Boolean;
            }
        }

        internal override FormulaOperandType TargetType
        {
            get
            {
                return FormulaOperandType.Logical;
            }
        }

        internal override bool TryCoerce(FormulaOperand operand, FormulaContext context)
        {
            CheckOperandType(operand);

            object o;
            if (FormulaOperand.TryChangeValueType(operand.Value, typeof(Boolean), context.UserProfile.CultureInfo, out o))
            {
                operand.Value = (bool)o;
            }
            else
            {
                operand.Value = false;
            }

            operand.OperandType = this.TargetType;

            return true;
        }
    }
    #endregion

}
