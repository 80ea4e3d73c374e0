/*
 * Formula function nodes are each serialized by writing the base node data and then the function's
 * type code. Each node also turns argument text back into a call, evaluates against row data, and
 * rewrites formulas so that lookups can be tracked. Every node works in postfix order: arguments
 * are pushed first, so the last argument is popped first from TextStack, ValueStack, ColumnStack
 * and FormulaStack, and one result is pushed back. SQLFind and SQLIndex also pop a column from
 * ColumnStack. When a change event fires on a row other than the one being computed, they answer
 * from that changed row instead of the stored data. The Japanese conversion and test nodes supply
 * only a per-string conversion or a per-character test, each delegating to JapaneseText.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using DordeLix.Pivotal.Engine.Types.Database;
using Pivotal.Core;

namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    /// <summary>
    /// Entry for SQLFind(tableName, uniqueName)
    /// </summary>
    internal class SqlFindFunctionNode : FunctionNode
    {
        internal SqlFindFunctionNode() { }

        /// <summary>
        /// The reader is not consulted, because a SQLFind node carries no data of its own beyond
        /// the type code already used to choose this factory.
        /// </summary>
        internal static SqlFindFunctionNode CreateNode(BinaryReader reader)
        {
            return new SqlFindFunctionNode();
        }

        /// <summary>
        /// Base data is written first and the function type code after it, so anything reading the
        /// stream must take them in that same order.
        /// </summary>
        internal override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write((uint)FormulaFunctionType.SqlFind);
        }

        /// <summary>
        /// The table argument was pushed before the unique name, so the unique name is on top.
        /// Popping them in reverse restores source order, for example ("Orders", "'A1'") gives
        /// SQLFind(Orders,'A1').
        /// </summary>
        internal override void ToText(FormulaContext context)
        {
            string uniqueName = context.TextStack.Pop();
            string tableName = context.TextStack.Pop();

            context.TextStack.Push("SQLFind(" + tableName + "," + uniqueName + ")");
        }

        /// <summary>
        /// Resolves a lookup value to the Id of the matching row. The value to match and the column
        /// to match it in are both taken off their stacks, and an Id-typed operand is pushed
        /// whether or not a match is found.
        /// </summary>
        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand otherData = context.ValueStack.Pop();
            Column fromColumn = context.ColumnStack.Pop();

            FormulaOperand ptrOperand = new FormulaOperand();

            // Different rows mean a change event on another row triggered this evaluation. Only
            // that changed row is considered, so the stored data is not searched on this path.
            if (context.CurrentChangeEventRow != context.CurrentDataRow)
            {
                // possibly set calculated value from change event
                if (context.CurrentChangeEventColumn != null && fromColumn.Name.Equals(
                    context.CurrentChangeEventColumn.ColumnName, StringComparison.OrdinalIgnoreCase)
                        && fromColumn.Table.Name == context.GetDatabaseTableName(context.CurrentChangeEventRow.Table.TableName))
                {
                    // does this column that has changed equal the lookup data?
                    DataRowVersion dataRowVersion = context.CurrentChangeEventRow.HasVersion(DataRowVersion.Proposed) ?
                        DataRowVersion.Proposed : DataRowVersion.Current;

                    // The changed row's proposed version is read when it has one, so an edit that
                    // has not been accepted yet is matched. Equality is judged by the lookup
                    // column's base type, not by object identity.
                    if (FormulaContext.AreEqual(fromColumn.DataType.BaseType, otherData.Value, context.CurrentChangeEventRow[
                        context.CurrentChangeEventColumn, dataRowVersion]))
                    {
                        // The flag records that the result came from the change event. The Id is
                        // read from the changed row's primary key column in the same row version
                        // that was compared.
                        context.SetCalculatedValue = true;
                        ptrOperand.Value = Id.Create(context.CurrentChangeEventRow[fromColumn.Table.PrimaryKeyColumn.Name,
                            dataRowVersion]);
                    }
                }
            }
            else
            {
                // With no change event on another row, the primary key is resolved from the table
                // by the lookup column and value.
                ptrOperand.Value = context.GetPrimaryKeyValue(fromColumn.Table, fromColumn, otherData.Value, true);
            }
            // The operand type is Id on every path, including the change-event path where no match
            // was found and Value was never assigned.
            ptrOperand.OperandType = FormulaOperandType.Id;

            context.ValueStack.Push(ptrOperand);
        }

        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker,
            string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            // FormulaStack entries come off in reverse: the lookup argument is on top and the
            // projection column below it.
            FormulaStackEntry fse2 = context.FormulaStack.Pop(); // lookup evaluate
            FormulaStackEntry fse1 = context.FormulaStack.Pop(); // projection column

            // The merged entry keeps postfix order (projection column nodes, then lookup nodes,
            // then this node), which is the order DataEvaluate expects its stacks to be filled.
            FormulaStackEntry newFse = new FormulaStackEntry();
            newFse.FormulaNodes.AddRange(fse1.FormulaNodes);
            newFse.FormulaNodes.AddRange(fse2.FormulaNodes);
            newFse.FormulaNodes.Add(this);
            // A SQLFind result is always an Id, whatever the type of the column searched.
            FormulaOperandType resultType = FormulaOperandType.Id;
            newFse.ResultType = resultType;

            // A lookup that is not the formula's last node is moved out into its own tracked
            // formula. In the enclosing formula it is replaced by a single column read.
            if (!isLastNode)
            {
                // TrackCount is incremented before use, as in the other lookup nodes, so that every
                // tracked column of a formula gets a distinct three-digit suffix. For example, a
                // count of 6 gives the suffix "@trk007".
                string colName = string.Format(CultureInfo.InvariantCulture, "{0}@trk{1:D3}", formulaColumn.ShortName, ++context.TrackCount);
                // The full lookup sub-formula is registered with the tracker for the data table
                // under the generated column name, typed as Id.
                formulaTracker.AddTrackFormula(newFse.FormulaNodes, dataTableName, colName, (BaseType)resultType, context);

                TrackColumnNode trackColumnNode = new TrackColumnNode();
                trackColumnNode.ColumnName = colName;
                trackColumnNode.ColumnType = resultType;

                // The enclosing formula now sees only a TrackColumnNode naming the generated
                // column, so the lookup nodes are not repeated inline.
                newFse = new FormulaStackEntry();
                newFse.FormulaNodes.Add(trackColumnNode);
                newFse.ResultType = resultType;
            }

            context.FormulaStack.Push(newFse);
        }

        /// <summary>
        /// The lookup column is popped so the column stack stays balanced. Its table, name and base
        /// type are recorded as a tracked column of the formula column.
        /// </summary>
        internal override void Track(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn)
        {
            Column fromColumn = context.ColumnStack.Pop();

            FormulaTrackedColumn ftc = new FormulaTrackedColumn(fromColumn.Table.Name, fromColumn.Name, fromColumn.DataType.BaseType);
            formulaColumn.AddTrackedColumn(ftc);
        }

        /// <summary>
        /// The lookup column is added to the source set, where duplicates collapse. targetTable
        /// plays no part in this node.
        /// </summary>
        internal override void TrackTestDependents(FormulaContext context, Table targetTable, ISet<Column> sourceColumns)
        {
            Column column = context.ColumnStack.Pop();
            sourceColumns.Add(column);
        }
    }

    /// <summary>
    /// Entry for SQLIndex(tableName, uniqueName)
    /// </summary>
    internal class SqlIndexFunctionNode : FunctionNode
    {
        internal SqlIndexFunctionNode() { }

        /// <summary>
        /// No operand data follows the type code for SQLIndex, so the reader is not used.
        /// </summary>
        internal static SqlIndexFunctionNode CreateNode(BinaryReader reader)
        {
            return new SqlIndexFunctionNode();
        }

        /// <summary>
        /// As with every node here, base data goes out before the type code.
        /// </summary>
        internal override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write((uint)FormulaFunctionType.SqlIndex);
        }

        /// <summary>
        /// The Id argument is on top of the text stack, so it is popped before the table name to
        /// rebuild the call in source order.
        /// </summary>
        internal override void ToText(FormulaContext context)
        {
            string uniqueId = context.TextStack.Pop();
            string tableName = context.TextStack.Pop();

            context.TextStack.Push("SQLIndex(" + tableName + "," + uniqueId + ")");
        }

        /// <summary>
        /// Reads one column's value from the row an Id points to. The Id operand and the column to
        /// read are popped, and a value typed as that column is pushed.
        /// </summary>
        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand ptrOperand = context.ValueStack.Pop();
            Column fromColumn = context.ColumnStack.Pop();

            FormulaOperand resultOperand = new FormulaOperand();

            // A null or DBNull Id means there is no row to read, so DBNull is returned without
            // touching either the change-event row or the stored data.
            if (ptrOperand.Value != null && ptrOperand.Value != DBNull.Value)
            {
                // On a change event from another row, the changed row is used only if the popped
                // column is on that row's table and the row's primary key equals the Id. Otherwise
                // the result keeps its unassigned value.
                if (context.CurrentChangeEventRow != context.CurrentDataRow)
                {
                    // possibly set calculated value from change event
                    if (context.CurrentChangeEventColumn != null &&
                        fromColumn.Name.Equals(context.CurrentChangeEventColumn.ColumnName,
                            StringComparison.OrdinalIgnoreCase) &&
                        fromColumn.Table.Name == context.GetDatabaseTableName(context.CurrentChangeEventRow.Table.TableName) &&
                        Id.Create(context.CurrentChangeEventRow[fromColumn.Table.PrimaryKeyColumn.Name]) == (Id) ptrOperand.Value)
                    {
                        // The value is read from the changed row and converted by the column's
                        // base type, and the flag marks the result as coming from the change
                        // event.
                        context.SetCalculatedValue = true;
                        resultOperand.Value =
                            FormulaContext.GetDataValue(context.CurrentChangeEventRow, fromColumn.Name, fromColumn.DataType.BaseType);
                    }
                }
                else
                {
                    // Without a change event on another row, the value is fetched from the
                    // column's table using the Id.
                    resultOperand.Value = context.GetGlobalDataValue(fromColumn.Table, fromColumn, (Id) ptrOperand.Value);
                }
            }
            else
            {
                resultOperand.Value = DBNull.Value;
            }
            // The result type comes from the projected column's base type on every branch,
            // including the DBNull branch.
            resultOperand.OperandType = (FormulaOperandType)fromColumn.DataType.BaseType;

            context.ValueStack.Push(resultOperand);
        }

        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker,
            string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            // The Id argument's entry is on top, with the projection column entry below it.
            FormulaStackEntry fse2 = context.FormulaStack.Pop(); // ptr evaluate
            FormulaStackEntry fse1 = context.FormulaStack.Pop(); // projection column

            FormulaStackEntry newFse = new FormulaStackEntry();
            newFse.FormulaNodes.AddRange(fse1.FormulaNodes);
            newFse.FormulaNodes.AddRange(fse2.FormulaNodes);
            newFse.FormulaNodes.Add(this);
            // Unlike SQLFind, the result type follows the projected column, so a tracked SQLIndex
            // column gets that column's type.
            FormulaOperandType resultType = fse1.ResultType;

            if (!isLastNode)
            {
                // The generated name uses the same pattern and shared counter as SQLFind, so
                // several lookups in one formula get distinct tracked column names.
                string colName = string.Format(CultureInfo.InvariantCulture, "{0}@trk{1:D3}", formulaColumn.ShortName, ++context.TrackCount);
                formulaTracker.AddTrackFormula(newFse.FormulaNodes, dataTableName, colName, (BaseType)resultType, context);

                TrackColumnNode trackColumnNode = new TrackColumnNode();
                trackColumnNode.ColumnName = colName;
                trackColumnNode.ColumnType = resultType;

                newFse = new FormulaStackEntry();
                newFse.FormulaNodes.Add(trackColumnNode);
                newFse.ResultType = resultType;
            }

            context.FormulaStack.Push(newFse);
        }

        /// <summary>
        /// The projected column is popped and recorded as tracked for the formula column.
        /// </summary>
        internal override void Track(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn)
        {
            Column fromColumn = context.ColumnStack.Pop();

            FormulaTrackedColumn ftc = new FormulaTrackedColumn(fromColumn.Table.Name, fromColumn.Name, fromColumn.DataType.BaseType);
            formulaColumn.AddTrackedColumn(ftc);
        }

        /// <summary>
        /// The projected column becomes a source column; the set ignores a column already present.
        /// </summary>
        internal override void TrackTestDependents(FormulaContext context, Table targetTable, ISet<Column> sourceColumns)
        {
            Column column = context.ColumnStack.Pop();
            sourceColumns.Add(column);
        }
    }

    /// <summary>
    /// Entry for ByteLength()
    /// </summary>
    internal class ByteLengthFunctionNode : FunctionNode
    {
        internal ByteLengthFunctionNode() { }

        internal static ByteLengthFunctionNode CreateNode(BinaryReader reader)
        {
            return new ByteLengthFunctionNode();
        }

        internal override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write((uint)FormulaFunctionType.ByteLength);
        }

        internal override void ToText(FormulaContext context)
        {
            string text = context.TextStack.Pop();

            context.TextStack.Push("ByteLength(" + text + ")");
        }

        /// <summary>
        /// Each character of the coerced text counts as two bytes (one UTF-16 code unit). For
        /// example, "abc" gives 6 and an empty string gives 0.
        /// </summary>
        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand text = context.ValueStack.Pop();

            bool coerceResult = FormulaOperandCoercions.TryCoerce(text, FormulaOperandType.Text, context);

            FormulaOperand result = new FormulaOperand();

            // A failed coercion, a null value or any non-string value, such as DBNull, gives 0
            // instead of an error.
            if (!coerceResult || text.Value == null || text.Value.GetType() != typeof(string))
            {
                result.Value = 0;
            }
            else
            {
                result.Value = ((string)text.Value).Length * 2;
            }

            result.OperandType = FormulaOperandType.Integer;

            context.ValueStack.Push(result);
        }

        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker,
            string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            // The type passed matches the Integer operand that DataEvaluate pushes.
            TrackCopyHelper1(context, FormulaOperandType.Integer);
        }
    }

    /// <summary>
    /// Entry for IsAlpha(str, pos, len)
    /// </summary>
    internal class IsAlphaFunctionNode : FunctionNode
    {
        internal IsAlphaFunctionNode() { }

        internal static IsAlphaFunctionNode CreateNode(BinaryReader reader)
        {
            return new IsAlphaFunctionNode();
        }

        internal override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write((uint)FormulaFunctionType.IsAlpha);
        }

        /// <summary>
        /// Length is on top, then position, then the string, so they are popped in that order and
        /// emitted in reverse.
        /// </summary>
        internal override void ToText(FormulaContext context)
        {
            string length = context.TextStack.Pop();
            string position = context.TextStack.Pop();
            string text = context.TextStack.Pop();

            context.TextStack.Push("IsAlphabetic(" + text + "," + position + "," + length + ")");
        }

        /// <summary>
        /// Reports whether every character in a 1-based slice of the string is a Unicode letter.
        /// The string, position and length are popped in reverse push order and coerced to text,
        /// integer and integer.
        /// </summary>
        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand length = context.ValueStack.Pop();
            FormulaOperand position = context.ValueStack.Pop();
            FormulaOperand str = context.ValueStack.Pop();

            bool coerceResult1 = FormulaOperandCoercions.TryCoerce(str, FormulaOperandType.Text, context);
            bool coerceResult2 = FormulaOperandCoercions.TryCoerce(position, FormulaOperandType.Integer, context);
            bool coerceResult3 = FormulaOperandCoercions.TryCoerce(length, FormulaOperandType.Integer, context);

            FormulaOperand result = new FormulaOperand();

            // Any failed coercion or a non-string value yields false; no exception is raised for
            // bad arguments.
            if (!coerceResult1 || !coerceResult2 || !coerceResult3 || str.Value == null || str.Value.GetType() != typeof(string))
            {
                result.Value = false;
            }
            else
            {
                string s = (string)str.Value;
                // Position is 1-based and converted to a 0-based index. A DBNull position starts
                // at index 0, while a DBNull length gives count 0, which then fails the range
                // check.
                int startIndex = position.Value != DBNull.Value ? (int)position.Value - 1 : 0;
                int count = length.Value != DBNull.Value ? (int)length.Value : 0;

                // The slice must have at least one character and lie wholly inside the string. For
                // "AB12", position 1 and length 2 check indexes 0 and 1 (true), while position 3
                // and length 3 gives 2 + 3 = 5 > 4 (false).
                if (startIndex >= 0 && count >= 1 && (startIndex + count) <= s.Length)
                {
                    result.Value = true;
                    
                    // The result starts true and the loop stops at the first character that is not
                    // a letter. Letters from any script pass, not just ASCII.
                    for (int i = startIndex; i < startIndex + count; i++)
                    {
                        if (!Char.IsLetter(s, i))
                        {
                            result.Value = false;
                            break;
                        }
                    }
                }
                else
                {
                    result.Value = false;
                }
            }

            result.OperandType = FormulaOperandType.Boolean;

            context.ValueStack.Push(result);
        }

        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker,
            string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            // The type passed matches the Boolean that DataEvaluate pushes for this three-argument
            // function.
            TrackCopyHelper3(context, FormulaOperandType.Boolean);
        }
    }

    /// <summary>
    /// Entry for IsNumeric(str, pos, len)
    /// </summary>
    internal class IsNumericFunctionNode : FunctionNode
    {
        internal IsNumericFunctionNode() { }

        internal static IsNumericFunctionNode CreateNode(BinaryReader reader)
        {
            return new IsNumericFunctionNode();
        }

        internal override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write((uint)FormulaFunctionType.IsNumeric);
        }

        internal override void ToText(FormulaContext context)
        {
            string length = context.TextStack.Pop();
            string position = context.TextStack.Pop();
            string text = context.TextStack.Pop();

            context.TextStack.Push("IsNumeric(" + text + "," + position + "," + length + ")");
        }

        /// <summary>
        /// Uses the same argument handling and slice rules as IsAlpha, but each character must be a
        /// Unicode decimal digit.
        /// </summary>
        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand length = context.ValueStack.Pop();
            FormulaOperand position = context.ValueStack.Pop();
            FormulaOperand str = context.ValueStack.Pop();

            bool coerceResult1 = FormulaOperandCoercions.TryCoerce(str, FormulaOperandType.Text, context);
            bool coerceResult2 = FormulaOperandCoercions.TryCoerce(position, FormulaOperandType.Integer, context);
            bool coerceResult3 = FormulaOperandCoercions.TryCoerce(length, FormulaOperandType.Integer, context);

            FormulaOperand result = new FormulaOperand();

            // Failed coercion or a non-string string argument gives false before any index is
            // computed.
            if (!coerceResult1 || !coerceResult2 || !coerceResult3 || str.Value == null || str.Value.GetType() != typeof(string))
            {
                result.Value = false;
            }
            else
            {
                string s = (string)str.Value;
                // The 1-based position becomes a 0-based start. For example, IsNumeric("A123", 2,
                // 3) checks indexes 1 to 3.
                int startIndex = (position.Value != DBNull.Value) ? (int)position.Value - 1 : 0;
                int count = (length.Value != DBNull.Value) ? (int)length.Value : 0;

                if (startIndex >= 0 && count >= 1 && (startIndex + count) <= s.Length)
                {
                    result.Value = true;

                    for (int i = startIndex; i < startIndex + count; i++)
                    {
                        // Char.IsDigit accepts decimal digits only, so a sign or decimal point
                        // makes the result false. For example, "12.5" with position 1 and length 4
                        // is false.
                        if (!Char.IsDigit(s, i))
                        {
                            result.Value = false;
                            break;
                        }
                    }
                }
                else
                {
                    result.Value = false;
                }
            }

            result.OperandType = FormulaOperandType.Boolean;

            context.ValueStack.Push(result);
        }

        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker,
            string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            // The Boolean result type matches the operand pushed by DataEvaluate.
            TrackCopyHelper3(context, FormulaOperandType.Boolean);
        }
    }

    /// <summary>
    /// Entry for IsAlphaNumeric(str, pos, len)
    /// </summary>
    internal class IsAlphaNumericFunctionNode : FunctionNode
    {
        internal IsAlphaNumericFunctionNode() { }

        internal static IsAlphaNumericFunctionNode CreateNode(BinaryReader reader)
        {
            return new IsAlphaNumericFunctionNode();
        }

        internal override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write((uint)FormulaFunctionType.IsAlphaNumeric);
        }

        internal override void ToText(FormulaContext context)
        {
            string length = context.TextStack.Pop();
            string position = context.TextStack.Pop();
            string text = context.TextStack.Pop();

            context.TextStack.Push("IsAlphaNumeric(" + text + "," + position + "," + length + ")");
        }

        /// <summary>
        /// Uses the same argument handling and slice rules as IsAlpha, but accepts characters that
        /// are either letters or decimal digits.
        /// </summary>
        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand length = context.ValueStack.Pop();
            FormulaOperand position = context.ValueStack.Pop();
            FormulaOperand str = context.ValueStack.Pop();

            bool coerceResult1 = FormulaOperandCoercions.TryCoerce(str, FormulaOperandType.Text, context);
            bool coerceResult2 = FormulaOperandCoercions.TryCoerce(position, FormulaOperandType.Integer, context);
            bool coerceResult3 = FormulaOperandCoercions.TryCoerce(length, FormulaOperandType.Integer, context);

            FormulaOperand result = new FormulaOperand();

            if (!coerceResult1 || !coerceResult2 || !coerceResult3 || str.Value == null || str.Value.GetType() != typeof(string))
            {
                result.Value = false;
            }
            else
            {
                string s = (string)str.Value;
                // A DBNull position counts as the first character, while a DBNull length makes
                // count 0 and the result false.
                int startIndex = (position.Value != DBNull.Value) ? (int)position.Value - 1 : 0;
                int count = (length.Value != DBNull.Value) ? (int)length.Value : 0;

                if (startIndex >= 0 && count >= 1 && (startIndex + count) <= s.Length)
                {
                    result.Value = true;

                    for (int i = startIndex; i < startIndex + count; i++)
                    {
                        // A space or punctuation mark anywhere in the slice stops the loop and
                        // makes the result false. For example, "AB 1" at position 1 with length 4
                        // fails on index 2.
                        if (!Char.IsLetterOrDigit(s, i))
                        {
                            result.Value = false;
                            break;
                        }
                    }
                }
                else
                {
                    result.Value = false;
                }
            }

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
    /// Entry for ShortDate(dt)
    /// </summary>
    internal class ShortDateFunctionNode : FunctionNode
    {
        internal ShortDateFunctionNode() { }

        internal static ShortDateFunctionNode CreateNode(BinaryReader reader)
        {
            return new ShortDateFunctionNode();
        }

        internal override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write((uint)FormulaFunctionType.ShortDate);
        }

        internal override void ToText(FormulaContext context)
        {
            string text = context.TextStack.Pop();

            context.TextStack.Push("ShortDate(" + text + ")");
        }

        /// <summary>
        /// Formats a date with the user profile culture's short date pattern ("d"). No coercion is
        /// attempted, so only an actual DateTime value is formatted.
        /// </summary>
        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand date = context.ValueStack.Pop();

            FormulaOperand result = new FormulaOperand();

            // Null, DBNull or any non-DateTime value, including date text, gives an empty string
            // rather than a null result.
            if (date.Value == null || date.Value.GetType() != typeof(DateTime))
            {
                result.Value = string.Empty;
            }
            else
            {
                result.Value = ((DateTime)date.Value).ToString("d", context.UserProfile.CultureInfo);
            }

            result.OperandType = FormulaOperandType.Text;

            context.ValueStack.Push(result);
        }

        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker,
            string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            TrackCopyHelper1(context, FormulaOperandType.Text);
        }
    }
    
    /// <summary>
    /// Entry for LongDate(dt)
    /// </summary>
    internal class LongDateFunctionNode : FunctionNode
    {
        internal LongDateFunctionNode() { }

        internal static LongDateFunctionNode CreateNode(BinaryReader reader)
        {
            return new LongDateFunctionNode();
        }

        internal override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write((uint)FormulaFunctionType.LongDate);
        }

        internal override void ToText(FormulaContext context)
        {
            string text = context.TextStack.Pop();

            context.TextStack.Push("LongDate(" + text + ")");
        }

        /// <summary>
        /// Formats a date with the user profile culture's long date pattern ("D"). Non-DateTime
        /// values give an empty string, just as in ShortDate.
        /// </summary>
        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand date = context.ValueStack.Pop();

            FormulaOperand result = new FormulaOperand();

            if (date.Value == null || date.Value.GetType() != typeof(DateTime))
            {
                result.Value = string.Empty;
            }
            else
            {
                result.Value = ((DateTime)date.Value).ToString("D", context.UserProfile.CultureInfo);
            }

            result.OperandType = FormulaOperandType.Text;

            context.ValueStack.Push(result);
        }

        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker,
            string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            TrackCopyHelper1(context, FormulaOperandType.Text);
        }
    }

    /// <summary>
    /// Entry for WarekiName(date)
    /// </summary>
    internal class WarekiNameFunctionNode : FunctionNode
    {
        /// <summary>
        /// One culture instance is shared by every WarekiName node. It is set up once by the static
        /// constructor and then only read.
        /// </summary>
        private static readonly CultureInfo s_jaCultureInfo;

        static WarekiNameFunctionNode()
        {
            // The default calendar of the "ja" culture is Gregorian. The Japanese calendar has to
            // be picked from the optional calendars and assigned to the culture's date format.
            s_jaCultureInfo = new CultureInfo("ja");

            // If no optional calendar is a JapaneseCalendar, the default stays in place and the
            // failure surfaces only when a date is evaluated.
            foreach(Calendar calendar in s_jaCultureInfo.OptionalCalendars)
            {
                if (calendar is JapaneseCalendar)
                {
                    s_jaCultureInfo.DateTimeFormat.Calendar = calendar;
                }
            }
        }

        internal WarekiNameFunctionNode() { }

        internal static WarekiNameFunctionNode CreateNode(BinaryReader reader)
        {
            return new WarekiNameFunctionNode();
        }

        internal override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write((uint)FormulaFunctionType.WarekiName);
        }

        internal override void ToText(FormulaContext context)
        {
            string text = context.TextStack.Pop();

            context.TextStack.Push("WarekiName(" + text + ")");
        }

        /// <summary>
        /// Produces the Japanese era name for a date. Non-DateTime input gives an empty string, a
        /// missing Japanese calendar throws, and dates the calendar cannot represent give an empty
        /// string.
        /// </summary>
        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand date = context.ValueStack.Pop();

            FormulaOperand result = new FormulaOperand();

            if (date.Value == null || date.Value.GetType() != typeof(DateTime))
            {
                result.Value = string.Empty;
            }
            else
            {
                // The check is made per evaluation rather than in the static constructor, so an
                // unavailable calendar is reported only when a real date needs converting.
                if (!(s_jaCultureInfo.DateTimeFormat.Calendar is JapaneseCalendar))
                {
                    throw new InvalidOperationException(CoreResource.FormulaJapaneseCalendarUnavailable);
                }
                DateTime dt = (DateTime)date.Value;

                // Formatting a date outside the calendar's supported range would throw, so such
                // dates are mapped to an empty string first.
                if (dt >= s_jaCultureInfo.DateTimeFormat.Calendar.MinSupportedDateTime && dt <= s_jaCultureInfo.DateTimeFormat.Calendar.MaxSupportedDateTime)
                {
                    // The "gg" pattern, formatted with the Japanese calendar, writes the era name
                    // for the date.
                    result.Value = dt.ToString("gg", s_jaCultureInfo);
                }
                else
                {
                    result.Value = string.Empty;
                }
            }

            result.OperandType = FormulaOperandType.Text;

            context.ValueStack.Push(result);
        }

        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker,
            string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            TrackCopyHelper1(context, FormulaOperandType.Text);
        }
    }

    /// <summary>
    /// Entry for WarekiYear(date)
    /// </summary>
    internal class WarekiYearFunctionNode : FunctionNode
    {
        /// <summary>
        /// This is a separate static culture from the one in WarekiNameFunctionNode, set up the
        /// same way by this class's static constructor.
        /// </summary>
        private static readonly CultureInfo s_jaCultureInfo;

        static WarekiYearFunctionNode()
        {
            // Assigning the Japanese calendar is what makes "yyyy" below count years within an era
            // rather than Gregorian years.
            s_jaCultureInfo = new CultureInfo("ja");

            foreach (Calendar calendar in s_jaCultureInfo.OptionalCalendars)
            {
                if (calendar is JapaneseCalendar)
                {
                    s_jaCultureInfo.DateTimeFormat.Calendar = calendar;
                }
            }
        }

        internal WarekiYearFunctionNode() { }

        internal static WarekiYearFunctionNode CreateNode(BinaryReader reader)
        {
            return new WarekiYearFunctionNode();
        }

        internal override void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write((uint)FormulaFunctionType.WarekiYear);
        }

        internal override void ToText(FormulaContext context)
        {
            string text = context.TextStack.Pop();

            context.TextStack.Push("WarekiYear(" + text + ")");
        }

        /// <summary>
        /// Produces the year within the Japanese era, as text. It follows the same empty-string and
        /// exception rules as WarekiName.
        /// </summary>
        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand date = context.ValueStack.Pop();

            FormulaOperand result = new FormulaOperand();

            if (date.Value == null || date.Value.GetType() != typeof(DateTime))
            {
                result.Value = string.Empty;
            }
            else
            {
                if (!(s_jaCultureInfo.DateTimeFormat.Calendar is JapaneseCalendar))
                {
                    throw new InvalidOperationException(CoreResource.FormulaJapaneseCalendarUnavailable);
                }
                DateTime dt = (DateTime)date.Value;

                // Dates outside the Japanese calendar's supported range would make formatting
                // throw, so they give an empty string instead.
                if (dt >= s_jaCultureInfo.DateTimeFormat.Calendar.MinSupportedDateTime && dt <= s_jaCultureInfo.DateTimeFormat.Calendar.MaxSupportedDateTime)
                {
                    result.Value = dt.ToString("yyyy", s_jaCultureInfo);
                }
                else
                {
                    result.Value = string.Empty;
                }
            }

            result.OperandType = FormulaOperandType.Text;

            context.ValueStack.Push(result);
        }

        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker,
            string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            TrackCopyHelper1(context, FormulaOperandType.Text);
        }
    }

    /// <summary>
    /// Entry for HanToZen(string, (OPTIONAL)preserveASCII)
    /// </summary>
    internal class HanToZenFunctionNode : JapaneseConvertFunctionNode
    {
        /// <summary>
        /// Only the conversion differs between the Japanese conversion nodes. The type code passed
        /// to the base constructor identifies which function this node is.
        /// </summary>
        internal HanToZenFunctionNode() : base(FormulaFunctionType.HanToZen) { }

        /// <summary>
        /// The new modifier hides the base class's static factory, so each subclass returns its own
        /// node type.
        /// </summary>
        internal static new HanToZenFunctionNode CreateNode(BinaryReader reader)
        {
            return new HanToZenFunctionNode();
        }

        /// <summary>
        /// The optional preserveAscii flag is passed through to the half-width to full-width
        /// conversion.
        /// </summary>
        protected override string Convert(string text, bool preserveAscii)
        {
            return JapaneseText.HanToZen(text, preserveAscii);
        }
    }

    /// <summary>
    /// Entry for ZenToHan(string, (OPTIONAL)preserveASCII)
    /// </summary>
    internal class ZenToHanFunctionNode : JapaneseConvertFunctionNode
    {
        internal ZenToHanFunctionNode() : base(FormulaFunctionType.ZenToHan) { }

        internal static new ZenToHanFunctionNode CreateNode(BinaryReader reader)
        {
            return new ZenToHanFunctionNode();
        }

        /// <summary>
        /// The same flag controls the full-width to half-width conversion.
        /// </summary>
        protected override string Convert(string text, bool preserveAscii)
        {
            return JapaneseText.ZenToHan(text, preserveAscii);
        }
    }

    /// <summary>
    /// Entry for HiraToKata(string, (OPTIONAL)preserveASCII)
    /// </summary>
    internal class HiraToKataFunctionNode : JapaneseConvertFunctionNode
    {
        internal HiraToKataFunctionNode() : base(FormulaFunctionType.HiraToKata) { }

        internal static new HiraToKataFunctionNode CreateNode(BinaryReader reader)
        {
            return new HiraToKataFunctionNode();
        }

        /// <summary>
        /// The preserveAscii argument is accepted but not used: each hiragana character is shifted
        /// to its katakana counterpart.
        /// </summary>
        protected override string Convert(string text, bool preserveAscii)
        {
            return JapaneseText.ShiftKana(text, JapaneseText.Hiragana, JapaneseText.Katakana);
        }
    }

    /// <summary>
    /// Entry for KataToHira(string, (OPTIONAL)preserveASCII)
    /// </summary>
    internal class KataToHiraFunctionNode : JapaneseConvertFunctionNode
    {
        internal KataToHiraFunctionNode() : base(FormulaFunctionType.KataToHira) { }

        internal static new KataToHiraFunctionNode CreateNode(BinaryReader reader)
        {
            return new KataToHiraFunctionNode();
        }

        /// <summary>
        /// This is the reverse shift, from katakana to hiragana; preserveAscii again has no effect.
        /// </summary>
        protected override string Convert(string text, bool preserveAscii)
        {
            return JapaneseText.ShiftKana(text, JapaneseText.Katakana, JapaneseText.Hiragana);
        }
    }
    /// <summary>
    /// Entry for IsKana(string, pos, len)
    /// </summary>
    internal class IsKanaFunctionNode : JapaneseTestFunctionNode
    {
        /// <summary>
        /// The base class receives the IsKana type code; this subclass supplies only the
        /// per-character test.
        /// </summary>
        internal IsKanaFunctionNode() : base(FormulaFunctionType.IsKana) { }

        internal static new IsKanaFunctionNode CreateNode(BinaryReader reader)
        {
            return new IsKanaFunctionNode();
        }

        /// <summary>
        /// Called for each character to be checked; a single false answer is enough to reject the
        /// checked text.
        /// </summary>
        protected override bool Test(char c)
        {
            return JapaneseText.IsKana(c);
        }
    }

    /// <summary>
    /// Entry for IsZenKana((string, pos, len))
    /// </summary>
    internal class IsZenKanaFunctionNode : JapaneseTestFunctionNode
    {
        internal IsZenKanaFunctionNode() : base(FormulaFunctionType.IsZenKana) { }

        internal static new IsZenKanaFunctionNode CreateNode(BinaryReader reader)
        {
            return new IsZenKanaFunctionNode();
        }

        /// <summary>
        /// The per-character test here is JapaneseText.IsZenKana.
        /// </summary>
        protected override bool Test(char c)
        {
            return JapaneseText.IsZenKana(c);
        }
    }

    /// <summary>
    /// Entry for IsZenHira(string, pos, len)
    /// </summary>
    internal class IsZenHiraFunctionNode : JapaneseTestFunctionNode
    {
        internal IsZenHiraFunctionNode() : base(FormulaFunctionType.IsZenHira) { }

        internal static new IsZenHiraFunctionNode CreateNode(BinaryReader reader)
        {
            return new IsZenHiraFunctionNode();
        }

        /// <summary>
        /// The per-character test here is JapaneseText.IsZenHira.
        /// </summary>
        protected override bool Test(char c)
        {
            return JapaneseText.IsZenHira(c);
        }
    }

    /// <summary>
    /// Entry for IsHalfAlNumKana(string, pos, len)
    /// </summary>
    internal class IsHalfAlNumKanaFunctionNode : JapaneseTestFunctionNode
    {
        internal IsHalfAlNumKanaFunctionNode() : base(FormulaFunctionType.IsHalfAlNumKana) { }

        internal static new IsHalfAlNumKanaFunctionNode CreateNode(BinaryReader reader)
        {
            return new IsHalfAlNumKanaFunctionNode();
        }

        /// <summary>
        /// The per-character test is JapaneseText.IsHalfAlNumKana, one check for each character.
        /// </summary>
        protected override bool Test(char c)
        {
            return JapaneseText.IsHalfAlNumKana(c);
        }
    }

    /// <summary>
    /// Entry for IsZen(string, pos, len)
    /// </summary>
    internal class IsZenFunctionNode : JapaneseTestFunctionNode
    {
        internal IsZenFunctionNode() : base(FormulaFunctionType.IsZen) { }

        internal static new IsZenFunctionNode CreateNode(BinaryReader reader)
        {
            return new IsZenFunctionNode();
        }

        /// <summary>
        /// The per-character test here is JapaneseText.IsZen.
        /// </summary>
        protected override bool Test(char c)
        {
            return JapaneseText.IsZen(c);
        }
    }
}
