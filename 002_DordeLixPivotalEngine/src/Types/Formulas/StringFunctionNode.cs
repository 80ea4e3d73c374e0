/*
 * Formula nodes for the text functions Length, Left, Right, Mid, Trim, Value, Search, Lower, Upper
 * and Replace. Each pops its arguments from the context's value stack in reverse order and pushes
 * one result with a fixed operand type. Text arguments are never converted, and a non-string gives
 * DBNull, with two exceptions: Length gives 0, and Value converts its argument to double. Count
 * and position arguments go through FormulaOperandCoercions.TryCoerce to Integer first, and the
 * start of Mid and the result of Search are 1-based.
 */
using System;
using System.IO;
using System.Globalization;

namespace DordeLix.Pivotal.Engine.Types.Formulas
{
  /// <summary>
  ///	Length( string )
  /// </summary>
  internal class LengthFunctionNode : FunctionNode
  {
    internal LengthFunctionNode() { }
    /// <summary>
    /// Nothing is read from the reader, since Write stores only the base data and the Length
    /// function code. The same pattern holds for every node below.
    /// </summary>
    internal static LengthFunctionNode CreateNode( BinaryReader reader )
    {
      return new LengthFunctionNode();
    }
    internal override void Write( BinaryWriter writer )
    {
      base.Write( writer );
      writer.Write( ( uint )FormulaFunctionType.Length );
    }
    //---------------------------------------------------------------------
    //
    internal override void ToText( FormulaContext context )
    {
      // The argument's rebuilt text is popped and wrapped, so nested calls build up from the
      // inside out, as in Length(Trim(x)).
      string fun = context.TextStack.Pop();
      context.TextStack.Push( "Length(" + fun + ")" );
    }
    //---------------------------------------------------------------------
    //
    internal override void DataEvaluate( FormulaContext context )
    {
      FormulaOperand operand1 = context.ValueStack.Pop();
      FormulaOperand result = new FormulaOperand();
      // Any non-string, including null, DBNull and numbers, gives 0 rather than DBNull, so
      // Length(123) is 0 and not 3.
      if ( operand1.Value == null || operand1.Value.GetType() != typeof( string ) )
      {
        result.Value = 0;
      }
      else
      {
        // String.Length counts UTF-16 code units, so a character outside the Basic Multilingual
        // Plane counts as 2.
        result.Value = ( ( string )operand1.Value ).Length;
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
  } // end class LengthFunctionNode
  //-----------------------------------------------------------------------
  //
  /// <summary>
  ///	Left( string, num )
  /// </summary>
  internal class LeftFunctionNode : FunctionNode
  {
    internal LeftFunctionNode() { }
    internal static LeftFunctionNode CreateNode( BinaryReader reader )
    {
      return new LeftFunctionNode();
    }
    internal override void Write( BinaryWriter writer )
    {
      base.Write( writer );
      writer.Write( ( uint )FormulaFunctionType.Left );
    }
    //---------------------------------------------------------------------
    //
    internal override void ToText( FormulaContext context )
    {
      // The count's text is on top of the stack, so it is popped first and placed last.
      string fun2 = context.TextStack.Pop();
      string fun = context.TextStack.Pop();
      context.TextStack.Push( "Left(" + fun + "," + fun2 + ")" );
    }
    //---------------------------------------------------------------------
    //
    internal override void DataEvaluate( FormulaContext context )
    {
      // The count was pushed last, so it is popped before the text.
      FormulaOperand operand2 = context.ValueStack.Pop();
      FormulaOperand operand1 = context.ValueStack.Pop();
      // Only the count is coerced. The text must already be a string, and both values are
      // type-checked after the coercion call.
      bool coerceOk2 = FormulaOperandCoercions.TryCoerce( operand2, FormulaOperandType.Integer, context );
      FormulaOperand result = new FormulaOperand();
      // Any mismatch gives DBNull instead of an exception: a failed coercion, a non-string text,
      // or a count that is not an int.
      if ( !coerceOk2 || operand1.Value == null ||
            operand1.Value.GetType() != typeof( string ) ||
            operand2.Value == null || operand2.Value.GetType() != typeof( int ) )
      {
        result.Value = DBNull.Value;
      }
      else
      {
        string text = ( string )operand1.Value;
        int count = ( int )operand2.Value;
        // The count is clamped to the range 0 to Length so Substring cannot throw. Left("abc", 5)
        // gives "abc" and Left("abc", -1) gives an empty string.
        if ( count < 0 ) { count = 0; }
        if ( count > text.Length ) { count = text.Length; }
        result.Value = text.Substring( 0, count );
      }
      result.OperandType = FormulaOperandType.Text;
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
      // The two-argument helper is given Text as the result type, matching the tag set in
      // DataEvaluate.
      TrackCopyHelper2( context, FormulaOperandType.Text );
    }
  } // end class LeftFunctionNode 
  //-----------------------------------------------------------------------
  //
  /// <summary>
  ///	Right( string, num )
  /// </summary>
  internal class RightFunctionNode : FunctionNode
  {
    internal RightFunctionNode() { }
    internal static RightFunctionNode CreateNode( BinaryReader reader )
    {
      return new RightFunctionNode();
    }
    internal override void Write( BinaryWriter writer )
    {
      base.Write( writer );
      writer.Write( ( uint )FormulaFunctionType.Right );
    }
    //---------------------------------------------------------------------
    //
    internal override void ToText( FormulaContext context )
    {
      string fun2 = context.TextStack.Pop();
      string fun = context.TextStack.Pop();
      context.TextStack.Push( "Right(" + fun + "," + fun2 + ")" );
    }
    //---------------------------------------------------------------------
    //
    internal override void DataEvaluate( FormulaContext context )
    {
      // The count is popped first because it was pushed after the text.
      FormulaOperand operand2 = context.ValueStack.Pop();
      FormulaOperand operand1 = context.ValueStack.Pop();
      // As in Left, only the count is coerced, and the text must already be a string.
      bool coerceOk2 = FormulaOperandCoercions.TryCoerce( operand2, FormulaOperandType.Integer, context );
      FormulaOperand result = new FormulaOperand();
      if ( !coerceOk2 || operand1.Value == null ||
            operand1.Value.GetType() != typeof( string ) ||
            operand2.Value == null || operand2.Value.GetType() != typeof( int ) )
      {
        result.Value = DBNull.Value;
      }
      else
      {
        string text = ( string )operand1.Value;
        // The start index counts back from the end: Right("abcde", 2) gives start 5 - 2 = 3 and
        // returns "de".
        int start = text.Length - ( int )operand2.Value;
        // Clamping keeps Substring in range. A count longer than the text makes start negative, so
        // the whole text comes back. A negative count makes start larger than Length, so an empty
        // string comes back.
        if ( start < 0 ) { start = 0; }
        if ( start > text.Length ) { start = text.Length; }
        result.Value = text.Substring( start );
      }
      result.OperandType = FormulaOperandType.Text;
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
      TrackCopyHelper2( context, FormulaOperandType.Text );
    }
  } // end class RightFunctionNode 
  //-----------------------------------------------------------------------
  //
  /// <summary>
  ///	Mid( string, start, count )
  /// </summary>
  internal class MidFunctionNode : FunctionNode
  {
    internal MidFunctionNode() { }
    internal static MidFunctionNode CreateNode( BinaryReader reader )
    {
      return new MidFunctionNode();
    }
    internal override void Write( BinaryWriter writer )
    {
      base.Write( writer );
      writer.Write( ( uint )FormulaFunctionType.Mid );
    }
    //---------------------------------------------------------------------
    //
    internal override void ToText( FormulaContext context )
    {
      // The three argument texts are popped as count, start, text and rejoined in source order.
      string fun3 = context.TextStack.Pop();
      string fun2 = context.TextStack.Pop();
      string fun = context.TextStack.Pop();
      context.TextStack.Push( "Mid(" + fun + "," + fun2 + "," + fun3 + ")" );
    }
    //---------------------------------------------------------------------
    //
    internal override void DataEvaluate( FormulaContext context )
    {
      // The count, start and text are popped in that order, the reverse of how they were pushed.
      FormulaOperand operand3 = context.ValueStack.Pop();
      FormulaOperand operand2 = context.ValueStack.Pop();
      FormulaOperand operand = context.ValueStack.Pop();
      // Both numeric arguments are coerced before any check. The text is not converted, and if
      // either coercion fails the result is DBNull.
      bool coerceOk2 = FormulaOperandCoercions.TryCoerce( operand2, FormulaOperandType.Integer, context );
      bool coerceOk3 = FormulaOperandCoercions.TryCoerce( operand3, FormulaOperandType.Integer, context );
      FormulaOperand result = new FormulaOperand();
      if ( !coerceOk2 || !coerceOk3 ||
        !( operand.Value is string ) ||
            !( operand2.Value is int ) ||
            !( operand3.Value is int ) )
      {
        result.Value = DBNull.Value;
      }
      else
      {
        string operandValue = ( string )operand.Value;
        // The formula start is 1-based, so it is shifted to a 0-based index: Mid("abcdef", 2, 3)
        // gives startPos 1 and length 3, returning "bcd".
        int startPos = ( int )operand2.Value - 1;
        int length = ( int )operand3.Value;
        // A start of 0 or less is read as the first character, so Mid("abc", 0, 2) gives "ab".
        if ( startPos < 0 )
        {
          startPos = 0;
        }
        // A negative length becomes 0, which yields an empty string.
        if ( length < 0 )
        {
          length = 0;
        }
        // The length is cut to what remains after startPos. It can go negative when startPos is
        // past the end, and the next check deals with that.
        if ( startPos + length > operandValue.Length )
        {
          length = ( operandValue.Length - startPos );
        }
        // A start past the end gives an empty string: Mid("abc", 5, 2) gives startPos 4 and length
        // -1, which then become startPos 3 and length 0. Mid("abc", 4, 1) reaches Substring(3, 0)
        // through the previous check and is also empty.
        if ( startPos > operandValue.Length )
        {
          startPos = operandValue.Length;
          length = 0;
        }
        result.Value = operandValue.Substring( startPos, length );
      }
      result.OperandType = FormulaOperandType.Text;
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
      // Mid takes three arguments, so the three-argument helper is used, with Text as the result
      // type.
      TrackCopyHelper3( context, FormulaOperandType.Text );
    }
  } // end class MidFunctionNode 
  //-----------------------------------------------------------------------
  //
  /// <summary>
  ///	Trim( string )
  /// </summary>
  internal class TrimFunctionNode : FunctionNode
  {
    internal TrimFunctionNode() { }
    internal static TrimFunctionNode CreateNode( BinaryReader reader )
    {
      return new TrimFunctionNode();
    }
    internal override void Write( BinaryWriter writer )
    {
      base.Write( writer );
      writer.Write( ( uint )FormulaFunctionType.Trim );
    }
    //---------------------------------------------------------------------
    //
    internal override void ToText( FormulaContext context )
    {
      string fun = context.TextStack.Pop();
      context.TextStack.Push( "Trim(" + fun + ")" );
    }
    //---------------------------------------------------------------------
    //
    internal override void DataEvaluate( FormulaContext context )
    {
      FormulaOperand operand1 = context.ValueStack.Pop();
      FormulaOperand result = new FormulaOperand();
      // A non-string gives DBNull. No conversion is tried, so a number is not trimmed as text.
      if ( operand1.Value == null || operand1.Value.GetType() != typeof( string ) )
      {
        result.Value = DBNull.Value;
      }
      else
      {
        // String.Trim removes only leading and trailing white space; inner spaces stay.
        result.Value = ( ( string )operand1.Value ).Trim();
      }
      result.OperandType = FormulaOperandType.Text;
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
      TrackCopyHelper1( context, FormulaOperandType.Text );
    }
  } // end class TrimFunctionNode 
  //-----------------------------------------------------------------------
  //
  /// <summary>
  ///	Value( string )
  /// </summary>
  internal class ValueFunctionNode : FunctionNode
  {
    internal ValueFunctionNode() { }
    internal static ValueFunctionNode CreateNode( BinaryReader reader )
    {
      return new ValueFunctionNode();
    }
    internal override void Write( BinaryWriter writer )
    {
      base.Write( writer );
      writer.Write( ( uint )FormulaFunctionType.Value );
    }
    //---------------------------------------------------------------------
    //
    internal override void ToText( FormulaContext context )
    {
      string fun = context.TextStack.Pop();
      context.TextStack.Push( "Value(" + fun + ")" );
    }
    //---------------------------------------------------------------------
    //
    internal override void DataEvaluate( FormulaContext context )
    {
      FormulaOperand operand1 = context.ValueStack.Pop();
      FormulaOperand result = new FormulaOperand();
      // Unlike the other text functions, the argument need not be a string. Any value that
      // TryChangeValueType can turn into a double under the user profile's culture is accepted,
      // and the rest give DBNull.
      if ( FormulaOperand.TryChangeValueType( operand1.Value, typeof( double ), context.UserProfile.CultureInfo, out object d ) )
      {
        result.Value = ( double )d;
      }
      else
      {
        result.Value = DBNull.Value;
      }
      // The result is always tagged Double, even when the value is DBNull.
      result.OperandType = FormulaOperandType.Double;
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
  } // end class ValueFunctionNode 
  //-----------------------------------------------------------------------
  //
  /// <summary>
  ///	Search( substring, string )
  /// </summary>
  internal class SearchFunctionNode : FunctionNode
  {
    internal SearchFunctionNode() { }
    internal static SearchFunctionNode CreateNode( BinaryReader reader )
    {
      return new SearchFunctionNode();
    }
    internal override void Write( BinaryWriter writer )
    {
      base.Write( writer );
      writer.Write( ( uint )FormulaFunctionType.Search );
    }
    //---------------------------------------------------------------------
    //
    internal override void ToText( FormulaContext context )
    {
      // The searched text's source is on top, so it is popped first and written second.
      string fun2 = context.TextStack.Pop();
      string fun = context.TextStack.Pop();
      context.TextStack.Push( "Search(" + fun + "," + fun2 + ")" );
    }
    //---------------------------------------------------------------------
    //
    internal override void DataEvaluate( FormulaContext context )
    {
      // The substring is the first argument and the searched text the second, so operand2 is the
      // text searched even though it is popped first.
      FormulaOperand operand2 = context.ValueStack.Pop();
      FormulaOperand operand1 = context.ValueStack.Pop();
      FormulaOperand result = new FormulaOperand();
      // Both arguments must be strings. There is no conversion, so searching for a number inside a
      // number gives DBNull.
      if ( operand1.Value == null || operand1.Value.GetType() != typeof( string ) ||
            operand2.Value == null || operand2.Value.GetType() != typeof( string ) )
      {
        result.Value = DBNull.Value;
      }
      else
      {
        string text = ( string )operand2.Value;
        // The ordinal search is case-sensitive and ignores culture. Adding 1 makes the position
        // 1-based and turns the -1 for not found into 0. Search("lo", "hello") gives 3 + 1 = 4,
        // and Search("x", "hello") gives 0. An empty substring matches at index 0 and gives 1.
        result.Value = text.IndexOf( ( string )operand1.Value, StringComparison.Ordinal ) + 1;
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
      // The helper gets Integer, since Search yields a position rather than text.
      TrackCopyHelper2( context, FormulaOperandType.Integer );
    }
  } // end class SearchFunctionNode 
  //-----------------------------------------------------------------------
  //
  /// <summary>
  ///	Lower( string )
  /// </summary>
  internal class LowerFunctionNode : FunctionNode
  {
    internal LowerFunctionNode() { }
    internal static LowerFunctionNode CreateNode( BinaryReader reader )
    {
      return new LowerFunctionNode();
    }
    internal override void Write( BinaryWriter writer )
    {
      base.Write( writer );
      writer.Write( ( uint )FormulaFunctionType.Lower );
    }
    //---------------------------------------------------------------------
    //
    internal override void ToText( FormulaContext context )
    {
      string fun = context.TextStack.Pop();
      context.TextStack.Push( "Lower(" + fun + ")" );
    }
    //---------------------------------------------------------------------
    //
    internal override void DataEvaluate( FormulaContext context )
    {
      FormulaOperand operand1 = context.ValueStack.Pop();
      FormulaOperand result = new FormulaOperand();
      // A non-string gives DBNull. Numbers and dates are not turned into text first.
      if ( operand1.Value == null || operand1.Value.GetType() != typeof( string ) )
      {
        result.Value = DBNull.Value;
      }
      else
      {
        // Lowercasing follows the user profile's culture, so letters with culture-specific case
        // rules can map differently from one profile to another.
        result.Value = ( ( string )operand1.Value ).ToLower( context.UserProfile.CultureInfo );
      }
      result.OperandType = FormulaOperandType.Text;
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
      TrackCopyHelper1( context, FormulaOperandType.Text );
    }
  } // end class LowerFunctionNode
  //-----------------------------------------------------------------------
  //
  /// <summary>
  ///	Upper( string )
  /// </summary>
  internal class UpperFunctionNode : FunctionNode
  {
    internal UpperFunctionNode() { }
    internal static UpperFunctionNode CreateNode( BinaryReader reader )
    {
      return new UpperFunctionNode();
    }
    internal override void Write( BinaryWriter writer )
    {
      base.Write( writer );
      writer.Write( ( uint )FormulaFunctionType.Upper );
    }
    //---------------------------------------------------------------------
    //
    internal override void ToText( FormulaContext context )
    {
      string fun = context.TextStack.Pop();
      context.TextStack.Push( "Upper(" + fun + ")" );
    }
    //---------------------------------------------------------------------
    //
    internal override void DataEvaluate( FormulaContext context )
    {
      FormulaOperand operand1 = context.ValueStack.Pop();
      FormulaOperand result = new FormulaOperand();
      // Same input rule as Lower: only a string gives a value.
      if ( operand1.Value == null || operand1.Value.GetType() != typeof( string ) )
      {
        result.Value = DBNull.Value;
      }
      else
      {
        // Uppercasing also follows the profile culture, so the same text can give different
        // results under different profiles.
        result.Value = ( ( string )operand1.Value ).ToUpper( context.UserProfile.CultureInfo );
      }
      result.OperandType = FormulaOperandType.Text;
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
      TrackCopyHelper1( context, FormulaOperandType.Text );
    }
  } // end class UpperFunctionNode
  //-----------------------------------------------------------------------
  //
  /// <summary>
  ///	Replace( old, new, string )
  /// </summary>
  internal class ReplaceFunctionNode : FunctionNode
  {
    internal ReplaceFunctionNode() { }
    internal static ReplaceFunctionNode CreateNode( BinaryReader reader )
    {
      return new ReplaceFunctionNode();
    }
    internal override void Write( BinaryWriter writer )
    {
      base.Write( writer );
      writer.Write( ( uint )FormulaFunctionType.Replace );
    }
    //---------------------------------------------------------------------
    //
    internal override void ToText( FormulaContext context )
    {
      // The three argument texts are popped last-first and rejoined in source order.
      string fun3 = context.TextStack.Pop();
      string fun2 = context.TextStack.Pop();
      string fun = context.TextStack.Pop();
      context.TextStack.Push( "Replace(" + fun + "," + fun2 + "," + fun3 + ")" );
    }
    //---------------------------------------------------------------------
    //
    internal override void DataEvaluate( FormulaContext context )
    {
      // Per the signature, operand1 is the old text, operand2 the new text and operand3 the
      // string. The code below uses operand3 as the text searched, operand1 as the text to find
      // and operand2 as the replacement.
      FormulaOperand operand3 = context.ValueStack.Pop();
      FormulaOperand operand2 = context.ValueStack.Pop();
      FormulaOperand operand1 = context.ValueStack.Pop();
      FormulaOperand result = new FormulaOperand();
      // All three arguments must be strings. No conversion is tried, and any other value, DBNull
      // included, gives DBNull.
      if ( operand1.Value == null || operand1.Value.GetType() != typeof( string ) ||
            operand2.Value == null || operand2.Value.GetType() != typeof( string ) ||
            operand3.Value == null || operand3.Value.GetType() != typeof( string ) )
      {
        result.Value = DBNull.Value;
      }
      else
      {
        string text = ( string )operand3.Value;
        // Only the first ordinal, case-sensitive match is found and replaced: text "a-b-c" with
        // find "-" and new "+" gives "a+b-c".
        int position = text.IndexOf( ( string )operand1.Value, StringComparison.Ordinal );
        // When nothing matches, the text comes back unchanged. An empty find string matches at 0,
        // so the replacement is inserted at the front.
        if ( position >= 0 )
        {
          // The string is rebuilt around the match: the part before position, then the new text,
          // then the part after the old text's length.
          text = text.Substring( 0, position ) + ( ( string )operand2.Value ) + text.Substring( position + ( ( string )operand1.Value ).Length );
        }
        result.Value = text;
      }
      result.OperandType = FormulaOperandType.Text;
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
      // The three-argument helper is used with Text as the result type.
      TrackCopyHelper3( context, FormulaOperandType.Text );
    }
  } // end class ReplaceFunctionNode 
}
