/*
 * Decides how formula operands change type, using two kinds of table. The first is a flat list of
 * single conversions, used when a specific target type is requested. The second is a rule set per
 * operator that pairs a conversion for each operand with the type of the result. The static
 * constructor builds every Type2Type converter once and shares the same instances across the list
 * and all rule sets; after it runs, the three private tables are only read. TryCoerce with a
 * target type lets the first matching converter that succeeds rewrite the operand in place. The
 * operator variants find the operator's rule set, match the operands' types with Combo read as
 * Text, convert them and report the result type; the Coerce and Get methods throw when nothing
 * fits. Promote works apart from all of this, on the CLR types of the stored values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Pivotal.Core;

namespace DordeLix.Pivotal.Engine.Types.Formulas
{
	/// <summary>
	/// Has no instance state. Every method reads the tables at the bottom, which only the static
	/// constructor writes. The runtime runs that constructor once before first use, so the tables
	/// are complete before any lookup runs.
	/// </summary>
	internal static class FormulaOperandCoercions
	{
		/// <summary>
		/// Each converter is created once, and the same object is then placed in s_coercions and in
		/// many rules. A property set on one instance, such as NonNull, therefore holds everywhere
		/// that instance is used.
		/// </summary>
		static FormulaOperandCoercions()
		{
			Text2Text text2Text = new Text2Text();
			// The NonNull copies appear only in the Plus, Minus, Times and Divide rules.
			// Comparisons, And/Or, UnaryMinus and the plain coercion list use the instances
			// without it. What NonNull changes is decided inside Type2Type.
			Text2Text nonNullText2Text = new Text2Text { NonNull = true };
			Text2Memo text2Memo = new Text2Memo();
			Text2Integer text2Integer = new Text2Integer();
			// Text2Choice is never added to s_coercions; only Equal and NotEqual use it, to turn
			// text compared with a choice into a Choice. A direct TryCoerce from Text to Choice
			// therefore finds no entry for that pair and returns false.
			Text2Choice text2Choice = new Text2Choice();
			// Text2Combo appears only in s_coercions, under the Combo target, and in no operator
			// rule.
			Text2Combo text2Combo = new Text2Combo();

			Memo2Text memo2Text = new Memo2Text();
			Memo2Text nonNullMemo2Text = new Memo2Text { NonNull = true };
			Memo2Memo memo2Memo = new Memo2Memo();
			// Like Text2Choice, Memo2Choice serves only the Equal and NotEqual rules and is absent
			// from s_coercions.
			Memo2Choice memo2Choice = new Memo2Choice();

			Integer2Text integer2Text = new Integer2Text();
			Integer2Text nonNullInteger2Text = new Integer2Text { NonNull = true };
			Integer2Integer integer2Integer = new Integer2Integer();
			Integer2Integer nonNullInteger2Integer = new Integer2Integer { NonNull = true };
			// Integer2Currency is used only in s_coercions. In the arithmetic rules an Integer
			// beside a Currency stays Integer while the result is typed Currency.
			Integer2Currency integer2Currency = new Integer2Currency();
			Integer2Double integer2Double = new Integer2Double();
			// This NonNull Integer-to-Double copy is used where an Integer meets a Time in Plus
			// and Minus, and for the left side of Integer / Integer. That left side is why 7 / 2
			// is typed Double rather than Integer.
			Integer2Double nonNullInteger2Double = new Integer2Double { NonNull = true };
			Integer2Time integer2Time = new Integer2Time();
			Integer2Choice integer2Choice = new Integer2Choice();
			// Integer2Logical, like Currency2Logical, Double2Logical and Boolean2Logical, is used
			// by the And and Or rules and by the Logical group of s_coercions.
			Integer2Logical integer2Logical = new Integer2Logical();

			Id2Text id2Text = new Id2Text();
			Id2Text nonNullId2Text = new Id2Text { NonNull = true };
			Id2Id id2Id = new Id2Id();
			// Id keeps its type only against Id or Null in Equal/NotEqual and in Plus. Plus of two
			// Ids, through these NonNull copies, is typed Text. Against text an Id is read through
			// Id2Text.
			Id2Id nonNullId2Id = new Id2Id { NonNull = true };

			Currency2Text currency2Text = new Currency2Text();
			Currency2Text nonNullCurrency2Text = new Currency2Text { NonNull = true };
			Currency2Double currency2Double = new Currency2Double();
			Currency2Currency currency2Currency = new Currency2Currency();
			Currency2Currency nonNullCurrency2Currency = new Currency2Currency { NonNull = true };
			Currency2Logical currency2Logical = new Currency2Logical();

			Double2Text double2Text = new Double2Text();
			Double2Text nonNullDouble2Text = new Double2Text { NonNull = true };
			Double2Integer double2Integer = new Double2Integer();
			Double2Currency double2Currency = new Double2Currency();
			Double2Double double2Double = new Double2Double();
			Double2Double nonNullDouble2Double = new Double2Double { NonNull = true };
			Double2Time double2Time = new Double2Time();
			Double2Logical double2Logical = new Double2Logical();

			Boolean2Text boolean2Text = new Boolean2Text();
			Boolean2Text nonNullBoolean2Text = new Boolean2Text { NonNull = true };
			Boolean2Boolean boolean2Boolean = new Boolean2Boolean();
			Boolean2Logical boolean2Logical = new Boolean2Logical();

			Date2Text date2Text = new Date2Text();
			Date2Text nonNullDate2Text = new Date2Text { NonNull = true };
			Date2Date date2Date = new Date2Date();
			Date2Date nonNullDate2Date = new Date2Date { NonNull = true };
			// Date2DateTime lives only in s_coercions. The rules that compare Date with DateTime
			// instead keep each side in its own type, pairing date2Date with dateTime2DateTime.
			// DateTime2Date below is likewise used only in the list.
			Date2DateTime date2DateTime = new Date2DateTime();

			Time2Text time2Text = new Time2Text();
			Time2Text nonNullTime2Text = new Time2Text { NonNull = true };
			Time2Time time2Time = new Time2Time();
			Time2Time nonNullTime2Time = new Time2Time { NonNull = true };

			DateTime2Text dateTime2Text = new DateTime2Text();
			DateTime2Text nonNullDateTime2Text = new DateTime2Text { NonNull = true };
			DateTime2Date dateTime2Date = new DateTime2Date();
			// DateTime2Time is the only DateTime converter that reduces the value inside a rule.
			// When a Time is compared with a DateTime, by ordering or by equality, the DateTime
			// side becomes a Time.
			DateTime2Time dateTime2Time = new DateTime2Time();
			DateTime2DateTime dateTime2DateTime = new DateTime2DateTime();
			DateTime2DateTime nonNullDateTime2DateTime = new DateTime2DateTime { NonNull = true };

			Choice2Text choice2Text = new Choice2Text();
			Choice2Text nonNullChoice2Text = new Choice2Text { NonNull = true };
			Choice2Integer choice2Integer = new Choice2Integer();
			Choice2Choice choice2Choice = new Choice2Choice();
			Choice2Choice nonNullChoice2Choice = new Choice2Choice { NonNull = true };

			Combo2Text combo2Text = new Combo2Text();
			// Combo converts only to Text and to itself. No operator rule lists Combo, because the
			// operator lookups read a Combo operand as Text.
			Combo2Combo combo2Combo = new Combo2Combo();

			// Graphic and Binary values have no converter to any other type. Outside the plain
			// list they appear only in Equal/NotEqual, and only paired with Null.
			Graphic2Graphic graphic2Graphic = new Graphic2Graphic();

			Binary2Binary binary2Binary = new Binary2Binary();

			Logical2Text logical2Text = new Logical2Text();
			Logical2Text nonNullLogical2Text = new Logical2Text { NonNull = true };
			Logical2Boolean logical2Boolean = new Logical2Boolean();
			Logical2Logical logical2Logical = new Logical2Logical();

			// The Null converters give each target group in s_coercions except Logical an entry
			// whose source is Null. Null2Null is used mostly in Equal/NotEqual so that typed
			// values can be compared with Null.
			Null2Text null2Text = new Null2Text();
			Null2Memo null2Memo = new Null2Memo();
			Null2Integer null2Integer = new Null2Integer();
			Null2Id null2Id = new Null2Id();
			Null2Currency null2Currency = new Null2Currency();
			Null2Double null2Double = new Null2Double();
			Null2Boolean null2Boolean = new Null2Boolean();
			Null2Date null2Date = new Null2Date();
			Null2Time null2Time = new Null2Time();
			Null2DateTime null2DateTime = new Null2DateTime();
			Null2Choice null2Choice = new Null2Choice();
			Null2Combo null2Combo = new Null2Combo();
			Null2Graphic null2Graphic = new Null2Graphic();
			Null2Binary null2Binary = new Null2Binary();
			Null2Null null2Null = new Null2Null();

			// The list is scanned front to back. The first converter whose source and target match
			// and whose own TryCoerce succeeds wins, so order matters wherever two entries share a
			// source and target. Going by the converter names, the entries run in target groups:
			// Text, Memo, Integer, Id, Double, Currency, Boolean, Date, Time, DateTime, Choice,
			// Combo, Logical, Null, Graphic, Binary.
			s_coercions = new List<Type2Type>();
			s_coercions.Add(text2Text);
			s_coercions.Add(memo2Text);
			s_coercions.Add(integer2Text);
			s_coercions.Add(id2Text);
			s_coercions.Add(currency2Text);
			s_coercions.Add(double2Text);
			s_coercions.Add(boolean2Text);
			s_coercions.Add(logical2Text);
			s_coercions.Add(date2Text);
			s_coercions.Add(time2Text);
			s_coercions.Add(dateTime2Text);
			s_coercions.Add(choice2Text);
			s_coercions.Add(combo2Text);
			s_coercions.Add(null2Text);
			s_coercions.Add(memo2Memo);
			s_coercions.Add(text2Memo);
			s_coercions.Add(null2Memo);
			s_coercions.Add(integer2Integer);
			s_coercions.Add(text2Integer);
			s_coercions.Add(double2Integer);
			s_coercions.Add(choice2Integer);
			s_coercions.Add(null2Integer);
			s_coercions.Add(id2Id);
			s_coercions.Add(null2Id);
			// The Double group holds only Integer, Currency, Double and Null sources.
			// ConvertFloatNode asks TryCoerce for Double, so a value of any other type, such as
			// Logical, Date or Choice, yields an empty string there.
			s_coercions.Add(integer2Double);
			s_coercions.Add(currency2Double);
			s_coercions.Add(double2Double);
			s_coercions.Add(null2Double);
			// The Currency group feeds ConvertCurrencyNode in the same way: Integer, Currency,
			// Double and Null sources convert, and any other type becomes an empty string there.
			s_coercions.Add(integer2Currency);
			s_coercions.Add(currency2Currency);
			s_coercions.Add(double2Currency);
			s_coercions.Add(null2Currency);
			s_coercions.Add(boolean2Boolean);
			s_coercions.Add(logical2Boolean);
			s_coercions.Add(null2Boolean);
			s_coercions.Add(date2Date);
			s_coercions.Add(dateTime2Date);
			s_coercions.Add(null2Date);
			s_coercions.Add(integer2Time);
			s_coercions.Add(double2Time);
			s_coercions.Add(time2Time);
			s_coercions.Add(dateTime2Time);
			s_coercions.Add(null2Time);
			s_coercions.Add(dateTime2DateTime);
			s_coercions.Add(date2DateTime);
			s_coercions.Add(null2DateTime);
			s_coercions.Add(choice2Choice);
			s_coercions.Add(integer2Choice);
			s_coercions.Add(null2Choice);
			s_coercions.Add(combo2Combo);
			s_coercions.Add(text2Combo);
			s_coercions.Add(null2Combo);
			s_coercions.Add(integer2Logical);
			s_coercions.Add(currency2Logical);
			s_coercions.Add(double2Logical);
			s_coercions.Add(boolean2Logical);
			s_coercions.Add(logical2Logical);
			// Null2Null is the only entry with a Null target.
			s_coercions.Add(null2Null);
			s_coercions.Add(graphic2Graphic);
			s_coercions.Add(null2Graphic);
			s_coercions.Add(binary2Binary);
			s_coercions.Add(null2Binary);

			// Rules per operator. BinaryOperandCoercion overrides neither Equals nor GetHashCode,
			// so each HashSet compares rules by reference and keeps every added object. A lookup
			// returns the first matching rule in enumeration order, which HashSet does not promise
			// to match insertion order. Two rules with the same pair of source types would
			// therefore make the choice between them unspecified.
			s_binaryCoercions = new Dictionary<FormulaOperatorType, HashSet<BinaryOperandCoercion>>();
			s_binaryCoercions[FormulaOperatorType.Plus] = new HashSet<BinaryOperandCoercion>();
			// Plus with a Text or Memo operand is concatenation: both sides become Text and the
			// result is Text, as for Text + Integer or Date + Memo. Id, Currency, Double, Boolean,
			// Date, Time, DateTime, Choice and Logical join only when the other side is Text or
			// Memo.
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullText2Text, nonNullText2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullText2Text, nonNullMemo2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullText2Text, nonNullInteger2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullText2Text, nonNullId2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullText2Text, nonNullCurrency2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullText2Text, nonNullDouble2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullText2Text, nonNullBoolean2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullText2Text, nonNullDate2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullText2Text, nonNullTime2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullText2Text, nonNullDateTime2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullText2Text, nonNullChoice2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullText2Text, nonNullLogical2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullMemo2Text, nonNullText2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullInteger2Text, nonNullText2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullId2Text, nonNullText2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullCurrency2Text, nonNullText2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullDouble2Text, nonNullText2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullBoolean2Text, nonNullText2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullDate2Text, nonNullText2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullTime2Text, nonNullText2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullDateTime2Text, nonNullText2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullChoice2Text, nonNullText2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullLogical2Text, nonNullText2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullMemo2Text, nonNullMemo2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullMemo2Text, nonNullInteger2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullMemo2Text, nonNullId2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullMemo2Text, nonNullCurrency2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullMemo2Text, nonNullDouble2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullMemo2Text, nonNullBoolean2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullMemo2Text, nonNullDate2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullMemo2Text, nonNullTime2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullMemo2Text, nonNullDateTime2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullMemo2Text, nonNullChoice2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullMemo2Text, nonNullLogical2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullInteger2Text, nonNullMemo2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullId2Text, nonNullMemo2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullCurrency2Text, nonNullMemo2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullDouble2Text, nonNullMemo2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullBoolean2Text, nonNullMemo2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullDate2Text, nonNullMemo2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullTime2Text, nonNullMemo2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullDateTime2Text, nonNullMemo2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullChoice2Text, nonNullMemo2Text, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullLogical2Text, nonNullMemo2Text, FormulaOperandType.Text));
			// Numeric Plus. Integer + Integer stays Integer, a Double without Currency gives
			// Double, and any Currency gives Currency. Adding an Integer to a Date, Time, DateTime
			// or Choice keeps that type, as does adding a Double to a Date, Time or DateTime. Time
			// always takes its number as a Double, so in Time + 1 the 1 is converted to Double
			// first.
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullInteger2Integer, nonNullInteger2Integer, FormulaOperandType.Integer));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullInteger2Integer, nonNullCurrency2Currency, FormulaOperandType.Currency));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullInteger2Integer, nonNullDouble2Double, FormulaOperandType.Double));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullInteger2Integer, nonNullDate2Date, FormulaOperandType.Date));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullInteger2Double, nonNullTime2Time, FormulaOperandType.Time));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullInteger2Integer, nonNullDateTime2DateTime, FormulaOperandType.DateTime));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullInteger2Integer, nonNullChoice2Choice, FormulaOperandType.Choice));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullCurrency2Currency, nonNullInteger2Integer, FormulaOperandType.Currency));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullDouble2Double, nonNullInteger2Integer, FormulaOperandType.Double));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullDate2Date, nonNullInteger2Integer, FormulaOperandType.Date));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullTime2Time, nonNullInteger2Double, FormulaOperandType.Time));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullDateTime2DateTime, nonNullInteger2Integer, FormulaOperandType.DateTime));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullChoice2Choice, nonNullInteger2Integer, FormulaOperandType.Choice));
			// Id + Id keeps both sides as Id but types the result as Text.
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullId2Id, nonNullId2Id, FormulaOperandType.Text));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullCurrency2Currency, nonNullCurrency2Currency, FormulaOperandType.Currency));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullCurrency2Currency, nonNullDouble2Double, FormulaOperandType.Currency));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullDouble2Double, nonNullCurrency2Currency, FormulaOperandType.Currency));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullDouble2Double, nonNullDouble2Double, FormulaOperandType.Double));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullDouble2Double, nonNullDate2Date, FormulaOperandType.Date));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullDouble2Double, nonNullTime2Time, FormulaOperandType.Time));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullDouble2Double, nonNullDateTime2DateTime, FormulaOperandType.DateTime));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullDate2Date, nonNullDouble2Double, FormulaOperandType.Date));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullTime2Time, nonNullDouble2Double, FormulaOperandType.Time));
			s_binaryCoercions[FormulaOperatorType.Plus].Add(new BinaryOperandCoercion(nonNullDateTime2DateTime, nonNullDouble2Double, FormulaOperandType.DateTime));

			// Minus has no text rules, and number-with-date pairs allow the date only on the left:
			// Date - 3 is a Date, while 3 - Date matches nothing. The same holds for Choice -
			// Integer. Two Dates, two Times or two DateTimes, and Date with DateTime in either
			// order, give Integer.
			s_binaryCoercions[FormulaOperatorType.Minus] = new HashSet<BinaryOperandCoercion>();
			s_binaryCoercions[FormulaOperatorType.Minus].Add(new BinaryOperandCoercion(nonNullInteger2Integer, nonNullInteger2Integer, FormulaOperandType.Integer));
			s_binaryCoercions[FormulaOperatorType.Minus].Add(new BinaryOperandCoercion(nonNullInteger2Integer, nonNullCurrency2Currency, FormulaOperandType.Currency));
			s_binaryCoercions[FormulaOperatorType.Minus].Add(new BinaryOperandCoercion(nonNullInteger2Integer, nonNullDouble2Double, FormulaOperandType.Double));
			s_binaryCoercions[FormulaOperatorType.Minus].Add(new BinaryOperandCoercion(nonNullCurrency2Currency, nonNullInteger2Integer, FormulaOperandType.Currency));
			s_binaryCoercions[FormulaOperatorType.Minus].Add(new BinaryOperandCoercion(nonNullDouble2Double, nonNullInteger2Integer, FormulaOperandType.Double));
			s_binaryCoercions[FormulaOperatorType.Minus].Add(new BinaryOperandCoercion(nonNullDate2Date, nonNullInteger2Integer, FormulaOperandType.Date));
			s_binaryCoercions[FormulaOperatorType.Minus].Add(new BinaryOperandCoercion(nonNullTime2Time, nonNullInteger2Double, FormulaOperandType.Time));
			s_binaryCoercions[FormulaOperatorType.Minus].Add(new BinaryOperandCoercion(nonNullDateTime2DateTime, nonNullInteger2Integer, FormulaOperandType.DateTime));
			s_binaryCoercions[FormulaOperatorType.Minus].Add(new BinaryOperandCoercion(nonNullChoice2Choice, nonNullInteger2Integer, FormulaOperandType.Choice));
			s_binaryCoercions[FormulaOperatorType.Minus].Add(new BinaryOperandCoercion(nonNullCurrency2Currency, nonNullCurrency2Currency, FormulaOperandType.Currency));
			s_binaryCoercions[FormulaOperatorType.Minus].Add(new BinaryOperandCoercion(nonNullCurrency2Currency, nonNullDouble2Double, FormulaOperandType.Currency));
			s_binaryCoercions[FormulaOperatorType.Minus].Add(new BinaryOperandCoercion(nonNullDouble2Double, nonNullCurrency2Currency, FormulaOperandType.Currency));
			s_binaryCoercions[FormulaOperatorType.Minus].Add(new BinaryOperandCoercion(nonNullDouble2Double, nonNullDouble2Double, FormulaOperandType.Double));
			s_binaryCoercions[FormulaOperatorType.Minus].Add(new BinaryOperandCoercion(nonNullDate2Date, nonNullDouble2Double, FormulaOperandType.Date));
			s_binaryCoercions[FormulaOperatorType.Minus].Add(new BinaryOperandCoercion(nonNullTime2Time, nonNullDouble2Double, FormulaOperandType.Time));
			s_binaryCoercions[FormulaOperatorType.Minus].Add(new BinaryOperandCoercion(nonNullDateTime2DateTime, nonNullDouble2Double, FormulaOperandType.DateTime));
			s_binaryCoercions[FormulaOperatorType.Minus].Add(new BinaryOperandCoercion(nonNullDate2Date, nonNullDate2Date, FormulaOperandType.Integer));
			s_binaryCoercions[FormulaOperatorType.Minus].Add(new BinaryOperandCoercion(nonNullDate2Date, nonNullDateTime2DateTime, FormulaOperandType.Integer));
			s_binaryCoercions[FormulaOperatorType.Minus].Add(new BinaryOperandCoercion(nonNullDateTime2DateTime, nonNullDate2Date, FormulaOperandType.Integer));
			s_binaryCoercions[FormulaOperatorType.Minus].Add(new BinaryOperandCoercion(nonNullTime2Time, nonNullTime2Time, FormulaOperandType.Integer));
			s_binaryCoercions[FormulaOperatorType.Minus].Add(new BinaryOperandCoercion(nonNullDateTime2DateTime, nonNullDateTime2DateTime, FormulaOperandType.Integer));

			// Times accepts only Integer, Double and Currency. Integer × Integer stays Integer, a
			// Double without Currency gives Double, and any Currency gives Currency, including
			// Currency × Currency.
			s_binaryCoercions[FormulaOperatorType.Times] = new HashSet<BinaryOperandCoercion>();
			s_binaryCoercions[FormulaOperatorType.Times].Add(new BinaryOperandCoercion(nonNullInteger2Integer, nonNullInteger2Integer, FormulaOperandType.Integer));
			s_binaryCoercions[FormulaOperatorType.Times].Add(new BinaryOperandCoercion(nonNullInteger2Integer, nonNullCurrency2Currency, FormulaOperandType.Currency));
			s_binaryCoercions[FormulaOperatorType.Times].Add(new BinaryOperandCoercion(nonNullInteger2Integer, nonNullDouble2Double, FormulaOperandType.Double));
			s_binaryCoercions[FormulaOperatorType.Times].Add(new BinaryOperandCoercion(nonNullCurrency2Currency, nonNullInteger2Integer, FormulaOperandType.Currency));
			s_binaryCoercions[FormulaOperatorType.Times].Add(new BinaryOperandCoercion(nonNullDouble2Double, nonNullInteger2Integer, FormulaOperandType.Double));
			s_binaryCoercions[FormulaOperatorType.Times].Add(new BinaryOperandCoercion(nonNullCurrency2Currency, nonNullDouble2Double, FormulaOperandType.Currency));
			s_binaryCoercions[FormulaOperatorType.Times].Add(new BinaryOperandCoercion(nonNullDouble2Double, nonNullCurrency2Currency, FormulaOperandType.Currency));
			s_binaryCoercions[FormulaOperatorType.Times].Add(new BinaryOperandCoercion(nonNullDouble2Double, nonNullDouble2Double, FormulaOperandType.Double));
			s_binaryCoercions[FormulaOperatorType.Times].Add(new BinaryOperandCoercion(nonNullCurrency2Currency, nonNullCurrency2Currency, FormulaOperandType.Currency));

			// Divide differs from Times. Integer / Integer converts the left side to Double and
			// gives Double. Currency / Currency and Double / Currency also give Double. Currency
			// over Integer or Double, and Integer over Currency, give Currency.
			s_binaryCoercions[FormulaOperatorType.Divide] = new HashSet<BinaryOperandCoercion>();
			s_binaryCoercions[FormulaOperatorType.Divide].Add(new BinaryOperandCoercion(nonNullInteger2Double, nonNullInteger2Integer, FormulaOperandType.Double));
			s_binaryCoercions[FormulaOperatorType.Divide].Add(new BinaryOperandCoercion(nonNullInteger2Integer, nonNullCurrency2Currency, FormulaOperandType.Currency));
			s_binaryCoercions[FormulaOperatorType.Divide].Add(new BinaryOperandCoercion(nonNullInteger2Integer, nonNullDouble2Double, FormulaOperandType.Double));
			s_binaryCoercions[FormulaOperatorType.Divide].Add(new BinaryOperandCoercion(nonNullCurrency2Currency, nonNullInteger2Integer, FormulaOperandType.Currency));
			s_binaryCoercions[FormulaOperatorType.Divide].Add(new BinaryOperandCoercion(nonNullDouble2Double, nonNullInteger2Integer, FormulaOperandType.Double));
			s_binaryCoercions[FormulaOperatorType.Divide].Add(new BinaryOperandCoercion(nonNullCurrency2Currency, nonNullCurrency2Currency, FormulaOperandType.Double));
			s_binaryCoercions[FormulaOperatorType.Divide].Add(new BinaryOperandCoercion(nonNullCurrency2Currency, nonNullDouble2Double, FormulaOperandType.Currency));
			s_binaryCoercions[FormulaOperatorType.Divide].Add(new BinaryOperandCoercion(nonNullDouble2Double, nonNullCurrency2Currency, FormulaOperandType.Double));
			s_binaryCoercions[FormulaOperatorType.Divide].Add(new BinaryOperandCoercion(nonNullDouble2Double, nonNullDouble2Double, FormulaOperandType.Double));

			// Each ordering operator gets its own set, though the sets share converters. If either
			// side is Text or Memo, both sides are read as text, so 10 > "9" is a text comparison.
			// Otherwise numbers keep their types, Date stays beside DateTime, Time with DateTime
			// reduces the DateTime to Time, and Choice meets Choice or Integer. No rule here holds
			// Null, Graphic or Binary, and Id, Boolean and Logical appear only beside text.
			foreach (FormulaOperatorType operatorType in new FormulaOperatorType[] { FormulaOperatorType.GreaterThan, FormulaOperatorType.GreaterThanOrEqual, FormulaOperatorType.LessThan, FormulaOperatorType.LessThanOrEqual })
			{
				s_binaryCoercions[operatorType] = new HashSet<BinaryOperandCoercion>();
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, memo2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, integer2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, id2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, currency2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, double2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, boolean2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, date2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, time2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, dateTime2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, choice2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, logical2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Text, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(integer2Text, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(id2Text, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(currency2Text, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(double2Text, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(boolean2Text, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(date2Text, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(time2Text, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(dateTime2Text, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(choice2Text, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(logical2Text, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Text, memo2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Text, integer2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Text, id2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Text, currency2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Text, double2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Text, boolean2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Text, date2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Text, time2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Text, dateTime2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Text, choice2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Text, logical2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(integer2Text, memo2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(id2Text, memo2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(currency2Text, memo2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(double2Text, memo2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(boolean2Text, memo2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(date2Text, memo2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(time2Text, memo2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(dateTime2Text, memo2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(choice2Text, memo2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(logical2Text, memo2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(integer2Integer, integer2Integer, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(integer2Integer, currency2Currency, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(integer2Integer, double2Double, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(integer2Integer, choice2Choice, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(currency2Currency, integer2Integer, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(double2Double, integer2Integer, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(choice2Choice, integer2Integer, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(currency2Currency, currency2Currency, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(double2Double, double2Double, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(date2Date, date2Date, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(date2Date, dateTime2DateTime, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(dateTime2DateTime, date2Date, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(time2Time, time2Time, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(time2Time, dateTime2Time, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(dateTime2Time, time2Time, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(dateTime2DateTime, dateTime2DateTime, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(choice2Choice, choice2Choice, FormulaOperandType.Logical));
			}
			// Equal and NotEqual differ from ordering in three ways. Memo mostly stays Memo. Text
			// or Memo compared with a Choice is converted to Choice. Null2Null rules let Text,
			// Memo, Integer, Id, Currency, Double, Boolean, Date, Time, DateTime, Choice, Graphic
			// and Binary each be compared with Null, and Null with Null.
			foreach (FormulaOperatorType operatorType in new FormulaOperatorType[] { FormulaOperatorType.Equal, FormulaOperatorType.NotEqual })
			{
				s_binaryCoercions[operatorType] = new HashSet<BinaryOperandCoercion>();
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, memo2Memo, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, integer2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, id2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, currency2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, double2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, boolean2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, date2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, time2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, dateTime2Text, FormulaOperandType.Logical));
				// The text side is turned into a Choice rather than the choice into text, here and
				// in the mirrored Choice-first rule below.
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Choice, choice2Choice, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, logical2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(text2Text, null2Null, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Memo, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(integer2Text, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(id2Text, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(currency2Text, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(double2Text, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(boolean2Text, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(date2Text, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(time2Text, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(dateTime2Text, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(choice2Choice, text2Choice, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(logical2Text, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(null2Null, text2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Text, memo2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Memo, integer2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Memo, id2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Memo, currency2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Memo, double2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Memo, boolean2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Memo, date2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Memo, time2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Memo, dateTime2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Choice, choice2Choice, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Memo, logical2Text, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(memo2Memo, null2Null, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(integer2Text, memo2Memo, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(id2Text, memo2Memo, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(currency2Text, memo2Memo, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(double2Text, memo2Memo, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(boolean2Text, memo2Memo, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(date2Text, memo2Memo, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(time2Text, memo2Memo, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(dateTime2Text, memo2Memo, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(choice2Choice, memo2Choice, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(logical2Logical, memo2Memo, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(null2Null, memo2Memo, FormulaOperandType.Logical));
				// Integer may meet Double or Currency in either order. As in the ordering rules,
				// Currency with Double has no rule.
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(integer2Integer, integer2Integer, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(integer2Integer, double2Double, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(integer2Integer, choice2Choice, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(integer2Integer, null2Null, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(integer2Integer, currency2Currency, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(double2Double, integer2Integer, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(choice2Choice, integer2Integer, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(null2Null, integer2Integer, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(currency2Currency, integer2Integer, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(id2Id, id2Id, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(id2Id, null2Null, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(null2Null, id2Id, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(currency2Currency, currency2Currency, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(currency2Currency, null2Null, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(null2Null, currency2Currency, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(double2Double, double2Double, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(double2Double, null2Null, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(null2Null, double2Double, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(boolean2Boolean, boolean2Boolean, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(boolean2Boolean, null2Null, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(null2Null, boolean2Boolean, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(date2Date, date2Date, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(date2Date, dateTime2DateTime, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(date2Date, null2Null, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(dateTime2DateTime, date2Date, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(null2Null, date2Date, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(time2Time, time2Time, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(time2Time, dateTime2Time, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(time2Time, null2Null, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(dateTime2Time, time2Time, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(null2Null, time2Time, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(dateTime2DateTime, dateTime2DateTime, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(dateTime2DateTime, null2Null, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(null2Null, dateTime2DateTime, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(choice2Choice, choice2Choice, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(choice2Choice, null2Null, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(null2Null, choice2Choice, FormulaOperandType.Logical));
				// Graphic and Binary can be tested only against Null; Graphic = Graphic and Binary
				// = Binary match no rule.
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(graphic2Graphic, null2Null, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(null2Null, graphic2Graphic, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(binary2Binary, null2Null, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(null2Null, binary2Binary, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(null2Null, null2Null, FormulaOperandType.Logical));
			}

			// And and Or accept Integer, Currency, Double, Boolean and Logical in any pair and
			// convert both sides to Logical. Text, dates, Choice and Null have no rule, so a text
			// operand fails to coerce here.
			foreach (FormulaOperatorType operatorType in new FormulaOperatorType[] { FormulaOperatorType.And, FormulaOperatorType.Or})
			{
				s_binaryCoercions[operatorType] = new HashSet<BinaryOperandCoercion>();
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(integer2Logical, integer2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(integer2Logical, currency2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(integer2Logical, double2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(integer2Logical, boolean2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(integer2Logical, logical2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(currency2Logical, integer2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(double2Logical, integer2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(boolean2Logical, integer2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(logical2Logical, integer2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(currency2Logical, currency2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(currency2Logical, double2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(currency2Logical, boolean2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(currency2Logical, logical2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(double2Logical, currency2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(boolean2Logical, currency2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(logical2Logical, currency2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(double2Logical, double2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(double2Logical, boolean2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(double2Logical, logical2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(boolean2Logical, double2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(logical2Logical, double2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(boolean2Logical, boolean2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(boolean2Logical, logical2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(logical2Logical, boolean2Logical, FormulaOperandType.Logical));
				s_binaryCoercions[operatorType].Add(new BinaryOperandCoercion(logical2Logical, logical2Logical, FormulaOperandType.Logical));
			}


			// Only UnaryMinus has unary rules, and each keeps its type: Integer, Currency or
			// Double.
			s_unaryCoercions = new Dictionary<FormulaOperatorType, HashSet<UnaryOperandCoercion>>();
			s_unaryCoercions[FormulaOperatorType.UnaryMinus] = new HashSet<UnaryOperandCoercion>();
			s_unaryCoercions[FormulaOperatorType.UnaryMinus].Add(new UnaryOperandCoercion(integer2Integer, FormulaOperandType.Integer));
			s_unaryCoercions[FormulaOperatorType.UnaryMinus].Add(new UnaryOperandCoercion(currency2Currency, FormulaOperandType.Currency));
			s_unaryCoercions[FormulaOperatorType.UnaryMinus].Add(new UnaryOperandCoercion(double2Double, FormulaOperandType.Double));
		}

		/// <summary>
		/// Picks a rule without converting anything: the first rule in the operator's set whose two
		/// source types match. Only TryCoerce goes on to try a later rule when a conversion fails.
		/// </summary>
		internal static BinaryOperandCoercion GetBinaryOperandCoercion(FormulaOperatorType operatorType, FormulaOperandType operandType1, FormulaOperandType operandType2)
		{
			// Combo is matched as Text because no rule lists Combo. The operand types themselves
			// stay unchanged, so the error below still reports Combo.
			FormulaOperandType combo2Text1 = operandType1 == FormulaOperandType.Combo ? FormulaOperandType.Text : operandType1;
			FormulaOperandType combo2Text2 = operandType2 == FormulaOperandType.Combo ? FormulaOperandType.Text : operandType2;
			// For an operator the constructor gave no set, the dictionary indexer throws
			// KeyNotFoundException before the formatted message below is reached.
			foreach (BinaryOperandCoercion binaryOperandCoercion in s_binaryCoercions[operatorType])
			{
				if ((combo2Text1 == binaryOperandCoercion.Operand1Types.SourceType) && (combo2Text2 == binaryOperandCoercion.Operand2Types.SourceType))
				{
					return binaryOperandCoercion;
				}
			}
			throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, CoreResource.FormulaUnsupportedOperatorCoercions, operatorType, operandType1, operandType2));
		}

		/// <summary>
		/// Does the same lookup for one operand against s_unaryCoercions. That table has a set only
		/// for UnaryMinus, so any other operator throws KeyNotFoundException.
		/// </summary>
		internal static UnaryOperandCoercion GetUnaryOperandCoercion(FormulaOperatorType operatorType, FormulaOperandType operandType)
		{
			FormulaOperandType combo2Text = operandType == FormulaOperandType.Combo ? FormulaOperandType.Text : operandType;
			foreach (UnaryOperandCoercion unaryOperandCoercion in s_unaryCoercions[operatorType])
			{
				if (combo2Text == unaryOperandCoercion.OperandTypes.SourceType)
				{
					return unaryOperandCoercion;
				}
			}
			throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, CoreResource.FormulaUnsupportedOperatorCoercion, operatorType, operandType));
		}

		/// <summary>
		/// Throws ArgumentException, unlike the operator overloads, which throw
		/// InvalidOperationException. The message names the operand's current type and the
		/// requested type.
		/// </summary>
		internal static void Coerce(FormulaOperand operand, FormulaOperandType newType, FormulaContext context)
		{
			if (!TryCoerce(operand, newType, context))
			{
				throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, CoreResource.FormulaUnsupportedCoercion, operand.OperandType, newType));
			}
		}

		/// <summary>
		/// Matches operand.OperandType exactly, with no Combo-to-Text mapping, so a Combo operand
		/// can use only entries whose source is Combo. A converter that matches but fails does not
		/// end the search; the loop goes on to later entries before returning false.
		/// </summary>
		internal static bool TryCoerce(FormulaOperand operand, FormulaOperandType newType, FormulaContext context)
		{
			foreach (Type2Type type2Type in s_coercions)
			{
				if ((operand.OperandType == type2Type.SourceType) && (newType == type2Type.TargetType))
				{
					// The converter works on the operand itself. Callers such as ConvertFloatNode
					// read the converted Value from the same object after a true result.
					if (type2Type.TryCoerce(operand, context))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Throws InvalidOperationException, naming the operator and the operand's type, when no
		/// unary rule both matches and converts.
		/// </summary>
		internal static FormulaOperandType Coerce(FormulaOperatorType operatorType, FormulaOperand operand, FormulaContext context)
		{
			FormulaOperandType result;
			if (TryCoerce(operatorType, operand, context, out result))
			{
				return result;
			}
			throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, CoreResource.FormulaUnsupportedOperatorCoercion, operatorType, operand.OperandType));
		}

		internal static bool TryCoerce(FormulaOperatorType operatorType, FormulaOperand operand, FormulaContext context, out FormulaOperandType operandType)
		{
			// Unlike GetUnaryOperandCoercion, this both matches and converts. A rule whose
			// conversion fails lets the search continue to later rules.
			FormulaOperandType combo2Text = operand.OperandType == FormulaOperandType.Combo ? FormulaOperandType.Text : operand.OperandType;
			foreach (UnaryOperandCoercion unaryOperandCoercion in s_unaryCoercions[operatorType])
			{
				if ((combo2Text == unaryOperandCoercion.OperandTypes.SourceType) && unaryOperandCoercion.OperandTypes.TryCoerce(operand, context))
				{
					operandType = unaryOperandCoercion.ResultType;
					return true;
				}
			}
			// NoType marks the failure for callers that read the out value anyway.
			operandType = FormulaOperandType.NoType;
			return false;
		}

		/// <summary>
		/// Wraps the binary TryCoerce. When no rule both matches and converts, it throws
		/// InvalidOperationException naming the operator and both original operand types.
		/// </summary>
		internal static FormulaOperandType Coerce(FormulaOperatorType operatorType, FormulaOperand operand1, FormulaOperand operand2, FormulaContext context)
		{
			FormulaOperandType result;
			if (TryCoerce(operatorType, operand1, operand2, context, out result))
			{
				return result;
			}
			throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, CoreResource.FormulaUnsupportedOperatorCoercions, operatorType, operand1.OperandType, operand2.OperandType));
		}

		/// <summary>
		/// Combo is read as Text on either side, as in GetBinaryOperandCoercion. An operator
		/// without a set throws KeyNotFoundException at the indexer.
		/// </summary>
		internal static bool TryCoerce(FormulaOperatorType operatorType, FormulaOperand operand1, FormulaOperand operand2, FormulaContext context, out FormulaOperandType operandType)
		{
			FormulaOperandType combo2Text1 = operand1.OperandType == FormulaOperandType.Combo ? FormulaOperandType.Text : operand1.OperandType;
			FormulaOperandType combo2Text2 = operand2.OperandType == FormulaOperandType.Combo ? FormulaOperandType.Text : operand2.OperandType;
			foreach (BinaryOperandCoercion binaryOperandCoercion in s_binaryCoercions[operatorType])
			{
				if ((combo2Text1 == binaryOperandCoercion.Operand1Types.SourceType) && (combo2Text2 == binaryOperandCoercion.Operand2Types.SourceType))
				{
					// && short-circuits, so operand2 is converted only after operand1 succeeds. If
					// operand2 then fails, the loop moves on with operand1 left as its converter
					// produced it.
					if (binaryOperandCoercion.Operand1Types.TryCoerce(operand1, context) && binaryOperandCoercion.Operand2Types.TryCoerce(operand2, context))
					{
						operandType = binaryOperandCoercion.ResultType;
						return true;
					}
				}
			}
			operandType = FormulaOperandType.NoType;
			return false;
		}

		/// <summary>
		/// Adjusts stored values by their CLR types, ignoring OperandType. The first switch changes
		/// operand1 to suit operand2; the second then changes operand2 to suit the possibly updated
		/// operand1. For example, Int32 5 with "x" becomes "5" and "x", Byte 3 with Int32 7 becomes
		/// Int32 3, and Int32 4 with a Double becomes 4.0.
		/// </summary>
		internal static void Promote(FormulaOperand operand1, FormulaOperand operand2, FormulaContext context)
		{
			// Only a C# null skips promotion. DBNull passes this check, reports the type name
			// System.DBNull and so matches no case.
			if ((operand2.Value != null) && (operand1.Value != null))
			{
				switch (operand2.Value.GetType().FullName)
				{
					case "System.String":
					{
						if (operand1.Value != DBNull.Value)
						{
							// Uses the user's culture, so 1.5 becomes "1,5" under a comma-decimal
							// culture. Convert.ChangeType throws InvalidCastException for a value
							// that does not implement IConvertible, and nothing here catches it.
							operand1.Value = Convert.ChangeType(operand1.Value, typeof(string), context.UserProfile.CultureInfo);
						}
						break;
					}
					// A DateTime partner only widens an Int32 to double and never turns it into a
					// date. A Byte beside a Double or DateTime is left as it is.
					case "System.DateTime":
					case "System.Double":
					{
						if (operand1.Value.GetType().FullName == "System.Int32")
						{
							operand1.Value = (double)((int)operand1.Value);
						}
						break;
					}
					case "System.Int32":
					{
						// Only Byte is widened toward Int32; every other pairing in this case is
						// left unchanged.
						if (operand1.Value.GetType().FullName == "System.Byte")
						{
							operand1.Value = (int)((byte)operand1.Value);
						}
						break;
					}
				}
				// Switches on operand1's type after the first pass. For Int32 5 with "x", operand1
				// is now String, so operand2, already a string, goes through Convert.ChangeType
				// once more and comes back unchanged.
				switch (operand1.Value.GetType().FullName)
				{
					case "System.String":
					{
						if (operand2.Value != DBNull.Value)
						{
							operand2.Value = Convert.ChangeType(operand2.Value, typeof(string), context.UserProfile.CultureInfo);
						}
						break;
					}
					case "System.DateTime":
					case "System.Double":
					{
						if (operand2.Value.GetType().FullName == "System.Int32")
						{
							operand2.Value = (double)((int)operand2.Value);
						}
						break;
					}
					case "System.Int32":
					{
						if (operand2.Value.GetType().FullName == "System.Byte")
						{
							operand2.Value = (int)((byte)operand2.Value);
						}
						break;
					}
				}
			}
		}

		/// <summary>
		/// Conversion list used by the single-operand TryCoerce. It is scanned in order, so the
		/// position of each entry decides which of two same-typed converters is tried first.
		/// </summary>
		private static List<Type2Type> s_coercions;

		/// <summary>
		/// Binary rules per operator. Each set is created in the static constructor, and operators
		/// with no set make the lookups throw KeyNotFoundException.
		/// </summary>
		private static Dictionary<FormulaOperatorType, HashSet<BinaryOperandCoercion>> s_binaryCoercions;

		/// <summary>
		/// Unary rules per operator; the static constructor fills only the UnaryMinus set.
		/// </summary>
		private static Dictionary<FormulaOperatorType, HashSet<UnaryOperandCoercion>> s_unaryCoercions;
	}
}
