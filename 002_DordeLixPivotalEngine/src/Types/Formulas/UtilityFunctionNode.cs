/*
 * Formula nodes for time and working-day functions. Time builds a time value, Hour, Minute and
 * Second read fields from a DateTime, and WorkingDays and AddWorkingDays count or step over
 * Monday-to-Friday days. Each node pops its arguments in reverse from the context's value stack
 * and pushes one result with a fixed operand type, giving DBNull when an argument has the wrong
 * runtime type. The two working-day nodes share one day-counting formula, measured from a fixed
 * reference date that is a Monday, and treat only Saturdays and Sundays as non-working days.
 */
using System;
using System.IO;

namespace DordeLix.Pivotal.Engine.Types.Formulas
{
  /// <summary>
  ///	Time( Hour, Minute, Second )
  /// </summary>
  internal class TimeFunctionNode : FunctionNode
  {
    internal TimeFunctionNode() { }
    internal static TimeFunctionNode CreateNode( BinaryReader reader )
    {
      return new TimeFunctionNode();
    }
    internal override void Write( BinaryWriter writer )
    {
      base.Write( writer );
      writer.Write( ( uint )FormulaFunctionType.Time );
    }
    //---------------------------------------------------------------------
    //
    internal override void ToText( FormulaContext context )
    {
      // The second text is popped first and the hour text last, so they can be rejoined in source
      // order.
      string fun3 = context.TextStack.Pop();
      string fun2 = context.TextStack.Pop();
      string fun = context.TextStack.Pop();
      context.TextStack.Push( "Time(" + fun + "," + fun2 + "," + fun3 + ")" );
    }
    //---------------------------------------------------------------------
    //
    internal override void DataEvaluate( FormulaContext context )
    {
      // The values are popped as second, minute, hour, the reverse of how they were pushed.
      FormulaOperand operand3 = context.ValueStack.Pop();
      FormulaOperand operand2 = context.ValueStack.Pop();
      FormulaOperand operand = context.ValueStack.Pop();
      // Hour, minute and second are each coerced to Integer. A failed coercion or a DBNull value
      // gives DBNull.
      bool coerceOk = FormulaOperandCoercions.TryCoerce( operand, FormulaOperandType.Integer, context );
      bool coerce2Ok = FormulaOperandCoercions.TryCoerce( operand2, FormulaOperandType.Integer, context );
      bool coerce3Ok = FormulaOperandCoercions.TryCoerce( operand3, FormulaOperandType.Integer, context );
      FormulaOperand result = new FormulaOperand();
      if ( !coerceOk || !coerce2Ok || !coerce3Ok ||
           operand.Value == DBNull.Value || operand2.Value == DBNull.Value || operand3.Value == DBNull.Value )
      {
        result.Value = DBNull.Value;
      }
      else
      {
        // The time is placed on a fixed date, so only the time fields carry meaning. The DateTime
        // constructor throws ArgumentOutOfRangeException for an hour outside 0 to 23, or a minute
        // or second outside 0 to 59, so Time(25, 0, 0) fails instead of rolling over.
        result.Value = new DateTime( 1900, 1, 1, ( int )operand.Value, ( int )operand2.Value, ( int )operand3.Value );
      }
      result.OperandType = FormulaOperandType.Time;
      context.ValueStack.Push( result );
    }
    //---------------------------------------------------------------------
    //
    internal override void AugmentFormula( FormulaContext context,
                                           FormulaTracker formulaTracker,
                                           string dataTableName,
                                           FormulaColumn formulaColumn,
                                           bool isLastNode )
    {
      // The three-argument helper is given Time as the result type.
      TrackCopyHelper3( context, FormulaOperandType.Time );
    }
  } // end class TimeFunctionNode 
  //-----------------------------------------------------------------------
  //
  /// <summary>
  ///	Hour( Time|DateTime )
  /// </summary>
  internal class HourFunctionNode : FunctionNode
  {
    internal HourFunctionNode() { }
    internal static HourFunctionNode CreateNode( BinaryReader reader )
    {
      return new HourFunctionNode();
    }
    internal override void Write( BinaryWriter writer )
    {
      base.Write( writer );
      writer.Write( ( uint )FormulaFunctionType.Hour );
    }
    //---------------------------------------------------------------------
    //
    internal override void ToText( FormulaContext context )
    {
      string fun = context.TextStack.Pop();
      context.TextStack.Push( "Hour(" + fun + ")" );
    }
    //---------------------------------------------------------------------
    //
    internal override void DataEvaluate( FormulaContext context )
    {
      FormulaOperand operand1 = context.ValueStack.Pop();
      FormulaOperand result = new FormulaOperand();
      // Only a DateTime value is accepted. A time string or a number is not converted and gives
      // DBNull.
      if ( operand1.Value == null || operand1.Value.GetType() != typeof( DateTime ) )
      {
        result.Value = DBNull.Value;
      }
      else
      {
        // DateTime.Hour uses a 24-hour clock, 0 to 23.
        result.Value = ( ( DateTime )operand1.Value ).Hour;
      }
      result.OperandType = FormulaOperandType.Integer;
      context.ValueStack.Push( result );
    }
    //---------------------------------------------------------------------
    //
    internal override void AugmentFormula( FormulaContext context,
                                           FormulaTracker formulaTracker,
                                           string dataTableName,
                                           FormulaColumn formulaColumn,
                                           bool isLastNode )
    {
      TrackCopyHelper1( context, FormulaOperandType.Integer );
    }
  } // end class HourFunctionNode
  //-----------------------------------------------------------------------
  //
  /// <summary>
  ///	Minute( Time|DateTime )
  /// </summary>
  internal class MinuteFunctionNode : FunctionNode
  {
    internal MinuteFunctionNode() { }
    internal static MinuteFunctionNode CreateNode( BinaryReader reader )
    {
      return new MinuteFunctionNode();
    }
    internal override void Write( BinaryWriter writer )
    {
      base.Write( writer );
      writer.Write( ( uint )FormulaFunctionType.Minute );
    }
    //---------------------------------------------------------------------
    //
    internal override void ToText( FormulaContext context )
    {
      string fun = context.TextStack.Pop();
      context.TextStack.Push( "Minute(" + fun + ")" );
    }
    //---------------------------------------------------------------------
    //
    internal override void DataEvaluate( FormulaContext context )
    {
      FormulaOperand operand1 = context.ValueStack.Pop();
      FormulaOperand result = new FormulaOperand();
      // Same rule as Hour: only a DateTime yields a value, and anything else gives DBNull.
      if ( operand1.Value == null || operand1.Value.GetType() != typeof( DateTime ) )
      {
        result.Value = DBNull.Value;
      }
      else
      {
        result.Value = ( ( DateTime )operand1.Value ).Minute;
      }
      result.OperandType = FormulaOperandType.Integer;
      context.ValueStack.Push( result );
    }
    //---------------------------------------------------------------------
    //
    internal override void AugmentFormula( FormulaContext context,
                                           FormulaTracker formulaTracker,
                                           string dataTableName,
                                           FormulaColumn formulaColumn,
                                           bool isLastNode )
    {
      TrackCopyHelper1( context, FormulaOperandType.Integer );
    }
  } // end class MinuteFunctionNode
  //-----------------------------------------------------------------------
  //
  /// <summary>
  ///	Second( Time|DateTime )
  /// </summary>
  internal class SecondFunctionNode : FunctionNode
  {
    internal SecondFunctionNode() { }
    internal static SecondFunctionNode CreateNode( BinaryReader reader )
    {
      return new SecondFunctionNode();
    }
    internal override void Write( BinaryWriter writer )
    {
      base.Write( writer );
      writer.Write( ( uint )FormulaFunctionType.Second );
    }
    //---------------------------------------------------------------------
    //
    internal override void ToText( FormulaContext context )
    {
      string fun = context.TextStack.Pop();
      context.TextStack.Push( "Second(" + fun + ")" );
    }
    //---------------------------------------------------------------------
    //
    internal override void DataEvaluate( FormulaContext context )
    {
      FormulaOperand operand1 = context.ValueStack.Pop();
      FormulaOperand result = new FormulaOperand();
      // Only a DateTime is read. DateTime.Second is 0 to 59, and fractions of a second are
      // ignored.
      if ( operand1.Value == null || operand1.Value.GetType() != typeof( DateTime ) )
      {
        result.Value = DBNull.Value;
      }
      else
      {
        result.Value = ( ( DateTime )operand1.Value ).Second;
      }
      result.OperandType = FormulaOperandType.Integer;
      context.ValueStack.Push( result );
    }
    //---------------------------------------------------------------------
    //
    internal override void AugmentFormula( FormulaContext context,
                                           FormulaTracker formulaTracker,
                                           string dataTableName,
                                           FormulaColumn formulaColumn,
                                           bool isLastNode )
    {
      TrackCopyHelper1( context, FormulaOperandType.Integer );
    }
  } // end class SecondFunctionNode
  //-----------------------------------------------------------------------
  //
  /// <summary>
  ///	WorkingDays( Date1, Date2 )
  /// </summary>
  internal class WorkingDaysFunctionNode : FunctionNode
  {
    internal WorkingDaysFunctionNode() { }
    internal static WorkingDaysFunctionNode CreateNode( BinaryReader reader )
    {
      return new WorkingDaysFunctionNode();
    }
    internal override void Write( BinaryWriter writer )
    {
      base.Write( writer );
      writer.Write( ( uint )FormulaFunctionType.WorkingDays );
    }
    //---------------------------------------------------------------------
    //
    internal override void ToText( FormulaContext context )
    {
      string fun2 = context.TextStack.Pop();
      string fun = context.TextStack.Pop();
      context.TextStack.Push( "WorkingDays(" + fun + "," + fun2 + ")" );
    }
    //---------------------------------------------------------------------
    //
    internal override void DataEvaluate( FormulaContext context )
    {
      FormulaOperand operand2 = context.ValueStack.Pop();
      FormulaOperand operand1 = context.ValueStack.Pop();
      FormulaOperand result = new FormulaOperand();
      // Both dates must already be DateTime values; no conversion is tried.
      if ( operand1.Value == null || operand1.Value.GetType() != typeof( DateTime ) ||
           operand2.Value == null || operand2.Value.GetType() != typeof( DateTime ) )
      {
        result.Value = DBNull.Value;
      }
      else
      {
        DateTime refDate = new DateTime( 1900, 1, 1 ); // jan01 1900 was a monday
        // For dates on or after refDate, the int cast drops any time of day and leaves a whole day
        // offset. Offset 0 is a Monday, and offsets 5 and 6 are the first weekend.
        var days1 = ( int )( ( DateTime )operand1.Value ).Subtract( refDate ).TotalDays;
        var days2 = ( int )( ( DateTime )operand2.Value ).Subtract( refDate ).TotalDays;

        // d - d/7 - (d+1)/7 counts the weekdays in offsets 0 to d-1, where d/7 is the number of
        // Sundays before d and (d+1)/7 the number of Saturdays. For d = 7 that gives 7 - 1 - 1 =
        // 5.
        int diff1 = days1 - ( days1 / 7 ) - ( ( days1 + 1 ) / 7 );
        // The result counts the weekdays from date1 up to, but not including, date2. Offsets 0 and
        // 7 give 5 - 0 = 5. A date2 before date1 gives a negative count, and two dates in the same
        // weekend give 0.
        int diff2 = days2 - ( days2 / 7 ) - ( ( days2 + 1 ) / 7 ) - diff1;
        result.Value = diff2;
      }
      result.OperandType = FormulaOperandType.Integer;
      context.ValueStack.Push( result );
    }
    //---------------------------------------------------------------------
    //
    internal override void AugmentFormula( FormulaContext context,
                                           FormulaTracker formulaTracker,
                                           string dataTableName,
                                           FormulaColumn formulaColumn,
                                           bool isLastNode )
    {
      TrackCopyHelper2( context, FormulaOperandType.Integer );
    }
  } // end class WorkingDaysFunctionNode 
  //-----------------------------------------------------------------------
  //
  /// <summary>
  ///	AddWorkingDays( Date1, NumWorkingDays )
  /// </summary>
  internal class AddWorkingDaysFunctionNode : FunctionNode
  {
    internal AddWorkingDaysFunctionNode() { }
    internal static AddWorkingDaysFunctionNode CreateNode( BinaryReader reader )
    {
      return new AddWorkingDaysFunctionNode();
    }
    internal override void Write( BinaryWriter writer )
    {
      base.Write( writer );
      writer.Write( ( uint )FormulaFunctionType.AddWorkingDays );
    }
    //---------------------------------------------------------------------
    //
    internal override void ToText( FormulaContext context )
    {
      string fun2 = context.TextStack.Pop();
      string fun = context.TextStack.Pop();
      context.TextStack.Push( "AddWorkingDays(" + fun + "," + fun2 + ")" );
    }
    //---------------------------------------------------------------------
    //
    internal override void DataEvaluate( FormulaContext context )
    {
      FormulaOperand operand2 = context.ValueStack.Pop();
      FormulaOperand operand1 = context.ValueStack.Pop();
      // Only the day count is coerced to Integer; the start date must already be a DateTime.
      bool coerced = FormulaOperandCoercions.TryCoerce( operand2, FormulaOperandType.Integer, context );
      FormulaOperand result = new FormulaOperand();
      if ( !coerced || operand1.Value == null ||
            operand1.Value.GetType() != typeof( DateTime ) ||
            operand2.Value == null || operand2.Value.GetType() != typeof( int ) )
      {
        result.Value = DBNull.Value;
      }
      else
      {
        DateTime refDate = new DateTime( 1900, 1, 1 ); // jan01 1900 was a monday
        var incr = ( int )operand2.Value;

        var days = ( int )( ( DateTime )operand1.Value ).Subtract( refDate ).TotalDays;
        // rem applies the WorkingDays count to the start date and then adds incr. A start on a
        // weekend counts the same as the following Monday: offset 5 or 6 with incr 0 gives rem 5
        // and lands on offset 7.
        int rem = days - days / 7 - ( ( days + 1 ) / 7 ) + incr; // number of work days after refDate to add to refDate for result.
        // Each full block of five weekdays adds two weekend days. Offset 4 (a Friday) plus 1 gives
        // rem 5 and diff 5 + 2 = 7, the next Monday. Offset 0 plus 4 gives rem 4 and diff 4, the
        // same week's Friday.
        int diff = rem + 2 * ( rem / 5 ); // the difference between refDate and result
        // The result is built from refDate, so it carries no time of day even when date1 had one.
        result.Value = refDate.AddDays( diff ); // recompute result based on refDate;
      }
      result.OperandType = FormulaOperandType.Date;
      context.ValueStack.Push( result );
    }
    //---------------------------------------------------------------------
    //
    internal override void AugmentFormula( FormulaContext context,
                                           FormulaTracker formulaTracker,
                                           string dataTableName,
                                           FormulaColumn formulaColumn,
                                           bool isLastNode )
    {
      // The helper gets Date as the result type, since the result is a day rather than a count.
      TrackCopyHelper2( context, FormulaOperandType.Date );
    }
  } // end class AddWorkingDaysFunctionNode 
}
