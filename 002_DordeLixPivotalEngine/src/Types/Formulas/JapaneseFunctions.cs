/*
 * Formula nodes for Japanese string functions. JapaneseConvertFunctionNode pops a text and a flag,
 * coerces them and pushes the Text result of its subclass's Convert. JapaneseTestFunctionNode pops
 * a text, a 1-based position and a length, and pushes whether every character in that range passes
 * its subclass's Test. Both write their function type after the base node data and render as
 * "Name(args)". JapaneseText holds static helpers for half- to full-width conversion and back,
 * kana shifting through parallel strings, and character class tests.
 */
namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Base of HanToZen, ZenToHan, HiraToKata and KataToHira(string, preserveASCII): the compiled
    /// formula holds both arguments, and the result is Text (empty for an empty value).
    /// </summary>
    internal abstract class JapaneseConvertFunctionNode : FunctionNode
    {
        /// <summary>
        /// The function type is kept so that Write can serialise it and ToText can name the
        /// function.
        /// </summary>
        private readonly FormulaFunctionType m_functionType;

        protected JapaneseConvertFunctionNode(FormulaFunctionType functionType)
        {
            m_functionType = functionType;
        }

        /// <summary>
        /// This is called only with a string text, after coercion has succeeded.
        /// </summary>
        protected abstract string Convert(string text, bool preserveAscii);

        internal override void Write(BinaryWriter writer)
        {
            // The base node data comes first, then the function type as a uint. Whatever reads the
            // node back must use this order.
            base.Write(writer);
            writer.Write((uint)m_functionType);
        }

        internal override void ToText(FormulaContext context)
        {
            // Arguments are pushed left to right, so the last one pops first. For a call like
            // HanToZen(x, y), "y" pops before "x".
            string preserveAscii = context.TextStack.Pop();
            string text = context.TextStack.Pop();

            // Concatenating the enum uses its ToString, which gives the member name, or the number
            // if the value is undefined.
            context.TextStack.Push(m_functionType + "(" + text + "," + preserveAscii + ")");
        }

        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand preserveAscii = context.ValueStack.Pop();
            FormulaOperand text = context.ValueStack.Pop();

            // If coercion fails or the value is not a string (DBNull, for example), the result is
            // an empty string, not an error.
            bool coerceResult = FormulaOperandCoercions.TryCoerce(text, FormulaOperandType.Text, context);
            object preserve;

            FormulaOperand result = new FormulaOperand();

            if (!coerceResult || !(text.Value is string))
            {
                result.Value = string.Empty;
            }
            else
            {
                // An empty or unconvertible flag counts as false.
                bool preserveFlag = FormulaOperand.TryChangeValueType(preserveAscii.Value, typeof(bool), context.UserProfile.CultureInfo, out preserve) && (bool)preserve;
                result.Value = Convert((string)text.Value, preserveFlag);
            }

            // The result is always Text, failures included.
            result.OperandType = FormulaOperandType.Text;

            context.ValueStack.Push(result);
        }

        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker,
            string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            TrackCopyHelper2(context, FormulaOperandType.Text);
        }
    }

    /// <summary>
    /// Base of IsKana, IsZenKana, IsZenHira, IsHalfAlNumKana and IsZen(string, pos, len), checked
    /// like IsAlphabetic: the 1-based range must lie inside the text and every character in it pass.
    /// </summary>
    internal abstract class JapaneseTestFunctionNode : FunctionNode
    {
        private readonly FormulaFunctionType m_functionType;

        protected JapaneseTestFunctionNode(FormulaFunctionType functionType)
        {
            m_functionType = functionType;
        }

        /// <summary>
        /// Test is called once per character in the checked range.
        /// </summary>
        protected abstract bool Test(char c);

        internal override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write((uint)m_functionType);
        }

        internal override void ToText(FormulaContext context)
        {
            // The three arguments are popped in reverse: length, then position, then text.
            string length = context.TextStack.Pop();
            string position = context.TextStack.Pop();
            string text = context.TextStack.Pop();

            context.TextStack.Push(m_functionType + "(" + text + "," + position + "," + length + ")");
        }

        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand length = context.ValueStack.Pop();
            FormulaOperand position = context.ValueStack.Pop();
            FormulaOperand str = context.ValueStack.Pop();

            bool coerceResult1 = FormulaOperandCoercions.TryCoerce(str, FormulaOperandType.Text, context);
            bool coerceResult2 = FormulaOperandCoercions.TryCoerce(position, FormulaOperandType.Integer, context);
            bool coerceResult3 = FormulaOperandCoercions.TryCoerce(length, FormulaOperandType.Integer, context);

            FormulaOperand result = new FormulaOperand();
            // The result is false unless every check below passes.
            result.Value = false;

            if (coerceResult1 && coerceResult2 && coerceResult3 && str.Value is string)
            {
                string s = (string)str.Value;
                // Converts the 1-based position to 0-based. A DBNull position starts at the first
                // character. A DBNull length gives 0, which always fails the count check.
                int startIndex = position.Value != DBNull.Value ? (int)position.Value - 1 : 0;
                int count = length.Value != DBNull.Value ? (int)length.Value : 0;

                // For example, with "アイウ", position 2 and length 2 give startIndex 1 and count 2,
                // and 3 <= 3, so イ and ウ are tested. Position 3 with length 2 ends at 4 > 3, so
                // the result is false.
                if (startIndex >= 0 && count >= 1 && (startIndex + count) <= s.Length)
                {
                    result.Value = true;

                    for (int i = startIndex; i < startIndex + count; i++)
                    {
                        if (!Test(s[i]))
                        {
                            result.Value = false;
                            break;
                        }
                    }
                }
            }

            // The result is always Boolean, failures included.
            result.OperandType = FormulaOperandType.Boolean;

            context.ValueStack.Push(result);
        }

        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker,
            string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            TrackCopyHelper3(context, FormulaOperandType.Boolean);
        }
    }

    /// <summary>
    /// Character classes and width and kana conversions of Japanese text.
    /// </summary>
    internal static class JapaneseText
    {
        // Full-width forms of the half-width katakana block U+FF61..U+FF9F, in code order.
        private const string s_halfKanaToFull = "。「」、・ヲァィゥェォャュョッーアイウエオカキクケコサシスセソタチツテトナニヌネノハヒフヘホマミムメモヤユヨラリルレロワン゛゜";
        /// <summary>
        /// The voiced form of each of these kana is the next code point (カ+1 = ガ). For the bases in
        /// s_semiVoicedBases the semi-voiced form is two code points on (ハ+2 = パ).
        /// </summary>
        private const string s_voicedBases = "カキクケコサシスセソタチツテトハヒフヘホ";
        private const string s_semiVoicedBases = "ハヒフヘホ";

        /// <summary>
        /// Hiragana and Katakana are used for membership tests. ShiftKana can map by index between
        /// any two strings.
        /// </summary>
        internal const string Hiragana = "ぁあぃいぅうぇえぉおかがきぎくぐけげこごさざしじすずせぜそぞただちぢっつづてでとどなにぬねのはばぱひびぴふぶぷへべぺほぼぽまみむめもゃやゅゆょよらりるれろゎわゐゑをんゔゕゖゝゞ";
        internal const string Katakana = "ァアィイゥウェエォオカガキギクグケゲコゴサザシジスズセゼソゾタダチヂッツヅテデトドナニヌネノハバパヒビピフブプヘベペホボポマミムメモャヤュユョヨラリルレロヮワヰヱヲンヴヵヶヽヾ";

        internal static string HanToZen(string text, bool preserveAscii)
        {
            StringBuilder builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // For a half-width katakana, its offset in the block indexes the table. For
                // example, ｶ (U+FF76) is offset 21, which gives カ.
                if (c >= '\uFF61' && c <= '\uFF9F')
                {
                    char full = s_halfKanaToFull[c - '\uFF61'];
                    // At the end of the text, '\0' stands in for the next char, so no mark can
                    // match.
                    char mark = i + 1 < text.Length ? text[i + 1] : '\0';
                    // A following voiced or semi-voiced mark joins the kana before it.
                    if (mark == '\uFF9E' && (s_voicedBases.IndexOf(full) >= 0 || full == 'ウ'))
                    {
                        // ｶﾞ gives カ+1 = ガ. ｳﾞ gives ヴ, which is not ウ+1, so it is handled
                        // separately. i++ consumes the mark.
                        full = full == 'ウ' ? 'ヴ' : (char)(full + 1);
                        i++;
                    }
                    else if (mark == '\uFF9F' && s_semiVoicedBases.IndexOf(full) >= 0)
                    {
                        // ﾊﾟ gives ハ+2 = パ. A mark that joins nothing is translated on its own
                        // through the table.
                        full = (char)(full + 2);
                        i++;
                    }
                    builder.Append(full);
                }
                else if (!preserveAscii && c == ' ')
                {
                    // When ASCII is not preserved, a space becomes the ideographic space U+3000.
                    builder.Append('\u3000');
                }
                else if (!preserveAscii && c >= '!' && c <= '~')
                {
                    // The offset maps '!'..'~' onto U+FF01..U+FF5E. For example, 'A' (0x41)
                    // becomes 'Ａ' (0xFF21).
                    builder.Append((char)(c + 0xFEE0));
                }
                else
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

        internal static string ZenToHan(string text, bool preserveAscii)
        {
            StringBuilder builder = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                // The table lookup comes first. Otherwise キ, whose code point minus one is カ,
                // would be split as a voiced カ.
                int index = s_halfKanaToFull.IndexOf(c);
                if (index >= 0)
                {
                    builder.Append((char)('\uFF61' + index));
                }
                else if (c == 'ヴ')
                {
                    // ヴ becomes two half-width chars, so the output can be longer than the input.
                    builder.Append("\uFF73\uFF9E");
                }
                else if (s_voicedBases.IndexOf((char)(c - 1)) >= 0)
                {
                    // ガ-1 = カ, so the output is ｶ followed by the voiced mark. The voiced test
                    // runs before the semi-voiced one.
                    builder.Append((char)('\uFF61' + s_halfKanaToFull.IndexOf((char)(c - 1)))).Append('\uFF9E');
                }
                else if (s_semiVoicedBases.IndexOf((char)(c - 2)) >= 0)
                {
                    // パ-2 = ハ gives ﾊﾟ. ピ-1 is ビ, not a base, so ピ reaches this branch and gives
                    // ﾋﾟ.
                    builder.Append((char)('\uFF61' + s_halfKanaToFull.IndexOf((char)(c - 2)))).Append('\uFF9F');
                }
                else if (!preserveAscii && c == '\u3000')
                {
                    builder.Append(' ');
                }
                else if (!preserveAscii && c >= '\uFF01' && c <= '\uFF5E')
                {
                    // This reverses the 0xFEE0 shift of HanToZen for full-width ASCII.
                    builder.Append((char)(c - 0xFEE0));
                }
                else
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

        internal static string ShiftKana(string text, string from, string to)
        {
            StringBuilder builder = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                int index = from.IndexOf(c);
                // A char found in from is replaced by the char at the same index in to. Any other
                // char is copied as is.
                builder.Append(index >= 0 ? to[index] : c);
            }
            return builder.ToString();
        }

        internal static bool IsZenHira(char c)
        {
            // The prolonged sound mark ー counts as both hiragana and katakana.
            return Hiragana.IndexOf(c) >= 0 || c == 'ー';
        }

        internal static bool IsZenKana(char c)
        {
            return Katakana.IndexOf(c) >= 0 || c == 'ー';
        }

        internal static bool IsHalfKana(char c)
        {
            // The range starts at U+FF66, so the five half-width punctuation marks U+FF61..U+FF65
            // are not kana.
            return c >= '\uFF66' && c <= '\uFF9F';
        }

        internal static bool IsKana(char c)
        {
            return IsZenHira(c) || IsZenKana(c) || IsHalfKana(c);
        }

        internal static bool IsHalfAlNumKana(char c)
        {
            // Only ASCII letters and digits count, since c must be below 0x80. Accented Latin
            // letters fail.
            return (c < 0x80 && char.IsLetterOrDigit(c)) || IsHalfKana(c);
        }

        /// <summary>
        /// For example, 'A' and 'é' are not full width, 'Ａ' (U+FF21) is, and half-width ｱ (U+FF71)
        /// is not.
        /// </summary>
        internal static bool IsZen(char c)
        {
            // Everything but ASCII, Latin-1 and the half-width forms block is full width.
            return c > '\u00FF' && !(c >= '\uFF61' && c <= '\uFFDC') && !(c >= '\uFFE8' && c <= '\uFFEE');
        }
    }
}
