/*
 * Defines the nodes of a formula expression: four arithmetic operators, integer, boolean and
 * timestamp literals, a unary minus, grouping parentheses and several date functions. Every node
 * works against a shared FormulaContext in postfix order, so the nodes for its operands have
 * already pushed their results. ToText pops rendered strings and pushes its own, DataEvaluate pops
 * FormulaOperand values and pushes exactly one result, and AugmentFormula combines
 * FormulaStackEntry items on the formula stack. Literal nodes write a uint node tag, while
 * operator and function nodes add a uint id after their base's output. UnaryPrefixOperatorNode and
 * FunctionNode read that id back and dispatch through FormulaNodeDelegates tables to the concrete
 * factory. In evaluation, null or DBNull input mostly yields DBNull, and runtime types that no
 * branch handles raise ArgumentException.
 */
using System;
using System.IO;
using Pivotal.Core;

namespace DordeLix.Pivotal.Engine.Types.Formulas 
{
  /// <summary>
  /// Binary addition node. Besides numbers, it concatenates strings, shifts a date or time by a
  /// number on either side, and clamps Choice results to a byte.
  /// </summary>
  internal class PlusOperatorNode : OperatorNode
  {
    internal PlusOperatorNode()
      : base()
    {
    }

    #region Static Methods
    /// <summary>
    /// Reads nothing because the node has no payload. The stream must already be past its operator
    /// id when this runs, as in the dispatch that UnaryPrefixOperatorNode.CreateNode performs for
    /// its own family.
    /// </summary>
    internal static FormulaNode CreateNode(BinaryReader reader)
    {
      return new PlusOperatorNode();
    }
    #endregion

    #region Virtual Method Overrides
    /// <summary>
    /// The base output goes first and the operator id last. Readers depend on that order, so
    /// swapping the two writes would make the stream unreadable.
    /// </summary>
    internal override void Write(BinaryWriter writer)
    {
      base.Write(writer);

      writer.Write((uint)FormulaOperatorType.Plus);
    }

    internal override void ToText(FormulaContext context)
    {
      // The right operand was pushed last, so it comes off first: with "a" then "b" on the stack
      // the result is "a + b". No brackets are added, so grouping in the text depends on
      // ParenthesesFunctionNode.
      string text2 = context.TextStack.Pop();
      string text1 = context.TextStack.Pop();

      context.TextStack.Push(text1 + " + " + text2);
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      //Get the two operands!
      FormulaOperand operand2 = context.ValueStack.Pop();
      // Pop order mirrors ToText, so operand2 is the right-hand side. Both children must already
      // have been evaluated and pushed, or the stack underflows.
      FormulaOperand operand1 = context.ValueStack.Pop();

      //Coerce the operands, if appropriate, and get the result type
      FormulaOperandType resultType = FormulaOperandCoercions.Coerce(FormulaOperatorType.Plus, operand1, operand2, context);

      // Coerce fixes the result type from the operator and both operands, and Promote then runs on
      // the same operand objects. The String, Int32 and plain Double branches below cast operand2
      // to operand1's runtime type, so they rely on these two calls having left both values of one
      // type.
      FormulaOperandCoercions.Promote(operand1, operand2, context);

      FormulaOperand operandResult = new FormulaOperand();

      //Handle ids as a special case
      if (operand1.OperandType == FormulaOperandType.Id && operand2.OperandType == FormulaOperandType.Id)
      {
        // Two Id operands always add to an empty string. This test looks only at OperandType and
        // runs before the null check, so even null Id values give an empty string rather than
        // DBNull.
        operandResult.Value = System.String.Empty;
      }
      else if ((operand1.Value == null || operand1.Value == System.DBNull.Value) || (operand2.Value == null || operand2.Value == System.DBNull.Value))
      {
        // Null or DBNull on either side makes the whole sum DBNull, so 5 + DBNull gives DBNull,
        // not 5.
        operandResult.Value = System.DBNull.Value;
      }
      else
      {
        // Dispatch is on the left operand's runtime type name compared against the
        // FormulaSystemDataTypeName constants. The left value alone decides which branch runs.
        string typeName = operand1.Value.GetType().FullName;

        switch (typeName)
        {
          case FormulaSystemDataTypeName.String:
            // Plain concatenation with no separator. "ab" + "cd" gives "abcd", and the right value
            // is cast to string without any conversion.
            operandResult.Value = (((System.String)operand1.Value) + ((System.String)operand2.Value));
            break;

          case FormulaSystemDataTypeName.DateTime:
            {
              DateTime dateTime1;

              // A Time operand moves by whole seconds, with the number rounded half away from zero
              // first. So 90.5 adds 91 seconds and -2.5 subtracts 3.
              if (operand1.OperandType == FormulaOperandType.Time)
              {
                System.DateTime tempDateTime = (System.DateTime)operand1.Value;
                dateTime1 = tempDateTime.AddSeconds((System.Math.Round((System.Double)operand2.Value, MidpointRounding.AwayFromZero)));
              }
              else
              {
                System.DateTime tempDateTime = (System.DateTime)operand1.Value;
                // Any other tag moves by fractional days. 1.5 adds 36 hours, and the fraction
                // survives until the result type is applied below.
                dateTime1 = tempDateTime.AddDays((System.Double)operand2.Value);
              }

              // The result type from Coerce decides the final shape. Types other than Date and
              // Time keep the raw shifted value.
              switch (resultType)
              {
                case FormulaOperandType.Date:
                  TimeSpan tempTimeSpan = dateTime1.TimeOfDay;
                  // A Date result is cut back to midnight whenever the sum carries a time of day.
                  // A midnight date plus 1.5 therefore lands on midnight of the next day, not at
                  // noon.
                  dateTime1 = tempTimeSpan.Ticks == 0L ? dateTime1 : new DateTime(dateTime1.Year, dateTime1.Month, dateTime1.Day);
                  break;

                case FormulaOperandType.Time:
                  // A Time result is kept only if it already falls on 1900-01-01 with zero
                  // milliseconds; otherwise it is rebuilt on that day from hour, minute and
                  // second. 23:59:30 plus 45 seconds rolls to the next day at 00:00:15 and is
                  // folded back to 1900-01-01 00:00:15, which wraps around midnight and drops any
                  // milliseconds.
                  dateTime1 = (dateTime1.Year == 1900 && dateTime1.Month == 1 && dateTime1.Day == 1 && dateTime1.Millisecond == 0) ? dateTime1 : new DateTime(1900, 1, 1, dateTime1.Hour, dateTime1.Minute, dateTime1.Second);
                  break;
              }

              operandResult.Value = dateTime1;
            }

            break;

          // This branch covers a number on the left. When the right side is a DateTime it mirrors
          // the DateTime branch with the roles swapped, so 2 + date equals date + 2.
          case FormulaSystemDataTypeName.Double:
            {
              DateTime dateTime2;

              if (operand2.Value.GetType() == typeof(System.DateTime))
              {
                if (operand2.OperandType == FormulaOperandType.Time)
                {
                  System.DateTime tempDateTime = (System.DateTime)operand2.Value;
                  // This uses the same whole-second rounding as the DateTime branch, but takes the
                  // seconds from operand1 because the number is on the left.
                  dateTime2 = tempDateTime.AddSeconds((System.Math.Round((System.Double)operand1.Value, MidpointRounding.AwayFromZero)));
                }
                else
                {
                  System.DateTime tempDateTime = (System.DateTime)operand2.Value;
                  dateTime2 = tempDateTime.AddDays((System.Double)operand1.Value);
                }

                // This applies the same Date truncation and Time folding as the DateTime branch.
                switch (resultType)
                {
                  case FormulaOperandType.Date:
                    TimeSpan tempTimeSpan = dateTime2.TimeOfDay;
                    dateTime2 = tempTimeSpan.Ticks == 0L ? dateTime2 : new DateTime(dateTime2.Year, dateTime2.Month, dateTime2.Day);
                    break;

                  case FormulaOperandType.Time:
                    dateTime2 = (dateTime2.Year == 1900 && dateTime2.Month == 1 && dateTime2.Day == 1 && dateTime2.Millisecond == 0) ? dateTime2 : new DateTime(1900, 1, 1, dateTime2.Hour, dateTime2.Minute, dateTime2.Second);
                    break;
                }

                operandResult.Value = dateTime2;
              }
              else
              {
                // Both values are numbers, so this is ordinary double addition with no rounding.
                operandResult.Value = ((System.Double)operand1.Value + (System.Double)operand2.Value);
              }
            }
            break;


          case FormulaSystemDataTypeName.Int32:
            {
              // A Choice result is limited to a byte. The int sum is clamped to 0..255 before the
              // cast, so 200 + 100 gives 255 and 3 + -5 gives 0, and the stored value is a Byte,
              // not an Int32.
              if (resultType == FormulaOperandType.Choice)
              {
                int tempInteger = (System.Int32)operand1.Value + (System.Int32)operand2.Value;

                operandResult.Value = (System.Byte)Math.Max(0, Math.Min(255, tempInteger));
              }
              else
              {
                operandResult.Value = ((System.Int32)operand1.Value + (System.Int32)operand2.Value);
              }
            }
            break;
          // Any type name that matches no case ends here. The message is formatted with the
          // invariant culture, the value's full type name and the operator symbol.
          default:throw new ArgumentException(System.String.Format(System.Globalization.CultureInfo.InvariantCulture, CoreResource.FormulaUnsupportedOperatorOperandType, operand1.Value.GetType().FullName, "+"));
        }
      }

      // The tag comes from Coerce, not from Value's runtime type. A Choice sum is tagged Choice
      // while holding a Byte, and DBNull or empty-string results still carry the coerced type.
      operandResult.OperandType = resultType;

      // One operand replaces the two popped ones, which keeps the stack balanced for the parent
      // node.
      context.ValueStack.Push(operandResult);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      // Formula-stack bookkeeping for binary operators goes through the shared base helper, keyed
      // by the operator type.
      base.BinaryOperatorTrackCopyHelper(context, FormulaOperatorType.Plus);
    }

    #endregion
  }

  /// <summary>
  /// Binary subtraction node. Unlike addition it has no Id or String case, and subtracting two
  /// DateTimes yields an int count rather than a DateTime.
  /// </summary>
  internal class MinusOperatorNode : OperatorNode
  {
    internal MinusOperatorNode()
      : base()
    {
    }

    #region Static Methods
    /// <summary>
    /// Reads nothing because the node has no payload after its operator id.
    /// </summary>
    internal static MinusOperatorNode CreateNode(BinaryReader reader)
    {
      return new MinusOperatorNode();
    }
    #endregion

    #region Virtual Method Overrides
    internal override void Write(BinaryWriter writer)
    {
      base.Write(writer);

      writer.Write((uint)FormulaOperatorType.Minus);
    }

    internal override void ToText(FormulaContext context)
    {
      // The right operand comes off first, so "a" then "b" on the stack render as "a - b".
      string text2 = context.TextStack.Pop();
      string text1 = context.TextStack.Pop();

      context.TextStack.Push(text1 + " - " + text2);
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      //Get the two operands!
      FormulaOperand operand2 = context.ValueStack.Pop();
      // operand2 is the subtrahend, popped first because it was pushed last.
      FormulaOperand operand1 = context.ValueStack.Pop();

      //Coerce the operands, if appropriate, and get the result type
      FormulaOperandType resultType = FormulaOperandCoercions.Coerce(FormulaOperatorType.Minus, operand1, operand2, context);

      // Coerce and Promote run in the same order as in addition. The Double and Int32 branches
      // cast operand2 to operand1's type and depend on that match.
      FormulaOperandCoercions.Promote(operand1, operand2, context);

      FormulaOperand operandResult = new FormulaOperand();

      // Either side null or DBNull gives DBNull. There is no Id special case here as there is in
      // addition.
      if ((operand1.Value == null || operand1.Value == System.DBNull.Value) || (operand2.Value == null || operand2.Value == System.DBNull.Value))
      {
        operandResult.Value = System.DBNull.Value;
      }
      else
      {
        // The left value's runtime type selects the branch.
        string typeName = operand1.Value.GetType().FullName;

        switch (typeName)
        {
          case FormulaSystemDataTypeName.DateTime:
            // DateTime minus DateTime returns a whole number, not a date. Only operand2's tag
            // picks the unit.
            if (operand2.Value.GetType() == typeof(System.DateTime))
            {
              if (operand2.OperandType == FormulaOperandType.Time)
              {
                // Gives the difference in seconds, truncated toward zero by the int cast. 10:00:30
                // minus 10:00:00.9 is 29.1 seconds, stored as 29.
                operandResult.Value = (int)((System.DateTime)operand1.Value).Subtract((System.DateTime)operand2.Value).TotalSeconds;
              }
              else
              {
                // Any other right-hand tag gives whole days, truncated toward zero. A gap of 1 day
                // 18 hours is 1.75 days and becomes 1, and -1.75 becomes -1.
                operandResult.Value = (int)((System.DateTime)operand1.Value).Subtract((System.DateTime)operand2.Value).TotalDays;
              }
            }
            else
            {
              DateTime dateTime;

              // DateTime minus a number reuses addition's rules with the number negated. A Time
              // loses rounded whole seconds, and since -2.5 is rounded away from zero, 2.5
              // subtracts 3 seconds. Any other tag loses fractional days.
              if (operand1.OperandType == FormulaOperandType.Time)
              {
                System.DateTime tempDateTime = (System.DateTime)operand1.Value;
                dateTime = tempDateTime.AddSeconds(Math.Round(-((System.Double)operand2.Value), MidpointRounding.AwayFromZero));
              }
              else
              {
                System.DateTime tempDateTime = (System.DateTime)operand1.Value;
                dateTime = tempDateTime.AddDays(-((Double)operand2.Value));
              }

              // The same normalization as in addition applies, so a Time result wraps backward.
              // 00:00:10 minus 30 seconds falls on the day before 1900-01-01 and is folded back to
              // 1900-01-01 23:59:40.
              switch (resultType)
              {
                case FormulaOperandType.Date:
                  TimeSpan tempTimeSpan = dateTime.TimeOfDay;
                  dateTime = tempTimeSpan.Ticks == 0L ? dateTime : new DateTime(dateTime.Year, dateTime.Month, dateTime.Day);
                  break;

                case FormulaOperandType.Time:
                  dateTime = (dateTime.Year == 1900 && dateTime.Month == 1 && dateTime.Day == 1 && dateTime.Millisecond == 0) ? dateTime : new DateTime(1900, 1, 1, dateTime.Hour, dateTime.Minute, dateTime.Second);
                  break;
              }


              operandResult.Value = dateTime;
            }
            break;

          case FormulaSystemDataTypeName.Double:
            // A number on the left is always plain double subtraction. There is no
            // number-minus-date case as in addition.
            operandResult.Value = ((System.Double)operand1.Value - (System.Double)operand2.Value);
            break;

          case FormulaSystemDataTypeName.Int32:
            // A Choice result is clamped to 0..255 and stored as a Byte, so 10 - 20 gives 0 and
            // 300 - 10 gives 255.
            if (resultType == FormulaOperandType.Choice)
            {
              int tempInteger = (System.Int32)operand1.Value - (System.Int32)operand2.Value;

              operandResult.Value = (System.Byte)Math.Max(0, Math.Min(255, tempInteger));
            }
            else
            {
              operandResult.Value = ((System.Int32)operand1.Value - (System.Int32)operand2.Value);
            }
            break;

           // Unsupported types are rejected with the "-" symbol in the message. Unary minus uses
           // the same symbol.
           default:throw new ArgumentException(System.String.Format(System.Globalization.CultureInfo.InvariantCulture,CoreResource.FormulaUnsupportedOperatorOperandType,operand1.Value.GetType().FullName,"-"));
        }
      }

      // A date difference holds an int, but its tag is whatever Coerce returned for the pair.
      operandResult.OperandType = resultType;

      context.ValueStack.Push(operandResult);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      base.BinaryOperatorTrackCopyHelper(context, FormulaOperatorType.Minus);
    }

    #endregion
  }

  /// <summary>
  /// Multiplication node. It accepts only Double or Int32 left values, with no date handling and no
  /// Choice clamping.
  /// </summary>
  internal class TimesOperatorNode : OperatorNode
  {
    internal TimesOperatorNode()
      : base()
    {
    }

    #region Static Methods
    internal static TimesOperatorNode CreateNode(BinaryReader reader)
    {
      return new TimesOperatorNode();
    }
    #endregion

    #region Virtual Method Overrides
    internal override void Write(BinaryWriter writer)
    {
      base.Write(writer);

      writer.Write((uint)FormulaOperatorType.Times);
    }

    internal override void ToText(FormulaContext context)
    {
      // The right operand pops first, so "a" then "b" render as "a * b".
      string text2 = context.TextStack.Pop();
      string text1 = context.TextStack.Pop();

      context.TextStack.Push(text1 + " * " + text2);
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      //Get the two operands!
      FormulaOperand operand2 = context.ValueStack.Pop();
      // Both operands must already be on the value stack, and operand2 is the right-hand factor.
      FormulaOperand operand1 = context.ValueStack.Pop();

      //Coerce the operands, if appropriate, and get the result type
      FormulaOperandType resultType = FormulaOperandCoercions.Coerce(FormulaOperatorType.Times, operand1, operand2, context);

      // Both branches below cast operand2 to operand1's type, so they rely on Coerce and Promote
      // having matched the two values.
      FormulaOperandCoercions.Promote(operand1, operand2, context);

      FormulaOperand operandResult = new FormulaOperand();

      // A DBNull on either side gives DBNull. DBNull is not treated as zero.
      if ((operand1.Value == null || operand1.Value == System.DBNull.Value) || (operand2.Value == null || operand2.Value == System.DBNull.Value))
      {
        operandResult.Value = System.DBNull.Value;
      }
      else
      {
        string typeName = operand1.Value.GetType().FullName;
        switch (typeName)
        {
          case FormulaSystemDataTypeName.Double:
            operandResult.Value = ((System.Double)operand1.Value * (System.Double)operand2.Value);
            break;

          case FormulaSystemDataTypeName.Int32:
            operandResult.Value = ((System.Int32)operand1.Value * (System.Int32)operand2.Value);
            break;

          default:
            // Any left type other than the Double and Int32 names is rejected with the "*" symbol.
            throw new ArgumentException(System.String.Format(System.Globalization.CultureInfo.InvariantCulture, CoreResource.FormulaUnsupportedOperatorOperandType, operand1.Value.GetType().FullName, "*"));
        }
      }

      // The tag comes from Coerce even when the value is DBNull.
      operandResult.OperandType = resultType;

      context.ValueStack.Push(operandResult);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      base.BinaryOperatorTrackCopyHelper(context, FormulaOperatorType.Times);
    }
    #endregion
  }

  /// <summary>
  /// Division node in which a zero divisor is not an error: the dividend comes back unchanged.
  /// </summary>
  internal class DivideOperatorNode : OperatorNode
  {
    internal DivideOperatorNode()
      : base()
    {
    }

    #region Static Methods
    internal static DivideOperatorNode CreateNode(BinaryReader reader)
    {
      return new DivideOperatorNode();
    }
    #endregion

    #region Virtual Method Overrides
    internal override void Write(BinaryWriter writer)
    {
      base.Write(writer);

      writer.Write((uint)FormulaOperatorType.Divide);
    }

    internal override void ToText(FormulaContext context)
    {
      // The divisor pops first, so "a" then "b" render as "a / b".
      string text2 = context.TextStack.Pop();
      string text1 = context.TextStack.Pop();

      context.TextStack.Push(text1 + " / " + text2);
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      //Get the two operands!
      FormulaOperand operand2 = context.ValueStack.Pop();
      // operand2 is the divisor and operand1 the dividend.
      FormulaOperand operand1 = context.ValueStack.Pop();

      //Coerce the operands, if appropriate, and get the result type
      FormulaOperandType resultType = FormulaOperandCoercions.Coerce(FormulaOperatorType.Divide, operand1, operand2, context);

      // The Double and Int32 branches cast the divisor to the dividend's type, relying on this
      // step.
      FormulaOperandCoercions.Promote(operand1, operand2, context);

      FormulaOperand operandResult = new FormulaOperand();

      // A DBNull divisor yields DBNull. It does not reach the zero-divisor rule below.
      if ((operand1.Value == null || operand1.Value == System.DBNull.Value) || (operand2.Value == null || operand2.Value == System.DBNull.Value))
      {
        operandResult.Value = System.DBNull.Value;
      }
      else
      {
        string typeName = operand1.Value.GetType().FullName;
        switch (typeName)
        {
          case FormulaSystemDataTypeName.Double:
            // A zero divisor returns the dividend instead of dividing, so 7.0 / 0.0 gives 7.0, not
            // infinity.
            if ((System.Double)operand2.Value != 0)
            {
              operandResult.Value = ((System.Double)operand1.Value / (System.Double)operand2.Value);
            }
            else
            {
              operandResult.Value = (System.Double)operand1.Value;
            }
            break;

          case FormulaSystemDataTypeName.Int32:
            if ((System.Int32)operand2.Value != 0)
            {
              // Int32 division truncates toward zero: 7 / 2 is 3 and -7 / 2 is -3. The result
              // stays an Int32.
              operandResult.Value = ((System.Int32)operand1.Value / (System.Int32)operand2.Value);
            }
            else
            {
              // A zero divisor again yields the dividend, so 7 / 0 gives 7 and no
              // DivideByZeroException is raised.
              operandResult.Value = (System.Int32)operand1.Value;
            }
            break;

          default:throw new ArgumentException(System.String.Format(System.Globalization.CultureInfo.InvariantCulture,CoreResource.FormulaUnsupportedOperatorOperandType,operand1.Value.GetType().FullName,"/"));
        }
      }

      // The tag comes from Coerce. A truncated Int32 quotient keeps its value whatever that tag
      // is.
      operandResult.OperandType = resultType;

      context.ValueStack.Push(operandResult);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      base.BinaryOperatorTrackCopyHelper(context, FormulaOperatorType.Divide);
    }
    #endregion
  }

  /// <summary>
  /// Integer literal leaf. It is serialized as the Integer node tag followed by a 4-byte signed
  /// int, and evaluates to an Integer operand.
  /// </summary>
  internal class IntegerNode : FormulaNode
  {
    internal IntegerNode()
      : base()
    {
    }

    #region Properties
    internal int Integer { get; set; }
    #endregion

    #region Static Methods
    internal static IntegerNode CreateNode(BinaryReader reader)
    {
      // Reads exactly the 4 bytes that Write emits after the tag. The tag itself is not read here,
      // so the caller must already have consumed it.
      int tempInteger = reader.ReadInt32();

      return new IntegerNode {Integer = tempInteger};
    }
    #endregion

    #region Virtual Method Overrides
    internal override void Write(BinaryWriter writer)
    {
      // The tag comes first, then the value. CreateNode reads only the value.
      writer.Write((uint)FormulaNodeType.Integer);

      writer.Write(Integer);
    }

    internal override void ToText(FormulaContext context)
    {
      // Uses the invariant culture, so -5 renders as "-5" whatever the thread culture.
      context.TextStack.Push(this.Integer.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      FormulaOperand operandInteger = new FormulaOperand();

      operandInteger.Value = Integer;
      operandInteger.OperandType = FormulaOperandType.Integer;

      context.ValueStack.Push(operandInteger);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      base.TrackCopyHelper(context, FormulaOperandType.Integer);
    }
    #endregion
  }

  /// <summary>
  /// Boolean literal leaf, stored on the wire as a 4-byte int.
  /// </summary>
  internal class BooleanNode : FormulaNode
  {
    internal BooleanNode()
      : base()
    {
    }

    #region Properties
    internal bool Boolean { get; set; }
    #endregion

    #region Static Methods
    internal static BooleanNode CreateNode(BinaryReader reader)
    {
      int tempInteger = reader.ReadInt32();

      // Any nonzero int reads as true, so 2 and -1 both load as true, while Write only produces 1
      // or 0.
      return new BooleanNode {Boolean = (tempInteger != 0)};
    }
    #endregion

    #region Virtual Method Overrides
    internal override void Write(BinaryWriter writer)
    {
      writer.Write((uint)FormulaNodeType.Boolean);

      writer.Write(Boolean ? 1 : 0);
    }

    internal override void ToText(FormulaContext context)
    {
      // Writes lowercase literals that do not depend on culture.
      context.TextStack.Push(this.Boolean ? "true" : "false");
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      FormulaOperand operandInteger = new FormulaOperand();

      operandInteger.Value = Boolean;
      operandInteger.OperandType = FormulaOperandType.Boolean;

      context.ValueStack.Push(operandInteger);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      base.TrackCopyHelper(context, FormulaOperandType.Boolean);
    }
    #endregion
  }

  /// <summary>
  /// Date-and-time literal leaf with a 16-byte payload after its tag.
  /// </summary>
  internal class TimestampNode : FormulaNode
  {
    internal TimestampNode()
      : base()
    {
    }

    #region Properties
    internal DateTime Timestamp { get; set; }
    #endregion

    #region Static Methods
    internal static TimestampNode CreateNode(BinaryReader reader)
    {
      // The layout is the year as Int16, then month, day, hour, minute and second as UInt16 each,
      // then the millisecond as UInt32. That is 2 + 5×2 + 4 = 16 bytes, in the same order Write
      // uses.
      var year = reader.ReadInt16();
      var month = (short)reader.ReadUInt16();
      var day = (short)reader.ReadUInt16();
      var hour = (short)reader.ReadUInt16();
      var minute = (short)reader.ReadUInt16();
      var second = (short)reader.ReadUInt16();
      var millisec = (int) reader.ReadUInt32();
      
      // The DateTime constructor validates every field, so a stored month of 13 or millisecond of
      // 1000 throws ArgumentOutOfRangeException here. The resulting Kind is Unspecified.
      return new TimestampNode {Timestamp = new DateTime(year, month, day, hour, minute, second, millisec)};
    }
    #endregion

    #region Virtual Method Overrides
    internal override void Write(BinaryWriter writer)
    {
      writer.Write((uint)FormulaNodeType.Timestamp);

      // Only whole fields down to the millisecond are written, so ticks below a millisecond are
      // lost in a write-and-read round trip.
      writer.Write((short)this.Timestamp.Year);
      writer.Write((ushort)this.Timestamp.Month);
      writer.Write((ushort)this.Timestamp.Day);
      writer.Write((ushort)this.Timestamp.Hour);
      writer.Write((ushort)this.Timestamp.Minute);
      writer.Write((ushort)this.Timestamp.Second);
      writer.Write((uint) this.Timestamp.Millisecond);
    }

    internal override void ToText(FormulaContext context)
    {
      // The text drops milliseconds and uses a 24-hour clock, so 14:20:30.500 renders as 14:20:30.
      // The text form does not preserve the full node.
      context.TextStack.Push(this.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      FormulaOperand operandTimestamp = new FormulaOperand();

      operandTimestamp.Value = Timestamp;
      // Tagged DateTime rather than Date or Time, so addition and subtraction shift it by
      // fractional days unless coercion changes the tag.
      operandTimestamp.OperandType = FormulaOperandType.DateTime;

      context.ValueStack.Push(operandTimestamp);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      base.TrackCopyHelper(context, FormulaOperandType.DateTime);
    }
    #endregion
  }

  /// <summary>
  /// Abstract base for prefix operators. It owns the UnaryPrefixOperator tag and the dispatch from
  /// operator id to a concrete node.
  /// </summary>
  internal abstract class UnaryPrefixOperatorNode : FormulaNode
  {
    #region Static Methods
    internal static UnaryPrefixOperatorNode CreateNode(BinaryReader reader)
    {
      // Reads the operator id that the subclass Write placed right after the tag.
      FormulaOperatorType operatorId = (FormulaOperatorType)reader.ReadUInt32();

      // The id indexes CreateOperator directly, and the factory receives the reader positioned
      // after the id. The cast throws InvalidCastException if that entry builds a node that is not
      // a unary prefix operator.
      return (UnaryPrefixOperatorNode)FormulaNodeDelegates.CreateOperator[(int)operatorId].Invoke(reader);
    }
    #endregion

    #region Virtual Method Overrides
    internal override void Write(BinaryWriter writer)
    {
      // Writes the UnaryPrefixOperator tag, whose reader is CreateNode above; subclasses must call
      // this first and then write their own operator id, matching the read order in CreateNode.
      writer.Write((uint)FormulaNodeType.UnaryPrefixOperator);
    }
    #endregion
  }

  /// <summary>
  /// Arithmetic negation of a single Double or Int32 operand.
  /// </summary>
  internal class UnaryMinusOperatorNode : UnaryPrefixOperatorNode
  {
    internal UnaryMinusOperatorNode()
      : base()
    {
    }

    #region Static Methods
    internal static UnaryMinusOperatorNode CreateNode(BinaryReader reader)
    {
      return new UnaryMinusOperatorNode();
    }
    #endregion

    #region Virtual Method Overrides
    internal override void Write(BinaryWriter writer)
    {
      // Writes the UnaryPrefixOperator tag and then the UnaryMinus id, the pair that
      // UnaryPrefixOperatorNode.CreateNode reads back.
      base.Write(writer);

      writer.Write((uint)FormulaOperatorType.UnaryMinus);
    }

    internal override void ToText(FormulaContext context)
    {
      string text1 = context.TextStack.Pop();

      // Adds a space after the sign, so "x" renders as "- x". No brackets are added, so a compound
      // operand needs a ParenthesesFunctionNode to keep its grouping in text.
      context.TextStack.Push("- " + text1);
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      //Get the operand!
      FormulaOperand operand1 = context.ValueStack.Pop();

      // Uses the single-operand Coerce overload. There is no Promote step because there is no
      // second value to match.
      FormulaOperandType resultFormulaType = FormulaOperandCoercions.Coerce(FormulaOperatorType.UnaryMinus, operand1, context);

      FormulaOperand operandResult = new FormulaOperand();

      // Null or DBNull stays DBNull.
      if (operand1.Value == null || operand1.Value == System.DBNull.Value)
      {
        operandResult.Value = System.DBNull.Value;
      }
      else
      {
        string typeName = operand1.Value.GetType().FullName;
        switch (typeName)
        {
          case FormulaSystemDataTypeName.Double:
            operandResult.Value = (-((System.Double)operand1.Value));
            break;

          case FormulaSystemDataTypeName.Int32:
            operandResult.Value = (-((System.Int32)operand1.Value));
            break;

          default:
            throw new ArgumentException(System.String.Format(System.Globalization.CultureInfo.InvariantCulture, CoreResource.FormulaUnsupportedOperatorOperandType, operand1.Value.GetType().FullName, "-"));
        }
      }

      // The tag is the coerced type, not the runtime type of the negated value.
      operandResult.OperandType = resultFormulaType;

      context.ValueStack.Push(operandResult);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      // Takes the entry built for the operand. The coercion lookup is keyed on the operator and
      // that entry's result type.
      FormulaStackEntry operandEntry = context.FormulaStack.Pop();

      UnaryOperandCoercion coercion = FormulaOperandCoercions.GetUnaryOperandCoercion(FormulaOperatorType.UnaryMinus, operandEntry.ResultType);

      //Higher-level FormulaNodes combine the FormulaNodes created by the FormulaNodes beneath them into a compound FormulaStackEntry
      FormulaStackEntry unaryMinusEntry = new FormulaStackEntry();

      // Operand nodes come first and this node last. That keeps postfix order, so the compound
      // entry can be replayed against the value stack.
      unaryMinusEntry.FormulaNodes.AddRange(operandEntry.FormulaNodes);

      unaryMinusEntry.FormulaNodes.Add(this);

      // The entry's result type is the coercion's result, which may differ from the operand's
      // type.
      unaryMinusEntry.ResultType = coercion.ResultType;

      context.FormulaStack.Push(unaryMinusEntry);
    }
    #endregion
  }

  /// <summary>
  /// Abstract base for functions. It owns the Function tag and maps a function id to its concrete
  /// factory.
  /// </summary>
  internal abstract class FunctionNode : FormulaNode
  {
    #region Static Methods
    internal static FormulaNode CreateNode(BinaryReader reader)
    {
      // Reads the function id that the subclass Write placed right after the Function tag.
      FormulaFunctionType functionId = (FormulaFunctionType)reader.ReadUInt32();

      // The id indexes CreateFunction directly. Unlike the prefix-operator dispatch, the result is
      // returned as a plain FormulaNode with no cast.
      return FormulaNodeDelegates.CreateFunction[(int)functionId].Invoke(reader);
    }
    #endregion

    #region Virtual Method Overrides
    internal override void Write(BinaryWriter writer)
    {
      // Subclasses call this first and then write their function id.
      writer.Write((uint)FormulaNodeType.Function);
    }
    #endregion
  }

  /// <summary>
  /// Grouping marker that changes only the text, not the value or the formula stack.
  /// </summary>
  internal class ParenthesesFunctionNode : FunctionNode
  {
    internal ParenthesesFunctionNode()
      : base()
    {
    }

    #region Static Methods
    internal static ParenthesesFunctionNode CreateNode(BinaryReader reader)
    {
      return new ParenthesesFunctionNode();
    }
    #endregion

    #region Virtual Method Overrides
    internal override void Write(BinaryWriter writer)
    {
      base.Write(writer);

      writer.Write((uint)FormulaFunctionType.Parentheses);
    }

    internal override void ToText(FormulaContext context)
    {
      string text = context.TextStack.Pop();

      // Wraps the already rendered inner text, so "a + b" becomes "(a + b)".
      context.TextStack.Push("(" + text + ")");
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      //Nothing to do. (current node already resides on value stack)
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      //Nothing to do. (current node already resides on formula stack)
    }
    #endregion
  }

  /// <summary>
  /// Zero-argument function that gives the current local date at midnight.
  /// </summary>
  internal class TodayFunctionNode : FunctionNode
  {
    internal TodayFunctionNode()
      : base()
    {
    }

    #region Static Methods
    internal static TodayFunctionNode CreateNode(BinaryReader reader)
    {
      return new TodayFunctionNode();
    }
    #endregion

    #region Virtual Method Overrides
    internal override void Write(BinaryWriter writer)
    {
      base.Write(writer);

      writer.Write((uint)FormulaFunctionType.Today);
    }

    internal override void ToText(FormulaContext context)
    {
      // Pushes a fixed string and pops nothing, because the function takes no arguments.
      context.TextStack.Push("Today()");
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      FormulaOperand operandDate = new FormulaOperand();

      DateTime now = DateTime.Now;
      // Rebuilds the value from year, month and day so the time part is zero. The clock is read at
      // each evaluation, so the value changes across midnight.
      operandDate.Value = new DateTime(now.Year, now.Month, now.Day);
      operandDate.OperandType = FormulaOperandType.Date;

      context.ValueStack.Push(operandDate);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      base.TrackCopyHelper(context, FormulaOperandType.Date);
    }
    #endregion
  }

  /// <summary>
  /// Zero-argument function that gives the current local date and time.
  /// </summary>
  internal class NowFunctionNode : FunctionNode
  {
    internal NowFunctionNode()
      : base()
    {
    }

    #region Static Methods
    internal static NowFunctionNode CreateNode(BinaryReader reader)
    {
      return new NowFunctionNode();
    }
    #endregion

    #region Virtual Method Overrides
    internal override void Write(BinaryWriter writer)
    {
      base.Write(writer);

      writer.Write((uint)FormulaFunctionType.Now);
    }

    internal override void ToText(FormulaContext context)
    {
      context.TextStack.Push("Now()");
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      FormulaOperand operandDateTime = new FormulaOperand();

      // Keeps the full time of day, read afresh at every evaluation, so two evaluations of one
      // formula can differ.
      operandDateTime.Value = DateTime.Now;
      operandDateTime.OperandType = FormulaOperandType.DateTime;

      context.ValueStack.Push(operandDateTime);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      base.TrackCopyHelper(context, FormulaOperandType.DateTime);
    }
    #endregion
  }

  /// <summary>
  /// Three-argument function that builds a date from month, day and year, taken in that argument
  /// order.
  /// </summary>
  internal class DateFunctionNode : FunctionNode
  {
    internal DateFunctionNode()
      : base()
    {
    }

    #region Static Methods
    internal static DateFunctionNode CreateNode(BinaryReader reader)
    {
      return new DateFunctionNode();
    }
    #endregion

    #region Virtual Method Overrides
    internal override void Write(BinaryWriter writer)
    {
      base.Write(writer);

      writer.Write((uint)FormulaFunctionType.Date);
    }

    internal override void ToText(FormulaContext context)
    {
      // Arguments pop in reverse, so m, d and y render as "Date(m,d,y)" with no spaces.
      string text3 = context.TextStack.Pop();
      string text2 = context.TextStack.Pop();
      string text1 = context.TextStack.Pop();

      context.TextStack.Push("Date(" + text1 + "," + text2 + "," + text3 + ")");
    }

    /// <summary>
    /// A shared calendar instance, used only for its two-digit year conversion.
    /// </summary>
    private static System.Globalization.GregorianCalendar s_calendar = new System.Globalization.GregorianCalendar();

    internal override void DataEvaluate(FormulaContext context)
    {
      //Get the three operands!
      FormulaOperand operand3 = context.ValueStack.Pop();
      FormulaOperand operand2 = context.ValueStack.Pop();
      // operand1 is the first argument (month) and operand3 the last (year).
      FormulaOperand operand1 = context.ValueStack.Pop();

      // Each argument is coerced to Integer on its own, and all three are attempted even if an
      // earlier one fails.
      bool monthOk = FormulaOperandCoercions.TryCoerce(operand1, FormulaOperandType.Integer, context);
      bool dayOk = FormulaOperandCoercions.TryCoerce(operand2, FormulaOperandType.Integer, context);
      bool yearOk = FormulaOperandCoercions.TryCoerce(operand3, FormulaOperandType.Integer, context);

      FormulaOperand resultOperand = new FormulaOperand();

      // Any failed coercion or DBNull argument yields DBNull rather than an error.
      if (monthOk && dayOk && yearOk && (operand1.Value != System.DBNull.Value) && (operand2.Value != System.DBNull.Value) && (operand3.Value != System.DBNull.Value))
      {
        int year = (Int32)operand3.Value;
        // Years of 100 and up are used as given. Smaller values go through ToFourDigitYear, which
        // maps a two-digit year into the calendar's TwoDigitYearMax window and throws
        // ArgumentOutOfRangeException for a negative year.
        year = year >= 100 ? year : s_calendar.ToFourDigitYear(year);
        // The DateTime constructor rejects impossible parts, so month 13 or day 31 in a 30-day
        // month throws ArgumentOutOfRangeException instead of giving DBNull.
        resultOperand.Value = new System.DateTime(year, (Int32)operand1.Value, (Int32)operand2.Value);
      }
      else
      {
        resultOperand.Value = System.DBNull.Value;
      }

      // Tagged Date even when the value is DBNull.
      resultOperand.OperandType = FormulaOperandType.Date;

      context.ValueStack.Push(resultOperand);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      base.TrackCopyHelper3(context, FormulaOperandType.Date);
    }
    #endregion
  }

  /// <summary>
  /// Day of month, from 1 to 31, of a DateTime argument.
  /// </summary>
  internal class DayFunctionNode : FunctionNode
  {
    internal DayFunctionNode()
      : base()
    {
    }

    #region Static Methods
    internal static DayFunctionNode CreateNode(BinaryReader reader)
    {
      return new DayFunctionNode();
    }
    #endregion

    #region Virtual Method Overrides
    internal override void Write(BinaryWriter writer)
    {
      base.Write(writer);

      writer.Write((uint)FormulaFunctionType.Day);
    }

    internal override void ToText(FormulaContext context)
    {
      string text = context.TextStack.Pop();

      // Renders as "Day(x)" around the argument's text.
      context.TextStack.Push("Day(" + text + ")");
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      //Get the operand
      FormulaOperand operand1 = context.ValueStack.Pop();

      FormulaOperand resultOperand = new FormulaOperand();

      // Anything that is not a DateTime, including DBNull and numbers, gives DBNull rather than an
      // error.
      if (operand1.Value == null || operand1.Value.GetType() != typeof(DateTime))
      {
        resultOperand.Value = System.DBNull.Value;
      }
      else
      {
        resultOperand.Value = ((DateTime)operand1.Value).Day;
      }

      // Tagged Integer even when the value is DBNull.
      resultOperand.OperandType = FormulaOperandType.Integer;

      context.ValueStack.Push(resultOperand);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      base.TrackCopyHelper1(context, FormulaOperandType.Integer);
    }
    #endregion
  }

  /// <summary>
  /// Month number, from 1 to 12, of a DateTime argument.
  /// </summary>
  internal class MonthFunctionNode : FunctionNode
  {
    internal MonthFunctionNode()
      : base()
    {
    }

    #region Static Methods
    internal static MonthFunctionNode CreateNode(BinaryReader reader)
    {
      return new MonthFunctionNode();
    }
    #endregion

    #region Virtual Method Overrides
    internal override void Write(BinaryWriter writer)
    {
      base.Write(writer);

      writer.Write((uint)FormulaFunctionType.Month);
    }

    internal override void ToText(FormulaContext context)
    {
      string text = context.TextStack.Pop();

      context.TextStack.Push("Month(" + text + ")");
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      //Get the operand
      FormulaOperand operand1 = context.ValueStack.Pop();

      FormulaOperand resultOperand = new FormulaOperand();

      // A non-DateTime argument gives DBNull, as in Day.
      if (operand1.Value == null || operand1.Value.GetType() != typeof(DateTime))
      {
        resultOperand.Value = System.DBNull.Value;
      }
      else
      {
        resultOperand.Value = ((DateTime)operand1.Value).Month;
      }

      resultOperand.OperandType = FormulaOperandType.Integer;

      context.ValueStack.Push(resultOperand);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      base.TrackCopyHelper1(context, FormulaOperandType.Integer);
    }
    #endregion
  }

  /// <summary>
  /// Full calendar year of a DateTime argument.
  /// </summary>
  internal class YearFunctionNode : FunctionNode
  {
    internal YearFunctionNode()
      : base()
    {
    }

    #region Static Methods
    internal static YearFunctionNode CreateNode(BinaryReader reader)
    {
      return new YearFunctionNode();
    }
    #endregion

    #region Virtual Method Overrides
    internal override void Write(BinaryWriter writer)
    {
      base.Write(writer);

      writer.Write((uint)FormulaFunctionType.Year);
    }

    internal override void ToText(FormulaContext context)
    {
      string text = context.TextStack.Pop();

      context.TextStack.Push("Year(" + text + ")");
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      //Get the operand
      FormulaOperand operand1 = context.ValueStack.Pop();

      FormulaOperand resultOperand = new FormulaOperand();

      // A non-DateTime argument gives DBNull, as in Day.
      if (operand1.Value == null || operand1.Value.GetType() != typeof(DateTime))
      {
        resultOperand.Value = System.DBNull.Value;
      }
      else
      {
        resultOperand.Value = ((DateTime)operand1.Value).Year;
      }

      resultOperand.OperandType = FormulaOperandType.Integer;

      context.ValueStack.Push(resultOperand);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      base.TrackCopyHelper1(context, FormulaOperandType.Integer);
    }
    #endregion
  }

  /// <summary>
  /// Weekday number of a DateTime argument, counted from Sunday as 1.
  /// </summary>
  internal class DayOfWeekFunctionNode : FunctionNode
  {
    internal DayOfWeekFunctionNode()
      : base()
    {
    }

    #region Static Methods
    internal static DayOfWeekFunctionNode CreateNode(BinaryReader reader)
    {
      return new DayOfWeekFunctionNode();
    }
    #endregion

    #region Virtual Method Overrides
    internal override void Write(BinaryWriter writer)
    {
      base.Write(writer);

      writer.Write((uint)FormulaFunctionType.DayOfWeek);
    }

    internal override void ToText(FormulaContext context)
    {
      string text = context.TextStack.Pop();

      context.TextStack.Push("DayOfWeek(" + text + ")");
    }

    internal override void DataEvaluate(FormulaContext context)
    {
      //Get the operand
      FormulaOperand operand1 = context.ValueStack.Pop();

      FormulaOperand resultOperand = new FormulaOperand();

      // A non-DateTime argument gives DBNull, as in Day.
      if (operand1.Value == null || operand1.Value.GetType() != typeof(DateTime))
      {
        resultOperand.Value = System.DBNull.Value;
      }
      else
      {
        // .NET numbers the days Sunday 0 through Saturday 6. Adding 1 gives Sunday 1 through
        // Saturday 7, so a Wednesday returns 4.
        resultOperand.Value = (int)((DateTime)operand1.Value).DayOfWeek + 1;
      }

      resultOperand.OperandType = FormulaOperandType.Integer;

      context.ValueStack.Push(resultOperand);
    }

    internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
    {
      base.TrackCopyHelper1(context, FormulaOperandType.Integer);
    }
    #endregion
  }
}
