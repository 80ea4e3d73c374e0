/*
 * Formula nodes for the If and Not functions, each handled in passes that share one
 * FormulaContext: ToText rebuilds source text on TextStack, DataEvaluate computes a value on
 * ValueStack, and AugmentFormula collects node lists on FormulaStack. ToText and DataEvaluate pop
 * the arguments in reverse, because the last argument sits on top, and push one entry back, so
 * every argument has been handled before the function node itself. Write stores the base data
 * followed by the function type code, and CreateNode rebuilds a node without reading anything
 * more.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;

namespace DordeLix.Pivotal.Engine.Types.Formulas
{
  /// <summary>
  ///	If( condition, true, false )
  /// </summary>
  internal class IfFunctionNode : FunctionNode
  {
    internal IfFunctionNode() { }
    /// <summary>
    /// Nothing is read from the reader, since Write adds only the function type code after the base
    /// data.
    /// </summary>
    internal static IfFunctionNode CreateNode( BinaryReader reader )
    {
      return new IfFunctionNode();
    }
    internal override void Write( BinaryWriter writer )
    {
      base.Write( writer );
      writer.Write( ( uint )FormulaFunctionType.If );
    }
    //---------------------------------------------------------------------
    //
    internal override void ToText( FormulaContext context )
    {
      // The false-branch text is on top because arguments are pushed in order. Popping runs third,
      // second, first, and the pieces are joined back in source order with no spaces.
      string fun3 = context.TextStack.Pop();
      string fun2 = context.TextStack.Pop();
      string fun = context.TextStack.Pop();
      context.TextStack.Push( "If(" + fun + "," + fun2 + "," + fun3 + ")" );
    }
    //---------------------------------------------------------------------
    //
    internal override void DataEvaluate( FormulaContext context )
    {
      // Both branch values are already on the stack because each argument was evaluated before
      // this node. If only picks which one to pass on.
      FormulaOperand operand3 = context.ValueStack.Pop();
      FormulaOperand operand2 = context.ValueStack.Pop();
      FormulaOperand operand = context.ValueStack.Pop();
      FormulaOperand result = new FormulaOperand();
      // The condition goes through TryChangeValueType to bool with the user's culture. A failed
      // conversion picks the false branch, just as a false value does.
      if ( FormulaOperand.TryChangeValueType( operand.Value, typeof( bool ), context.UserProfile.CultureInfo, out object o ) && ( bool )o )
      {
        // The value and the operand type are copied from the chosen branch, so the result type can
        // change from row to row when the two branches differ.
        result.Value = operand2.Value;
        result.OperandType = operand2.OperandType;
      }
      else
      {
        result.Value = operand3.Value;
        result.OperandType = operand3.OperandType;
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
      // Entries are popped in reverse, as in ToText. The nodes are then appended in postfix order:
      // condition, true branch, false branch, then If.
      FormulaStackEntry falseBranch = context.FormulaStack.Pop();
      FormulaStackEntry trueBranch = context.FormulaStack.Pop();
      FormulaStackEntry condition = context.FormulaStack.Pop();
      FormulaStackEntry entry = new FormulaStackEntry();
      entry.FormulaNodes.AddRange( condition.FormulaNodes );
      entry.FormulaNodes.AddRange( trueBranch.FormulaNodes );
      entry.FormulaNodes.AddRange( falseBranch.FormulaNodes );
      entry.FormulaNodes.Add( this );
      // The combined entry takes its result type from the true branch alone.
      entry.ResultType = trueBranch.ResultType;
      context.FormulaStack.Push( entry );
    }
  } // end class IfFunctionNode 
  //-----------------------------------------------------------------------
  //
  /// <summary>
  ///	Not( Boolean )
  /// </summary>
  internal class NotFunctionNode : FunctionNode
  {
    internal NotFunctionNode() { }
    internal static NotFunctionNode CreateNode( BinaryReader reader )
    {
      return new NotFunctionNode();
    }
    internal override void Write( BinaryWriter writer )
    {
      base.Write( writer );
      writer.Write( ( uint )FormulaFunctionType.Not );
    }
    //---------------------------------------------------------------------
    //
    internal override void ToText( FormulaContext context )
    {
      string fun = context.TextStack.Pop();
      context.TextStack.Push( "Not(" + fun + ")" );
    }
    //---------------------------------------------------------------------
    //
    internal override void DataEvaluate( FormulaContext context )
    {
      FormulaOperand operand1 = context.ValueStack.Pop();
      FormulaOperand result = new FormulaOperand();
      // Only a conversion that succeeds and yields false gives true. A true value gives false, and
      // so does any value that fails to convert, so Not of an unreadable value is false rather
      // than DBNull.
      if ( FormulaOperand.TryChangeValueType( operand1.Value, typeof( bool ), context.UserProfile.CultureInfo, out object o ) && !( bool )o )
      {
        result.Value = true;
      }
      else
      {
        result.Value = false;
      }
      result.OperandType = FormulaOperandType.Boolean;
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
      TrackCopyHelper1( context, FormulaOperandType.Logical );
    }
  } // end class NotFunctionNode 
}
