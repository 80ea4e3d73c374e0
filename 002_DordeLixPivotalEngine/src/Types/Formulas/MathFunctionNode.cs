/*
 * Formula nodes for Abs, Truncate and Round. Each pops its one argument from the context's value
 * stack, pushes one result operand, and in ToText wraps the argument's text in the function name.
 * Abs keeps the input's runtime type and operand type. Truncate and Round first convert the
 * argument to double with the user profile's culture and give DBNull when that fails. Write stores
 * the base data plus the function type code, and CreateNode reads nothing back.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;

namespace DordeLix.Pivotal.Engine.Types.Formulas
{
  //-----------------------------------------------------------------------
  //
  /// <summary>
  ///	Abs( number )
  /// </summary>
  internal class AbsFunctionNode : FunctionNode
  {
    internal AbsFunctionNode() { }
    internal static AbsFunctionNode CreateNode( BinaryReader reader )
    {
      return new AbsFunctionNode();
    }
    internal override void Write( BinaryWriter writer )
    {
      base.Write( writer );
      writer.Write( ( uint )FormulaFunctionType.Abs );
    }
    //---------------------------------------------------------------------
    //
    internal override void ToText( FormulaContext context )
    {
      string fun = context.TextStack.Pop();
      context.TextStack.Push( "Abs(" + fun + ")" );
    }
    //---------------------------------------------------------------------
    //
    internal override void DataEvaluate( FormulaContext context )
    {
      FormulaOperand operand1 = context.ValueStack.Pop();
      FormulaOperand result = new FormulaOperand();
      // Null and DBNull pass through unchanged, so Abs of an empty value stays empty instead of
      // becoming zero.
      if ( operand1.Value != null && operand1.Value != DBNull.Value )
      {
        // Only double and int are handled, chosen by runtime type name. Any other runtime type
        // passes through unchanged: an int -3 gives 3, but a decimal -3 stays -3.
        switch ( operand1.Value.GetType().FullName )
        {
          case "System.Double":
            result.Value = Math.Abs( ( double )operand1.Value );
            break;
          case "System.Int32":
            // Math.Abs throws OverflowException for int.MinValue, because its positive counterpart
            // does not fit in an int.
            result.Value = Math.Abs( ( int )operand1.Value );
            break;
          default:
            result.Value = operand1.Value;
            break;
        }
      }
      else
      {
        result.Value = operand1.Value;
      }
      // The operand type is copied, so an input tagged Currency or Integer keeps that tag.
      result.OperandType = operand1.OperandType;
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
      // Abs builds its formula entry itself: the operand's node list followed by this node. It
      // keeps the operand's result type, because Abs does not change the kind of value.
      FormulaStackEntry operandEntry = context.FormulaStack.Pop();
      FormulaStackEntry entry = new FormulaStackEntry();
      entry.FormulaNodes.AddRange( operandEntry.FormulaNodes );
      entry.FormulaNodes.Add( this );
      entry.ResultType = operandEntry.ResultType;
      context.FormulaStack.Push( entry );
    }
  } // end class AbsFunctionNode 
  //-----------------------------------------------------------------------
  //
  /// <summary>
  ///	Truncate( Number )
  /// </summary>
  internal class TruncateFunctionNode : FunctionNode
  {
    internal TruncateFunctionNode() { }
    internal static TruncateFunctionNode CreateNode( BinaryReader reader )
    {
      return new TruncateFunctionNode();
    }
    internal override void Write( BinaryWriter writer )
    {
      base.Write( writer );
      writer.Write( ( uint )FormulaFunctionType.Truncate );
    }
    //---------------------------------------------------------------------
    //
    internal override void ToText( FormulaContext context )
    {
      string fun = context.TextStack.Pop();
      context.TextStack.Push( "Truncate(" + fun + ")" );
    }
    //---------------------------------------------------------------------
    //
    internal override void DataEvaluate( FormulaContext context )
    {
      FormulaOperand operand1 = context.ValueStack.Pop();
      FormulaOperand result = new FormulaOperand();
      if ( FormulaOperand.TryChangeValueType( operand1.Value, typeof( double ), context.UserProfile.CultureInfo, out object d ) )
      {
        // Math.Truncate rounds toward zero, so -2.5 gives -2. The int cast gives
        // an unspecified value for results outside the int range.
        result.Value = ( int )Math.Truncate( ( double )d );
      }
      else
      {
        // A value that cannot be converted to double gives DBNull, which is still tagged Integer
        // below.
        result.Value = DBNull.Value;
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
  } // end class TruncateFunctionNode 
  //-----------------------------------------------------------------------
  //
  /// <summary>
  ///	Round( Number )
  /// </summary>
  internal class RoundFunctionNode : FunctionNode
  {
    internal RoundFunctionNode() { }
    internal static RoundFunctionNode CreateNode( BinaryReader reader )
    {
      return new RoundFunctionNode();
    }
    internal override void Write( BinaryWriter writer )
    {
      base.Write( writer );
      writer.Write( ( uint )FormulaFunctionType.Round );
    }
    //---------------------------------------------------------------------
    //
    internal override void ToText( FormulaContext context )
    {
      string fun = context.TextStack.Pop();
      context.TextStack.Push( "Round(" + fun + ")" );
    }
    //---------------------------------------------------------------------
    //
    internal override void DataEvaluate( FormulaContext context )
    {
      FormulaOperand operand1 = context.ValueStack.Pop();
      FormulaOperand result = new FormulaOperand();
      if ( FormulaOperand.TryChangeValueType( operand1.Value, typeof( double ), context.UserProfile.CultureInfo, out object d ) )
      {
        // AwayFromZero pushes halves outward: 2.5 gives 3 and -2.5 gives -3, where the default
        // to-even rounding would give 2 and -2. Rounding is always to a whole number, since there
        // is no digits argument.
        result.Value = Math.Round( ( double )d, MidpointRounding.AwayFromZero );
      }
      else
      {
        result.Value = DBNull.Value;
      }
      // A Currency input keeps the Currency tag. Every other input, Integer included, comes out
      // tagged Double.
      if ( operand1.OperandType == FormulaOperandType.Currency )
      {
        result.OperandType = FormulaOperandType.Currency;
      }
      else
      {
        result.OperandType = FormulaOperandType.Double;
      }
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
      TrackCopyHelper1( context, FormulaOperandType.Double );
    }
  } // end class RoundFunctionNode
}
