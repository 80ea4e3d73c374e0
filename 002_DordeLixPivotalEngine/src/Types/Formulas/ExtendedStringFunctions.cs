/*
 * Implements formula functions as FunctionNode subclasses: proper-casing, integer remainder, text
 * replacement, printf-style formatting, Soundex, a group-membership check for the current user,
 * rounding, the current UTC time and resource-string lookup. Each node writes only its base data
 * and function code, so its static CreateNode reads nothing more from the reader. ToText pops
 * argument text from the context's TextStack and pushes the rendered call, while DataEvaluate pops
 * operands from ValueStack and pushes one result. Arguments are popped last-first because the last
 * argument sits on top of each stack. Invalid input mostly yields DBNull, an empty string or false
 * rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Types.Localization;
using DordeLix.Pivotal.Engine.Types.Security;

namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    #region ProperCaseFunctionNode
    //	InputParameters { String }
    //	OutputParameters { String }
	//	enum opcode { ProperCase= 59}; 
	
	class ProperCaseFunctionNode : FunctionNode
	{
		internal ProperCaseFunctionNode()
		{
		}

		/// <summary>
		/// Nothing is read from the reader because the node holds no state beyond its type.
		/// </summary>
		internal static ProperCaseFunctionNode CreateNode(BinaryReader reader)
		{
			return new ProperCaseFunctionNode();
		}

		/// <summary>
		/// Writes the base node data followed by the ProperCase function code; no other fields
		/// exist to persist.
		/// </summary>
		internal override void Write(BinaryWriter writer)
		{
			base.Write(writer);
			writer.Write((uint)FormulaFunctionType.ProperCase);
		}

		/// <summary>
		/// Wraps the argument's rendered text, so a nested call renders inside this one, e.g.
		/// "ProperCase(Upper(x))".
		/// </summary>
		internal override void ToText(FormulaContext context)
		{
			string stringText = context.TextStack.Pop();
			context.TextStack.Push("ProperCase(" + stringText + ")");
		}

		/// <summary>
		/// Uppercases the first letter of each whitespace-separated word and lowercases every later
		/// letter, using the user's culture, e.g. "hELLO wORLD" becomes "Hello World".
		/// </summary>
		internal override void DataEvaluate(FormulaContext context)
		{
			FormulaOperand stringText = context.ValueStack.Pop();
			bool isTypeOfText = FormulaOperandCoercions.TryCoerce(stringText, FormulaOperandType.Text, context);

			FormulaOperand result = new FormulaOperand();
			// A failed coercion, null, a non-string value or empty text all fall through to an
			// empty string, not DBNull.
			if (isTypeOfText && (stringText.Value != null) && stringText.Value.GetType() == typeof(string) && (!string.IsNullOrEmpty((string)stringText.Value)))
			{
				StringBuilder newStringValue = new StringBuilder();
				// False until the first letter of a word has been written; while true, each
				// further letter is lowercased.
				bool makeNextLowercase = false;
				string stringValue = (string)stringText.Value;

				for (int index = 0; index < stringValue.Length; index++)
				{
					char stringChar = stringValue[index];
					// Digits and punctuation are copied as they are and do not start a new word,
					// so "o'NEIL" becomes "O'neil" and "3rd" becomes "3rd".
					if(char.IsLetter(stringChar))
					{
						if(makeNextLowercase)
						{
							newStringValue.Append(char.ToLower(stringChar, context.UserProfile.CultureInfo));
						}
						else
						{
							newStringValue.Append(char.ToUpper(stringChar, context.UserProfile.CultureInfo));
							makeNextLowercase = true;
						}
					}
					else
					{
						newStringValue.Append(stringChar);

			            // Only whitespace resets the word state, so "ann-marie" becomes
			            // "Ann-marie" while "ann marie" becomes "Ann Marie".
			            if (char.IsWhiteSpace(stringChar))
						{
							makeNextLowercase = false;
						}
					}
				}

				result.Value = newStringValue.ToString();
			}
			else
			{
				result.Value = string.Empty;
			}

			// The operand type is Text in both branches, including the empty-string result.
			result.OperandType = FormulaOperandType.Text;
			context.ValueStack.Push(result);
		}

		internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
		{
            TrackCopyHelper1(context, FormulaOperandType.Text);
		}
	}
	#endregion
	
	#region RemainderFunctionNode
    //	InputParameters { Integer, Integer }
    //	OutputParameters { Integer }
	//	enum opcode { Remainder= 60}; 
	
	class RemainderFunctionNode : FunctionNode
	{
		internal RemainderFunctionNode()
		{
		}

		internal static RemainderFunctionNode CreateNode(BinaryReader reader)
		{
			return new RemainderFunctionNode();
		}

		internal override void Write(BinaryWriter writer)
		{
			base.Write(writer);
			writer.Write((uint)FormulaFunctionType.Remainder);
		}
		
		/// <summary>
		/// The divisor is popped first because it was pushed last, after the dividend.
		/// </summary>
		internal override void ToText(FormulaContext context)
        {
            string divisor = context.TextStack.Pop();
            string dividend = context.TextStack.Pop();
            context.TextStack.Push("Remainder(" + dividend + "," + divisor + ")");
        }
		
		/// <summary>
		/// Both operands must convert to int and the divisor must not be 0, or the result is DBNull.
		/// C# % takes the sign of the dividend: -7 % 3 is -1 and 7 % -3 is 1.
		/// </summary>
		internal override void DataEvaluate(FormulaContext context)
        {
			FormulaOperand divisor = context.ValueStack.Pop();
			FormulaOperand dividend = context.ValueStack.Pop();
			FormulaOperand result = new FormulaOperand();

			object dividendObject;
			object divisorObject;
			if (FormulaOperand.TryChangeValueType(dividend.Value, typeof(int), context.UserProfile.CultureInfo, out dividendObject) &&
				FormulaOperand.TryChangeValueType(divisor.Value, typeof(int), context.UserProfile.CultureInfo, out divisorObject) &&
				(int)divisorObject != 0)
			{
				// Example: 17 and 5 give 2. With int.MinValue as dividend and -1 as divisor, the %
				// operator throws OverflowException.
				result.Value = (int)dividendObject % (int)divisorObject;
			}
			else
			{
				result.Value = System.DBNull.Value;
			}

            // The type stays Integer even when the value is DBNull.
            result.OperandType = FormulaOperandType.Integer;
            context.ValueStack.Push(result);
        }
		
		internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
		{
			TrackCopyHelper2(context, FormulaOperandType.Integer);
		}
    }
    #endregion
    
    #region ReplaceAllFunctionNode
    //	InputParameters { Text, Text, Text }
    //	OutputParameters { Text }
    //	enum opcode { ReplaceAll= 61}; 
    
    class ReplaceAllFunctionNode : FunctionNode
	{
		internal ReplaceAllFunctionNode()
		{
		}

		internal static ReplaceAllFunctionNode CreateNode(BinaryReader reader)
		{
			return new ReplaceAllFunctionNode();
		}

		internal override void Write(BinaryWriter writer)
		{
			base.Write(writer);
			writer.Write((uint)FormulaFunctionType.ReplaceAll);
		}
		
		internal override void ToText(FormulaContext context)
        {
            // The three arguments come off in reverse: replacement, search text, then source.
            string with = context.TextStack.Pop();
            string toReplace = context.TextStack.Pop();
            string sourceStrings = context.TextStack.Pop();
            context.TextStack.Push("ReplaceAll(" + sourceStrings + "," + toReplace + "," + with + ")");
        }
		
		internal override void DataEvaluate(FormulaContext context)
        {
			FormulaOperand with = context.ValueStack.Pop();
			FormulaOperand toReplace = context.ValueStack.Pop();
			FormulaOperand sourceStrings = context.ValueStack.Pop();
			FormulaOperand result = new FormulaOperand();
			
			// No coercion is tried here: any operand that is not already a string, including
			// DBNull, makes the result DBNull. Example: "a-b-c", "-", "+" gives "a+b+c", and an
			// empty replacement removes each match.
			if((sourceStrings.Value == null) || sourceStrings.Value.GetType() != typeof(string) ||
				(toReplace.Value == null) || toReplace.Value.GetType() != typeof(string) ||
				(with.Value == null) || with.Value.GetType() != typeof(string))
			{
				result.Value = System.DBNull.Value;
			}
			else
			{
				// String.Replace matches ordinally and case-sensitively and replaces every
				// occurrence; an empty text to replace has no occurrence, so the text is kept.
				result.Value = ((string)toReplace.Value).Length == 0 ? sourceStrings.Value : ((string)sourceStrings.Value).Replace((string)toReplace.Value, (string)with.Value);
			}
			
            result.OperandType = FormulaOperandType.Text;
            context.ValueStack.Push(result);
        }
		
		internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
		{
			TrackCopyHelper3(context, FormulaOperandType.Text);
		}
    }
    #endregion
    
    #region FormatFunctionNode
    //	InputParameters { Text, Text }
    //	OutputParameters { Text }
	//	enum opcode { Format= 62}; 
	
	class FormatFunctionNode : FunctionNode
	{
		internal FormatFunctionNode()
		{
		}

		internal static FormatFunctionNode CreateNode(BinaryReader reader)
		{
			return new FormatFunctionNode();
		}

		internal override void Write(BinaryWriter writer)
		{
			base.Write(writer);
			writer.Write((uint)FormulaFunctionType.Format);
		}

		internal override void ToText(FormulaContext context)
		{
			// The first argument is the format specification and the second is the value being
			// formatted.
			string format = context.TextStack.Pop();
			string source = context.TextStack.Pop();
			context.TextStack.Push("Format(" + source + "," + format + ")");
		}

		/// <summary>
		/// Converts the first argument (the specification) to text into formatObject and passes the
		/// second argument as the value to Format. If the specification cannot become text the
		/// result is DBNull; a null or DBNull value is passed through unchanged.
		/// </summary>
		internal override void DataEvaluate(FormulaContext context)
		{
			FormulaOperand format = context.ValueStack.Pop();
			FormulaOperand source = context.ValueStack.Pop();
			FormulaOperand result = new FormulaOperand();

			object formatObject;
			if (!FormulaOperand.TryChangeValueType(source.Value, typeof(string), context.UserProfile.CultureInfo, out formatObject))
			{
				result.Value = System.DBNull.Value;
			}
			else
			{
				if (format.Value != null && format.Value != System.DBNull.Value)
				{
					// Format throws InvalidOperationException only from its default case, so this
					// call can raise rather than return DBNull.
					result.Value = Format((string)formatObject, format.Value, context.UserProfile.CultureInfo);
				}
				else
				{
					result.Value = format.Value;
				}
			}

			result.OperandType = FormulaOperandType.Text;
			context.ValueStack.Push(result);
		}

		internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
		{
			TrackCopyHelper2(context, FormulaOperandType.Text);
		}


		/// <summary>
		/// Splits a printf-style specification into flags, width, precision, size and type. It
		/// returns false, with every output set, when no % specification is found.
		/// </summary>
		private static bool ParseFormatString(string formatString, out bool leftAlign, out bool signPrefix, out bool zeroLeftPad, out bool spacePrefix, out bool specialFormat, out int width, out int precision, out string size, out string type)
		{
			// Sample: %-04.3ld
			// Parsed: leftAlign = true
			// Parsed: zeroLeftPad = true
			// Parsed: width = 4
			// Parsed: precision = 3
			// Parsed: size = "l"
			// Parsed: type = "d"

			const string patternFormatString =
                @"%" +                                      // Must begin with a % character.
				@"(?<flags>[\-+0 #]+)?" +                   // <flags> Optional flags.
				@"(?<width>[0-9]+)?" +                      // <width> Optional width, missing means width of 0.
				@"(?<precision>\.[0-9]*)?" +                // <precision> Optional precision, missing means -1.
				@"(?<size>[hlIL]|I64)?" +                   // Optional size.
				@"(?<type>[diouxXeEfgGsS])";                // The last character is a type.
			
			// The pattern is not anchored, so the first specification anywhere in the text is
			// used. Text before or after it is not part of Format's result, e.g. "Total: %5d
			// items" yields only the padded number.
			Match formatStringMatch = Regex.Match(formatString, patternFormatString, RegexOptions.CultureInvariant);
			
            if (formatStringMatch.Success)
            {
				leftAlign = false;
				signPrefix = false;
				zeroLeftPad = false;
				spacePrefix = false;
				specialFormat = false;

				Group flagGroup = formatStringMatch.Groups["flags"];
				if (flagGroup.Success)
				{
					// Flags may repeat and occur in any order; each character only sets its
					// boolean, so "--0" has the same effect as "-0".
					string matchingText = flagGroup.Value;
					int patternIndex = 0;
					while (patternIndex < matchingText.Length)
					{
						switch (matchingText[patternIndex])
						{
							case '-':
								leftAlign = true;
								break;
							case '+':
								signPrefix = true;
								break;
							case '0':
								zeroLeftPad = true;
								break;
							case ' ':
								spacePrefix = true;
								break;
							case '#':
								specialFormat = true;
								break;
							default:
								break;
						}
						++patternIndex;
					}

				}

				Group widthGroup = formatStringMatch.Groups["width"];
				if (widthGroup.Success)
				{
					// A width with more digits than an int can hold makes Int32.Parse throw
					// OverflowException.
					width = Int32.Parse(widthGroup.Value, CultureInfo.InvariantCulture);
				}
				else
				{
					width = 0;
				}
				
				Group precisionGroup = formatStringMatch.Groups["precision"];
				if (precisionGroup.Success)
				{
                    // A lone "." means precision 0, so "%.f" formats 2.5 as "3" per the "f0"
                    // format, while "%f" uses the default 6.
                    if (precisionGroup.Value.Length > 1)
                    {
                        precision = Int32.Parse(precisionGroup.Value.Substring(1), CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        precision = 0;
                    }
				}
				else
				{
					// -1 marks an absent precision; Format replaces it with each type's default.
					precision = -1;
				}
				
				Group sizeGroup = formatStringMatch.Groups["size"];
				if (sizeGroup.Success)
				{
					size = sizeGroup.Value;
				}
				else
				{
					size = string.Empty;
				}
				
				type = formatStringMatch.Groups["type"].Value;
				
				return true;
            }
            
            // These values only satisfy the out parameters; Format ignores them and returns the
            // specification text when parsing fails.
            leftAlign = false;
            signPrefix = false;
            zeroLeftPad = false;
            spacePrefix = false;
            specialFormat = false;
            width = 0;
            precision = 0;
            size = string.Empty;
            type = string.Empty;
            return false;
		}

		/// <summary>
		/// Formats one value according to a single printf-style specification, using the invariant
		/// culture for digits while cultureInfo only governs converting the value. The flags are
		/// first reconciled, then each type branch builds the digits from the absolute value and
		/// applies precision, width, padding and prefixes.
		/// </summary>
		private static string Format(string formatString, object o, CultureInfo cultureInfo)
		{
			bool leftAlign;
			bool signPrefix;
			bool zeroLeftPad;
			bool spacePrefix;
			bool specialFormat;
			int width;
			int precision;
			string size;
			string type;

			//	Example:	% - 04.3 l d
			//				* * *** * *
			//				| | | | |
			//				| | | | d          type   specifier   type of argument  decimal
			//				| | | l          size   specifier   type of integer     short
			//				| | .3           precis specifier   max number of chars 3
			//				| 04         n/a   width  specifier   min number of chars 4
			//              -                 flags  specifier   justify left, fill 0

			if (!ParseFormatString(formatString, out leftAlign, out signPrefix, out zeroLeftPad, out spacePrefix, out specialFormat, out width, out precision, out size, out type))
			{
				// An unparsable specification comes back unchanged and the value is ignored, e.g.
				// "abc" with 5 returns "abc".
				return formatString;
			}


			// From MS Specification: http://msdn.microsoft.com/en-us/library/56e7dc11.aspx
			// If a plus sign or a space appears, it overrides the effect of the - flag. If both 0 and - appear, the 0 is ignored.
			if (zeroLeftPad && leftAlign)
			{
				zeroLeftPad = false;
			}

			// From MS Specification: http://msdn.microsoft.com/en-us/library/56e7dc11.aspx
			// If the 0 and the precision arguments both appear for integer formats, the 0 is ignored.
			if (zeroLeftPad && precision >= 0)
			{
				if (type == "i" || type == "u" || type == "x" || type == "X" || type == "o" || type == "d")
				{
					zeroLeftPad = false;
				}
			}

			// With both + and space given, the + wins, so non-negative numbers get "+" rather than
			// a space.
			if (spacePrefix && signPrefix)
			{
				spacePrefix = false;
			}

			// The # flag is cleared for types where it adds nothing; for o, x, X, e, E, f, g and G
			// it stays in effect.
			if (specialFormat)
			{
				if(type == "c" || type == "d" || type == "i" || type == "u" || type == "s")
				{
					specialFormat = false;
				}
			}
			
			//	Ignore the value of size.
			
			string result = string.Empty;

			// The size letter (h, l, I, L, I64) has already been parsed but does not change any
			// branch below.
			switch (type)
			{
				case "d":
				case "i":
					{
						// The precision default of 1 is applied after the 0-flag check above, so
						// "%05d" still zero-pads while "%05.2d" pads with spaces.
						if (precision < 0)
						{
							precision = 1;
						}
						object signedIntObject;
						// A value that does not convert to int is formatted as 0.
						int signedIntValue = FormulaOperand.TryChangeValueType(o, typeof(int), cultureInfo, out signedIntObject) ? (int)signedIntObject : 0;
						bool includeSignPrefix = (signedIntValue < 0) || signPrefix || spacePrefix;
						// The sign is stripped here and re-added by AddSignPrefix after padding;
						// Math.Abs throws OverflowException for int.MinValue.
						string signedResult = Math.Abs(signedIntValue).ToString(CultureInfo.InvariantCulture);
						if (signedResult.Length < precision)
						{
							signedResult = signedResult.PadLeft(precision, '0');
						}
						// One column is reserved for the sign so the total length still equals
						// width. Example: "%+05d" with -42 gives adjusted width 4, "42" is
						// zero-padded to "0042", then "-0042".
						int adjustedWidth1 = includeSignPrefix ? Math.Max(0, width - 1) : width;
						if (signedResult.Length < adjustedWidth1)
						{
							if (leftAlign)
							{
								signedResult = AddSignPrefix(signPrefix, spacePrefix, signedIntValue, signedResult);
								signedResult = signedResult.PadRight(width, ' ');
							}
							else if (zeroLeftPad)
							{
								// Zero padding goes on before the sign so the zeros sit between
								// the sign and the digits.
								signedResult = signedResult.PadLeft(adjustedWidth1, '0');
								signedResult = AddSignPrefix(signPrefix, spacePrefix, signedIntValue, signedResult);
							}
							else
							{
								signedResult = AddSignPrefix(signPrefix, spacePrefix, signedIntValue, signedResult);
								signedResult = signedResult.PadLeft(width, ' ');
							}
						}
						else
						{
							// When the digits already fill the width, only the sign is added and
							// the result may be longer than width.
							signedResult = AddSignPrefix(signPrefix, spacePrefix, signedIntValue, signedResult);
						}

						result = signedResult;
					}
					break;

				case "o":
					{
						if (precision < 0)
						{
							precision = 1;
						}
						object unsignedOctalObject;
						// A value that does not convert to uint is formatted as 0.
						uint octalValue = FormulaOperand.TryChangeValueType(o, typeof(uint), cultureInfo, out unsignedOctalObject) ? (uint)unsignedOctalObject : 0;
						// Convert.ToString with base 8 gives octal digits, e.g. 8 gives "10".
						string octalResult = Convert.ToString((long)octalValue, 8);
						// Reserves one column for the leading "0" that # adds; Math.Max keeps a
						// zero width from going negative.
						int adjustedWidth2 = specialFormat ? Math.Max(0, width - 1) : width;
						if (octalResult.Length < adjustedWidth2)
						{
							if (leftAlign)
							{
								octalResult = AddOctalPrefix(specialFormat, octalValue, octalResult);
								// Unlike the d and x branches, precision padding is applied after
								// the octal prefix, so the prefix "0" counts toward precision.
								if (octalResult.Length < precision)
								{
									octalResult = octalResult.PadLeft(precision, '0');
								}
								octalResult = octalResult.PadRight(width, ' ');
							}
							else if (zeroLeftPad)
							{
								octalResult = octalResult.PadLeft(adjustedWidth2, '0');
								octalResult = AddOctalPrefix(specialFormat, octalValue, octalResult);
								if (octalResult.Length < precision)
								{
									octalResult = octalResult.PadLeft(precision, '0');
								}
							}
							else
							{
								octalResult = AddOctalPrefix(specialFormat, octalValue, octalResult);
								if (octalResult.Length < precision)
								{
									octalResult = octalResult.PadLeft(precision, '0');
								}
								octalResult = octalResult.PadLeft(width, ' ');
							}
						}
						else
						{
							// Example: "%#o" with 8 gives "10", which is not shorter than the
							// adjusted width 0, so it becomes "010".
							octalResult = AddOctalPrefix(specialFormat, octalValue, octalResult);
							if (octalResult.Length < precision)
							{
								octalResult = octalResult.PadLeft(precision, '0');
							}
						}

						result = octalResult;
					}
					break;

				case "u":
					{
						if (precision < 0)
						{
							precision = 1;
						}
						object unsignedIntObject;
						uint unsignedIntValue = FormulaOperand.TryChangeValueType(o, typeof(uint), cultureInfo, out unsignedIntObject) ? (uint)unsignedIntObject : 0;
						// No sign handling here: the + and space flags have no effect on unsigned
						// output.
						string unsignedResult = unsignedIntValue.ToString(CultureInfo.InvariantCulture);
						if (unsignedResult.Length < precision)
						{
							unsignedResult = unsignedResult.PadLeft(precision, '0');
						}
						// Width padding is skipped when precision has already made the text at
						// least width long.
						if (unsignedResult.Length < width)
						{
							if (leftAlign)
							{
								unsignedResult = unsignedResult.PadRight(width, ' ');
							}
							else if (zeroLeftPad)
							{
								unsignedResult = unsignedResult.PadLeft(width, '0');
							}
							else
							{
								unsignedResult = unsignedResult.PadLeft(width, ' ');
							}
						}

						result = unsignedResult;
					}
					break;

				case "x":
				case "X":
					{
						if (precision < 0)
						{
							precision = 1;
						}
						bool upperCase = (type == "X");
						object hexObject;
						// A value that does not convert to uint is formatted as 0.
						uint hexValue = FormulaOperand.TryChangeValueType(o, typeof(uint), cultureInfo, out hexObject) ? (uint)hexObject : 0;
						string hexResult = hexValue.ToString(upperCase ? "X" : "x", CultureInfo.InvariantCulture);
						if (hexResult.Length < precision)
						{
							hexResult = hexResult.PadLeft(precision, '0');
						}
						// Two columns are reserved for the "0x" or "0X" prefix when # is set.
						int adjustedWidth3 = specialFormat ? Math.Max(0, width - 2) : width;
						if (hexResult.Length < adjustedWidth3)
						{
							if (leftAlign)
							{
								hexResult = AddHexPrefix(specialFormat, upperCase, hexValue, hexResult);
								hexResult = hexResult.PadRight(width, ' ');
							}
							else if (zeroLeftPad)
							{
								// Zeros go between the prefix and the digits. Example: "%#06x"
								// with 255 pads "ff" to "00ff", then gives "0x00ff".
								hexResult = hexResult.PadLeft(adjustedWidth3, '0');
								hexResult = AddHexPrefix(specialFormat, upperCase, hexValue, hexResult);
							}
							else
							{
								hexResult = AddHexPrefix(specialFormat, upperCase, hexValue, hexResult);
								hexResult = hexResult.PadLeft(width, ' ');
							}
						}
						else
						{
							hexResult = AddHexPrefix(specialFormat, upperCase, hexValue, hexResult);
						}

						result = hexResult;
					}
					break;

				case "e":
				case "E":
					{
						if (precision < 0)
						{
							precision = 6;
						}
						bool upperCase = (type == "E");
						object doubleObject;
						double doubleValue = (FormulaOperand.TryChangeValueType(o, typeof(double), cultureInfo, out doubleObject) ? (double)doubleObject : 0.0);
						bool includeSignPrefix = (doubleValue < 0.0) || signPrefix || spacePrefix;
						// Builds a .NET exponential format such as "e6"; .NET writes at least
						// three exponent digits, so 1234.5 gives "1.234500e+003".
						string exponentialText = string.Format(CultureInfo.InvariantCulture, "{0}{1}", (upperCase ? "E" : "e"), precision);
						string exponentialResult = Math.Abs(doubleValue).ToString(exponentialText, CultureInfo.InvariantCulture);
						// With # and precision 0 there is no decimal point, so one is inserted
						// before the exponent: 5 gives "5.e+000".
						if (specialFormat && !exponentialResult.Contains<Char>('.'))
						{
							if (upperCase)
							{
								exponentialResult = exponentialResult.Replace("E", ".E");
							}
							else
							{
								exponentialResult = exponentialResult.Replace("e", ".e");
							}
						}
						// As in the integer branch, one column is kept for a sign that is either
						// needed or requested.
						int adjustedWidth2 = includeSignPrefix ? Math.Max(0, width - 1) : width;
						if (exponentialResult.Length < adjustedWidth2)
						{
							if (leftAlign)
							{
								exponentialResult = AddSignPrefix(signPrefix, spacePrefix, doubleValue, exponentialResult);
								exponentialResult = exponentialResult.PadRight(width, ' ');
							}
							else if (zeroLeftPad)
							{
								exponentialResult = exponentialResult.PadLeft(adjustedWidth2, '0');
								exponentialResult = AddSignPrefix(signPrefix, spacePrefix, doubleValue, exponentialResult);
							}
							else
							{
								exponentialResult = AddSignPrefix(signPrefix, spacePrefix, doubleValue, exponentialResult);
								exponentialResult = exponentialResult.PadLeft(width, ' ');
							}
						}
						else
						{
							exponentialResult = AddSignPrefix(signPrefix, spacePrefix, doubleValue, exponentialResult);
						}
						
						result = exponentialResult;
					}
					break;

				case "f":
					{
						if (precision < 0)
						{
							precision = 6;
						}
						object doubleObject;
						double doubleValue = (FormulaOperand.TryChangeValueType(o, typeof(double), cultureInfo, out doubleObject) ? (double)doubleObject : 0.0);
						bool includeSignPrefix = (doubleValue < 0.0) || signPrefix || spacePrefix;
						// Builds a fixed-point .NET format such as "f2", so 3.14159 gives "3.14";
						// the default is six decimals.
						string floatText = string.Format(CultureInfo.InvariantCulture, "f{0}", precision);
						string floatResult = Math.Abs(doubleValue).ToString(floatText, CultureInfo.InvariantCulture);
						// # keeps a trailing point when precision is 0, e.g. "%#.0f" with 3 gives
						// "3.".
						if (specialFormat && !floatResult.Contains<Char>('.'))
						{
							floatResult += ".";
						}
						int adjustedWidth3 = includeSignPrefix ? Math.Max(0, width - 1) : width;
						if (floatResult.Length < adjustedWidth3)
						{
							if (leftAlign)
							{
								floatResult = AddSignPrefix(signPrefix, spacePrefix, doubleValue, floatResult);
								floatResult = floatResult.PadRight(width, ' ');
							}
							else if (zeroLeftPad)
							{
								floatResult = floatResult.PadLeft(adjustedWidth3, '0');
								floatResult = AddSignPrefix(signPrefix, spacePrefix, doubleValue, floatResult);
							}
							else
							{
								floatResult = AddSignPrefix(signPrefix, spacePrefix, doubleValue, floatResult);
								floatResult = floatResult.PadLeft(width, ' ');
							}
						}
						else
						{
							floatResult = AddSignPrefix(signPrefix, spacePrefix, doubleValue, floatResult);
						}
						
						result = floatResult;
					}
					break;

				case "g":
				case "G":
					{
						if (precision < 0)
						{
							precision = 6;
						}
						bool upperCase = (type == "G");
						object doubleObject;
						double doubleValue = (FormulaOperand.TryChangeValueType(o, typeof(double), cultureInfo, out doubleObject) ? (double)doubleObject : 0.0);
						bool includeSignPrefix = (doubleValue < 0.0) || signPrefix || spacePrefix;
                        // Builds a .NET general format such as "G6", which switches to exponential
                        // notation for large or small magnitudes.
                        string floatText = string.Format(CultureInfo.InvariantCulture, "{0}{1}", upperCase ? "G" : "g", precision);
						string floatResult = Math.Abs(doubleValue).ToString(floatText, CultureInfo.InvariantCulture);
						// With #, a point is added if missing, either before the exponent or at
						// the end.
						if (specialFormat)
						{
							if (!floatResult.Contains<Char>('.'))
							{
								if (floatResult.Contains("E") || floatResult.Contains("e"))
								{
									floatResult = upperCase ? floatResult.Replace("E", ".E") : floatResult.Replace("e", ".e");
								}
								else
								{
									floatResult += ".";
								}
							}
							// Without an exponent, the text is right-filled with zeros to
							// precision + 1 characters, the extra one being the point. Example:
							// "%#g" with 5 gives "5." then "5.000000".
							if (!floatResult.Contains("E") && !floatResult.Contains("e"))
							{
								floatResult = floatResult.PadRight(precision + 1, '0');
							}
						}
						int adjustedWidth3 = includeSignPrefix ? Math.Max(0, width - 1) : width;
						if (floatResult.Length < adjustedWidth3)
						{
							if (leftAlign)
							{
								floatResult = AddSignPrefix(signPrefix, spacePrefix, doubleValue, floatResult);
								floatResult = floatResult.PadRight(width, ' ');
							}
							else if (zeroLeftPad)
							{
								floatResult = floatResult.PadLeft(adjustedWidth3, '0');
								floatResult = AddSignPrefix(signPrefix, spacePrefix, doubleValue, floatResult);
							}
							else
							{
								floatResult = AddSignPrefix(signPrefix, spacePrefix, doubleValue, floatResult);
								floatResult = floatResult.PadLeft(width, ' ');
							}
						}
						else
						{
							floatResult = AddSignPrefix(signPrefix, spacePrefix, doubleValue, floatResult);
						}

						result = floatResult;
					}
					break;

				case "s":
				case "S":
					{
						// A value that cannot be converted to string is formatted as empty text.
						object stringObject;
						string stringValue = FormulaOperand.TryChangeValueType(o, typeof(string), cultureInfo, out stringObject) ? (string)stringObject : string.Empty;
						// Precision truncates the text, e.g. "%.3s" with "abcdef" gives "abc"; the
						// default -1 leaves it whole.
						if (stringValue.Length > precision && precision >= 0)
						{
							stringValue = stringValue.Substring(0, precision);
						}
						if (stringValue.Length < width)
						{
							if (leftAlign)
							{
								stringValue = stringValue.PadRight(width, ' ');
							}
							else
							{
								// Unlike C, the 0 flag pads text with zeros on the left, e.g.
								// "%05s" with "ab" gives "000ab".
								stringValue = stringValue.PadLeft(width, zeroLeftPad ? '0' : ' ');
							}
						}

						result = stringValue;
					}
					break;

				default:
					throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, global::Pivotal.Core.CoreResource.FormulaUnsupportedFormatTypeChar, type));
			}

			return result;
		}

		/// <summary>
		/// Prefixes "-" for negative values; non-negative values get "+" if requested, otherwise a
		/// space if requested, otherwise nothing. Callers pass the digits of the absolute value.
		/// </summary>
		private static string AddSignPrefix(bool signPrefix, bool spacePrefix, int i, string s)
		{
			if (i >= 0)
			{
				if (signPrefix)
				{
					s = "+" + s;
				}
				else if (spacePrefix)
				{
					s = " " + s;
				}
			}
			else
			{
				s = "-" + s;
			}
			return s;
		}

		/// <summary>
		/// Same sign rule for doubles; -0.0 compares equal to 0.0, so it counts as non-negative.
		/// </summary>
		private static string AddSignPrefix(bool signPrefix, bool spacePrefix, double i, string s)
		{
			if (i >= 0.0)
			{
				if (signPrefix)
				{
					s = "+" + s;
				}
				else if (spacePrefix)
				{
					s = " " + s;
				}
			}
			else
			{
				s = "-" + s;
			}
			return s;
		}

		/// <summary>
		/// The prefix is added only when # is set and the value is non-zero, so 0 with "%#x" stays
		/// "0".
		/// </summary>
		private static string AddHexPrefix(bool hexPrefix, bool uppercase, uint i, string s)
		{
			if (hexPrefix && i > 0)
			{
				s = (uppercase ? "0X" : "0x") + s;
			}
			return s;
		}

		/// <summary>
		/// Adds one leading "0" only when # is set and the value is non-zero.
		/// </summary>
		private static string AddOctalPrefix(bool poundPrefix, uint i, string s)
		{
			if (poundPrefix && i > 0)
			{
				s = "0" + s;
			}
			return s;
		}

	}
	#endregion
	
	#region SoundexFunctionNode
	//	InputParameters { Text }
	//	OutputParameters { Text }
	//	enum opcode { Soundex= 63}; 

	class SoundexFunctionNode : FunctionNode
	{
		internal SoundexFunctionNode()
		{
		}

		internal static SoundexFunctionNode CreateNode(BinaryReader reader)
		{
			return new SoundexFunctionNode();
		}

		internal override void Write(BinaryWriter writer)
		{
			base.Write(writer);
			writer.Write((uint)FormulaFunctionType.Soundex);
		}

		internal override void ToText(FormulaContext context)
		{
			string phrase = context.TextStack.Pop();
			context.TextStack.Push("Soundex(" + phrase + ")");
		}

		/// <summary>
		/// Passes an empty string to GetSoundexCode when coercion fails or the value is not a
		/// string, so this function never pushes DBNull itself.
		/// </summary>
		internal override void DataEvaluate(FormulaContext context)
		{
			FormulaOperand phrase = context.ValueStack.Pop();
			bool validPhrase = FormulaOperandCoercions.TryCoerce(phrase, FormulaOperandType.Text, context);

			string stringValue = phrase.Value as string;
			if (!validPhrase || stringValue == null)
			{
				stringValue = string.Empty;
			}

			FormulaOperand result = new FormulaOperand();
            result.Value = PhoneticConverter.GetSoundexCode(stringValue);
			result.OperandType = FormulaOperandType.Text;

			context.ValueStack.Push(result);
		}

		internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
		{
			TrackCopyHelper1(context, FormulaOperandType.Text);
		}
	}
	#endregion
	
	#region UserInGroupFunctionNode
    //	InputParameters { Text or Id, Text or Id }
    //	OutputParameters { Boolean }
	//	enum opcode { UserInGroup= 64}; 
	
	class UserInGroupFunctionNode : FunctionNode
	{
		internal UserInGroupFunctionNode()
		{
		}

		internal static UserInGroupFunctionNode CreateNode(BinaryReader reader)
		{
			return new UserInGroupFunctionNode();
		}

		internal override void Write(BinaryWriter writer)
		{
			base.Write(writer);
			writer.Write((uint)FormulaFunctionType.UserInGroup);
		}

        internal override void ToText(FormulaContext context)
        {
            string group = context.TextStack.Pop();
            string user = context.TextStack.Pop();
            context.TextStack.Push("UserInGroup(" + user + "," + group + ")");
        }

		//	The users and group ids coming in taken as object (i.e. either a string or a Pivotal Id)
		internal override void DataEvaluate(FormulaContext context)
        {
			FormulaOperand group = context.ValueStack.Pop();
			FormulaOperand user = context.ValueStack.Pop();
			FormulaOperand result = new FormulaOperand();
			// The result starts false and stays false for null operands, DBNull, values of other
			// types, a user other than the current one or an unmatched group.
			result.Value = false;
            result.OperandType = FormulaOperandType.Boolean;

			//	We have a valid user
			if (user.Value != null && group.Value != null)
			{
				//	The current user is the user being evaluated, i.e. the way this function is called by the Relationship Object model, the
				//	user is the one evaluated, and no one else.
				if ((user.Value.GetType() == typeof(string) && context.UserProfile.UserName.Equals((string)user.Value, StringComparison.OrdinalIgnoreCase)) ||
					(user.Value.GetType() == typeof(Engine.Id) && context.UserProfile.UserId == (Engine.Id)user.Value))
				{
					// The group is a name (i.e. a string)
					if (group.Value.GetType() == typeof(string))
					{
						// Searches the SecurityGroupCollection returned by the profile for the
						// first group whose name matches case-insensitively.
						SecurityGroupCollection groupCollection = context.UserProfile.GetMetaCollection<SecurityGroupCollection>();
						foreach (Engine.Types.Security.SecurityGroup securityGroup in groupCollection)
						{
							if (securityGroup.Name.Equals((string)group.Value, StringComparison.OrdinalIgnoreCase))
							{
								result.Value = true;
								break;
							}
						}
					}
					// The group is an Id
					else if (group.Value.GetType() == typeof(Engine.Id))
					{
						// Same search matched by Id equality instead of name.
						SecurityGroupCollection groupCollection = context.UserProfile.GetMetaCollection<SecurityGroupCollection>();
						foreach (Engine.Types.Security.SecurityGroup securityGroup in groupCollection)
						{
							if (securityGroup.Id == (Engine.Id)group.Value)
							{
								result.Value = true;
								break;
							}
						}
					}
				}
			}

			context.ValueStack.Push(result);
        }
	
		internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
		{
			TrackCopyHelper2(context, FormulaOperandType.Boolean);
		}

    }
    #endregion
    
    #region RoundToFunctionNode
    //	InputParameters { Currency or Double, Integer }
    //	OutputParameters { Currency or Double }
	//	enum opcode { RoundTo= 65}; 
	
	class RoundToFunctionNode : FunctionNode
	{
		internal RoundToFunctionNode()
		{
		}

		internal static RoundToFunctionNode CreateNode(BinaryReader reader)
		{
			return new RoundToFunctionNode();
		}

		internal override void Write(BinaryWriter writer)
		{
		    base.Write(writer);
			writer.Write((uint)FormulaFunctionType.RoundTo);
		}
		
		internal override void ToText(FormulaContext context)
        {
            string precision = context.TextStack.Pop();
            string source = context.TextStack.Pop();
            context.TextStack.Push("RoundTo(" + source + "," + precision + ")");
        }
		
		internal override void DataEvaluate(FormulaContext context)
        {
			// Pops the number of digits first because it was pushed after the value.
			FormulaOperand precision = context.ValueStack.Pop();
			FormulaOperand source = context.ValueStack.Pop();
			FormulaOperand result = new FormulaOperand();
			
			object sourceObject;
			object precisionObject;
			if(!FormulaOperand.TryChangeValueType(source.Value, typeof(double), context.UserProfile.CultureInfo, out sourceObject) ||
				!FormulaOperand.TryChangeValueType(precision.Value, typeof(int), context.UserProfile.CultureInfo, out precisionObject))
			{
				result.Value = System.DBNull.Value;
			}
			else
			{
				int precisionValue = (int)precisionObject;
                // Math.Round on a double accepts only 0 to 15 digits, so the count is clamped: 20
                // becomes 15 and -2 becomes 0.
                precisionValue = Math.Max(0, Math.Min(15, precisionValue));
				// Midpoints round away from zero, so 2.5 gives 3 and -2.5 gives -3 at zero digits,
				// rather than banker's rounding.
				result.Value = Math.Round((double)sourceObject, precisionValue, MidpointRounding.AwayFromZero);
			}

			// The operand type follows the source, even when the value is DBNull: Currency stays
			// Currency and anything else becomes Double.
			if (source.OperandType == FormulaOperandType.Currency)
			{
				result.OperandType = FormulaOperandType.Currency;
			}
			else
			{
				result.OperandType = FormulaOperandType.Double;
			}
			context.ValueStack.Push(result);
        }
		
		internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
		{
			// Pops the two argument entries, precision first as it is on top.
			FormulaStackEntry precision = context.FormulaStack.Pop();
			FormulaStackEntry source = context.FormulaStack.Pop();
			
			FormulaStackEntry augmentedFormulaStackEntry = new FormulaStackEntry();
			
            // Nodes are recombined in postfix order (source, precision, then this node), matching
            // the order DataEvaluate pops them.
            augmentedFormulaStackEntry.FormulaNodes.AddRange(source.FormulaNodes);
            augmentedFormulaStackEntry.FormulaNodes.AddRange(precision.FormulaNodes);
           
            augmentedFormulaStackEntry.FormulaNodes.Add(this);
            
            // The tracked result type is copied from the source entry, mirroring DataEvaluate's
            // Currency-or-Double choice.
            augmentedFormulaStackEntry.ResultType = source.ResultType;
			context.FormulaStack.Push(augmentedFormulaStackEntry);
		}
    }
    #endregion
    
    #region NowGmtFunctionNode
    //	InputParameters { }
    //	OutputParameters { DateTime }
	//	enum opcode { NowGMT= 66}; 
	
	class NowGmtFunctionNode : FunctionNode
	{
		internal NowGmtFunctionNode()
		{
		}

		internal static NowGmtFunctionNode CreateNode(BinaryReader reader)
		{
			return new NowGmtFunctionNode();
		}

		internal override void Write(BinaryWriter writer)
		{
			base.Write(writer);
			writer.Write((uint)FormulaFunctionType.NowGmt);
		}
		
		internal override void ToText(FormulaContext context)
        {
			context.TextStack.Push("NowGMT()");
        }
		
		internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand result = new FormulaOperand();
            // Read on every evaluation, so each evaluation of the formula yields the current UTC
            // instant.
            result.Value = DateTime.UtcNow;
            result.OperandType = FormulaOperandType.DateTime;
            context.ValueStack.Push(result);
        }
		
		internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
		{
			TrackCopyHelper(context, FormulaOperandType.DateTime);
		}
	}
	#endregion
	
	#region LocalizeStringFunctionNode
    //	InputParameters { Text, Id or Text, Text }
    //	OutputParameters { Text }
	//	enum opcode { LocalizeString= 67}; 
	
	class LocalizeStringFunctionNode : FunctionNode
	{
		internal LocalizeStringFunctionNode()
		{
		}

		internal static LocalizeStringFunctionNode CreateNode(BinaryReader reader)
		{
			return new LocalizeStringFunctionNode();
		}

		internal override void Write(BinaryWriter writer)
		{
			base.Write(writer);
			writer.Write((uint)FormulaFunctionType.LocalizeString);
		}
		
		internal override void ToText(FormulaContext context)
        {
            string defaultValue = context.TextStack.Pop();
            string bundle = context.TextStack.Pop();
            string key = context.TextStack.Pop();
            context.TextStack.Push("LocalizeString(" + key + "," + bundle + "," + defaultValue + ")");
        }
		
		/// <summary>
		/// Looks up a string by key in a named ResourceBundle and falls back to the default value
		/// when the lookup cannot be made or finds nothing.
		/// </summary>
		internal override void DataEvaluate(FormulaContext context)
        {
			FormulaOperand defaultValue = context.ValueStack.Pop();
			FormulaOperand bundle = context.ValueStack.Pop();
			FormulaOperand key = context.ValueStack.Pop();
			
			bool isTypeOfText;
			isTypeOfText = FormulaOperandCoercions.TryCoerce(key, FormulaOperandType.Text, context);

			bool isTypeOfId;
			// Despite its name, this flag reports whether the bundle operand coerced to Text.
			isTypeOfId = FormulaOperandCoercions.TryCoerce(bundle, FormulaOperandType.Text, context);


			bool isTypeOfDefault;
			isTypeOfDefault = FormulaOperandCoercions.TryCoerce(defaultValue, FormulaOperandType.Text, context);

			FormulaOperand result = new FormulaOperand();

			// If the key or bundle cannot become text, the default is used when it coerced, else
			// DBNull.
			if (!isTypeOfText || !isTypeOfId)
			{
				if (isTypeOfDefault)
				{
					result.Value = defaultValue.Value;
				}
				else
				{
					result.Value = System.DBNull.Value;
				}
			}
			else
			{
				// DBNull is turned into null so the string casts below succeed; a DBNull default
				// therefore comes back as null.
				key.Value = key.Value != System.DBNull.Value ? key.Value : null;
				bundle.Value = bundle.Value != System.DBNull.Value ? bundle.Value : null;
				defaultValue.Value = defaultValue.Value != System.DBNull.Value ? defaultValue.Value : null;

				ResourceBundle resourceBundle = null;

				try
				{
					// GetMetaItem may throw ArgumentOutOfRangeException for an unknown bundle
					// name; that case is treated like a missing bundle.
					resourceBundle = context.UserProfile.GetMetaItem<ResourceBundle>((string)bundle.Value);
				}
				catch (ArgumentOutOfRangeException)
				{
					// ignore this exception
				}

				// Both a missing bundle and a missing key fall back to the default value.
				if ((resourceBundle != null) && (resourceBundle.HasString((string)key.Value)))
				{
					result.Value = resourceBundle.GetString((string)key.Value);
				}
				else
				{
					result.Value = defaultValue.Value;
				}
			}
			result.OperandType = FormulaOperandType.Text;
			context.ValueStack.Push(result);
        }
		
		internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
		{
			TrackCopyHelper3(context, FormulaOperandType.Text);
		}
	}
	#endregion
}
