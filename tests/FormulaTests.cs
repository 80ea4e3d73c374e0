/*
 * Tests the engine's formulas in three ways: a compiled node stream is read and written back and
 * its text is checked, operators and functions are evaluated against one DataRow, and a computed
 * column is recomputed on data loaded through a SystemProxyServer running on loopback. Write and
 * Read frame node streams the way Formula.Create expects them. Evaluate runs nodes in postfix
 * order on one FormulaContext's value stack. The first two tests need no server, but building Jane
 * creates a SystemClient for the fixed local URI.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.ServerProxy;
using DordeLix.Pivotal.Engine.Types.DataTemplates;
using DordeLix.Pivotal.Engine.Types.Formulas;
using Pivotal.Private.Core;
using Pivotal.ProxyServer;
using Xunit;

namespace DordeLix.Pivotal.Engine.Tests
{
    public class FormulaTests
    {
        /// <summary>
        /// Each node serialises itself through the shared BinaryWriter, so the output is the plain
        /// concatenation of the node records in list order.
        /// </summary>
        private static byte[] Write(IEnumerable<FormulaNode> nodes)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.Unicode))
            {
                foreach (FormulaNode node in nodes)
                {
                    node.Write(writer);
                }
            }
            // ToArray is called after the using block has closed the writer and its stream; a
            // MemoryStream still returns its bytes once closed.
            return stream.ToArray();
        }

        // Formula.Create reads an int length and then the compiled stream.
        private static Formula Read(byte[] bytes)
        {
            // The length prefix comes first, so a 10-byte stream becomes a 14-byte blob with the
            // value 10 in its first four bytes.
            var blob = new byte[4 + bytes.Length];
            BitConverter.GetBytes(bytes.Length).CopyTo(blob, 0);
            bytes.CopyTo(blob, 4);
            return Formula.Create(new StreamReaderHelper(blob), null);
        }

        // A user of the shipped sample system (stubs/BusinessServer/SampleSystem.xml).
        private static readonly UserProfile Jane = new SystemClient(new Uri("http://localhost:8080/"), "Sample", "SAMPLE\\jane", "secret").UserProfile;

        /// <summary>
        /// Nodes are given in postfix order. Operand nodes push values and operator or function
        /// nodes pop theirs, so qty, price and Times leave one product on the stack.
        /// </summary>
        private static FormulaOperand Evaluate(DataRow row, params FormulaNode[] nodes)
        {
            // Column nodes read from CurrentDataRow, so every Evaluate call sees the same row.
            var context = new FormulaContext(Jane, null) { CurrentDataRow = row };
            foreach (FormulaNode node in nodes)
            {
                node.DataEvaluate(context);
            }
            // A well-formed postfix sequence leaves exactly one value. Too few operators leave
            // extra values and fail here, not in the caller's assertion.
            Assert.Single(context.ValueStack);
            return context.ValueStack.Pop();
        }

        private static TrackColumnNode Field(string name, FormulaOperandType type)
        {
            return new TrackColumnNode { ColumnName = name, ColumnType = type };
        }

        private static IntegerNode Int(int value) { return new IntegerNode { Integer = value }; }
        private static StringNode Str(string value) { return new StringNode { String = value }; }

        /// <summary>
        /// This is the exact FormulaText expected for the node list in the first test. Changing how
        /// any node kind renders as text, or changing that list, means this string must change too.
        /// </summary>
        private const string ExpectedText =
            "(Not Null = HEX:0000000000000102 > 1.25 != Null And Today() < Now() Or \"x\" Contains \"X\") >= Length(Year(Date(1,2,2024))) Or HanToZen(\"ｶﾞ\",false) <= \"x\" Or Null() Or v";

        [Fact]
        public void StreamOfEveryNodeKindReadsToTextAndWritesBackToTheSameBytes()
        {
            // The Id built from these eight bytes appears in the expected text as
            // HEX:0000000000000102.
            var id = Id.Create(new byte[] { 0, 0, 0, 0, 0, 0, 1, 2 });
            var nodes = new List<FormulaNode>
            {
                new NullNode(), new FixedStringNode { String = "fix" }, new NumberNode { Number = 2.5 },
                new PlusOperatorNode(),
                new DateNode { Date = new DateTime(2024, 2, 29) }, new TimeNode { Time = new DateTime(1900, 1, 1, 13, 14, 15) },
                new MinusOperatorNode(),
                new StringNode { String = "a\"b" }, Int(7), new TimesOperatorNode(),
                new BooleanNode { Boolean = true }, new TimestampNode { Timestamp = new DateTime(2020, 1, 2, 3, 4, 5, 6) },
                new DivideOperatorNode(), new UnaryMinusOperatorNode(), new LeftParenthesisNode(), new RightParenthesisNode(), new CommaNode(),
                new NullValueNode(), new IdNode { Id = id }, new EqualOperatorNode(),
                new CurrencyNode { Amount = 1.25 }, new TypedNullNode { OperandType = FormulaOperandType.Integer }, new NotEqualOperatorNode(),
                new GreaterThanOperatorNode(), new TodayFunctionNode(), new NowFunctionNode(), new LessThanOperatorNode(),
                new AndOperatorNode(), new NotOperatorNode(), Str("x"), Str("X"), new ContainsOperatorNode(), new OrOperatorNode(),
                new NullOperatorNode(), new ParenthesesFunctionNode(),
                Int(1), Int(2), Int(2024), new DateFunctionNode(), new YearFunctionNode(), new LengthFunctionNode(), new GreaterThanOrEqualOperatorNode(),
                Str("ｶﾞ"), new BooleanNode(), new HanToZenFunctionNode(), Str("x"), new LessThanOrEqualOperatorNode(),
                new OrOperatorNode(), new NullFunctionNode(), new OrOperatorNode(),
                new WorkflowVariableNode { VariableName = "v" }, new ForeignKeyColumnRef2Node(), new OrOperatorNode(),
                new TableIdNode { TableId = id }, new ConvertChoiceNode(), new FormatSpecialNode { ColumnId = id },
                new FormatDiscNode(), new UtcDateNode(), new UtcTimeNode(), new ConvertFloatNode(), new ConvertCurrencyNode(),
            };
            byte[] bytes = Write(nodes);

            Formula formula = Read(bytes);

            // Count and node types are checked first, so a reader that skips or merges a node
            // fails here before the byte comparison.
            Assert.Equal(nodes.Count, formula.FormulaNodes.Count);
            for (int i = 0; i < nodes.Count; i++)
            {
                Assert.IsType(nodes[i].GetType(), formula.FormulaNodes[i]);
            }
            // Writing the read nodes again must give the same bytes, which shows that no node kind
            // loses a field between read and write.
            Assert.Equal(bytes, Write(formula.FormulaNodes));
            Assert.Equal(ExpectedText, formula.FormulaText);
        }

        /// <summary>
        /// The row mixes column types on purpose. Status is a byte, for choice arithmetic, and Note
        /// is DBNull, for the null-operand cases.
        /// </summary>
        private static DataRow Row()
        {
            var table = new DataTable("Order");
            table.Columns.Add("Qty", typeof(int));
            table.Columns.Add("Price", typeof(double));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Due", typeof(DateTime));
            table.Columns.Add("Paid", typeof(bool));
            table.Columns.Add("Status", typeof(byte));
            table.Columns.Add("Note", typeof(string));
            // 2024-03-10 is a Sunday; the DayOfWeek assertion below depends on this date.
            return table.Rows.Add(4, 2.5, "Widget", new DateTime(2024, 3, 10), false, (byte)2, DBNull.Value);
        }

        [Fact]
        public void FunctionsEvaluateOnADataRow()
        {
            DataRow row = Row();
            TrackColumnNode qty = Field("Qty", FormulaOperandType.Integer), price = Field("Price", FormulaOperandType.Double);
            TrackColumnNode name = Field("Name", FormulaOperandType.Text), due = Field("Due", FormulaOperandType.Date);
            TrackColumnNode paid = Field("Paid", FormulaOperandType.Boolean), status = Field("Status", FormulaOperandType.Choice);
            TrackColumnNode note = Field("Note", FormulaOperandType.Text);

            // arithmetic
            Assert.Equal(10.0, Evaluate(row, qty, price, new TimesOperatorNode()).Value);
            Assert.Equal(-4, Evaluate(row, qty, new UnaryMinusOperatorNode()).Value);
            // Division by zero is expected to return the dividend, 4.0, while Remainder by zero on
            // the next lines is expected to give DBNull.
            Assert.Equal(4.0, Evaluate(row, qty, Int(0), new DivideOperatorNode()).Value);
            // Truncate rounds toward zero, so -2.5 becomes -2, not -3.
            Assert.Equal(-2, Evaluate(row, price, new UnaryMinusOperatorNode(), new TruncateFunctionNode()).Value);
            Assert.Equal(DBNull.Value, Evaluate(row, qty, Int(0), new RemainderFunctionNode()).Value);
            // text
            Assert.Equal("Wid", Evaluate(row, name, Int(3), new LeftFunctionNode()).Value);
            Assert.Equal(6, Evaluate(row, name, new LengthFunctionNode()).Value);
            // The arguments come in the order search, replacement, text: "dg" in "Widget" becomes
            // "DG", giving "WiDGet".
            Assert.Equal("WiDGet", Evaluate(row, Str("dg"), Str("DG"), name, new ReplaceFunctionNode()).Value);
            // An empty search string leaves the text unchanged.
            Assert.Equal("Widget", Evaluate(row, name, Str(""), Str("x"), new ReplaceAllFunctionNode()).Value);
            // The expected result uses a comma as the decimal separator.
            Assert.Equal("2,5", Evaluate(row, price, new ConvertFloatNode()).Value);
            // Contains ignores case here: "Widget" contains "DGE".
            Assert.Equal(true, Evaluate(row, name, Str("DGE"), new ContainsOperatorNode()).Value);
            // The half-width ｶ followed by the half-width voiced mark ﾞ becomes the single
            // full-width ガ, and W becomes Ｗ, so the result has two characters.
            Assert.Equal("Ｗガ", Evaluate(row, Str("Wｶﾞ"), new BooleanNode(), new HanToZenFunctionNode()).Value);
            // a tracked WarekiYear is typed as the text it gives
            var tracking = new FormulaContext(Jane, null);
            // AugmentFormula records its result type on the top FormulaStackEntry, so one entry
            // has to be pushed before the call.
            tracking.FormulaStack.Push(new FormulaStackEntry());
            new WarekiYearFunctionNode().AugmentFormula(tracking, null, "Order", null, false);
            Assert.Equal(FormulaOperandType.Text, tracking.FormulaStack.Pop().ResultType);
            Assert.Equal(true, Evaluate(row, Str("abカナ"), Int(3), Int(2), new IsZenKanaFunctionNode()).Value);
            // date
            Assert.Equal(2024, Evaluate(row, due, new YearFunctionNode()).Value);
            // Adding an integer to a date adds days: March 10 plus 2 gives March 12.
            Assert.Equal(new DateTime(2024, 3, 12), Evaluate(row, due, Int(2), new PlusOperatorNode()).Value);
            // 2024-03-10 is a Sunday, and the expected 1 makes Sunday the first day of the week.
            Assert.Equal(1, Evaluate(row, due, new DayOfWeekFunctionNode()).Value);
            // logical, with three-valued And and Not
            Assert.Equal(true, Evaluate(row, paid, new NotOperatorNode()).Value);
            // Paid is false, so And yields false even though the comparison of Note with Null
            // comes on the right side.
            Assert.Equal(false, Evaluate(row, paid, note, new NullNode(), new EqualOperatorNode(), new AndOperatorNode()).Value);
            // If takes the condition, the true value and the false value; Paid is false, so the
            // result is "late".
            Assert.Equal("late", Evaluate(row, paid, Str("paid"), Str("late"), new IfFunctionNode()).Value);
            // choice
            Assert.Equal((byte)5, Evaluate(row, status, Int(3), new PlusOperatorNode()).Value);
            // A choice compares equal to its number written as text.
            Assert.Equal(true, Evaluate(row, status, Str("2"), new EqualOperatorNode()).Value);
            // a null operand: text joining takes a null as empty
            Assert.Equal("!", Evaluate(row, note, Str("!"), new PlusOperatorNode()).Value);
            // a type mismatch
            Assert.ThrowsAny<Exception>(() => Evaluate(row, paid, due, new MinusOperatorNode()));
        }

        [Fact]
        public void AFieldChangeOnATrackedDataSetRecomputesTheDependentColumn()
        {
            // Each run takes a free port, so tests that start a server do not collide.
            using (var server = new SystemProxyServer(TestSystems.FreePort()))
            {
                // The claims are base64 with the padding trimmed, placed as the middle of three
                // dot-separated parts. ProxySignIn takes the bearer path and looks up the user
                // named by the token.
                string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"sub\":\"jane\"}")).TrimEnd('=');
                var token = TokenCredential.Create(new Uri("http://localhost:9000/"), "h." + payload + ".s", "refresh", false);
                var proxy = new SystemProxy(server.Url, "Sample", UserInfo.CreateUser("Client", token));

                // The sample's Person form: Full_Name is computed from First_Name and Last_Name.
                DataTemplate person = proxy.UserProfile.GetMetaItem<DataTemplate>("Person");
                Assert.Equal("First_Name + \" \" + Last_Name", person.PrimaryDataSection.Table.Columns["Full_Name"].ComputationFormula.FormulaText);
                // The record is loaded over HTTP from the proxy server, which signs in with the
                // bearer token on each call.
                DataSet data = proxy.DataService.LoadData(person, Id.Create("00000000000000D1"), null, false);
                DataRow row = data.Tables["Person"].Rows[0];
                Assert.Equal("Grace Hopper", row["Full_Name"]);

                // No call to the proxy comes between these lines, so the new Full_Name is computed
                // on the client from the column's ComputationFormula.
                row["First_Name"] = "Rear Admiral Grace";
                Assert.Equal("Rear Admiral Grace Hopper", row["Full_Name"]);
            }
        }
    }
}
