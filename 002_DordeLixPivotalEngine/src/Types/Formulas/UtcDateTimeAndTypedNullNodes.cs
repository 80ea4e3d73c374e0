namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System;
    using System.IO;
    using DordeLix.Pivotal.Engine.Types.Database;
    using global::Pivotal.Core;

    /// <summary>
    /// Class to represent a node that returns the UTC date.
    /// </summary>
    internal class UtcDateNode : FormulaNode
    {
        #region internal methods
        /// <summary>
        /// constructor
        /// </summary>
        internal UtcDateNode()
        {
        }
        /// <summary>
        /// Factory method to create function node in reader
        /// Reads the Node contents.
        /// </summary>
        /// <param name="reader">The BinaryReader to read in from</param>
        /// <returns>Returns the UtcDateNode created.</returns>
        internal static UtcDateNode CreateNode(BinaryReader reader)
        {
            // This node carries no payload after its code, so nothing is read.
            return new UtcDateNode();
        }
        /// <summary>
        /// Writes the Node contents.
        /// </summary>
        /// <param name="writer">The BinaryWriter to write to</param>
        internal override void Write(BinaryWriter writer)
        {
            // Node code 46 is tied to this node's slot in the factory list.
            writer.Write((uint)FormulaNodeType.UTCDate);
        }
        /// <summary>
        /// Render this node into text.
        /// </summary>
        /// <param name="context">Formula context</param>
        internal override void ToText(FormulaContext context)
        {
        }
        /// <summary>
        /// Calculate the node: the operand's date in UTC, DBNull for anything but a date.
        /// </summary>
        /// <param name="context">Formula context</param>
        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand operand1 = context.ValueStack.Pop();
            FormulaOperand operand = new FormulaOperand();
            operand.Value = operand1.Value is DateTime ? (object)((DateTime)operand1.Value).ToUniversalTime().Date : DBNull.Value;
            operand.OperandType = FormulaOperandType.Date;
            context.ValueStack.Push(operand);
        }
        /// <summary>
        /// Augments the Formula with this node over its operand.
        /// </summary>
        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            this.TrackCopyHelper1(context, FormulaOperandType.Date);
        }
        #endregion internal methods
    }

    /// <summary>
    /// Class to represent a node that returns the UTC time.
    /// </summary>
    internal class UtcTimeNode : FormulaNode
    {
        #region internal methods
        /// <summary>
        /// constructor
        /// </summary>
        internal UtcTimeNode()
        {
        }
        /// <summary>
        /// Factory method to create function node in reader
        /// Reads the Node contents.
        /// </summary>
        /// <param name="reader">The BinaryReader to read in from</param>
        /// <returns>Returns the UtcTimeNode created.</returns>
        internal static UtcTimeNode CreateNode(BinaryReader reader)
        {
            return new UtcTimeNode();
        }
        /// <summary>
        /// Writes the Node contents.
        /// </summary>
        /// <param name="writer">The BinaryWriter to write to</param>
        internal override void Write(BinaryWriter writer)
        {
            // Node code 47 is tied to this node's slot in the factory list; no payload follows.
            writer.Write((uint)FormulaNodeType.UTCTime);
        }
        /// <summary>
        /// Render this node into text.
        /// </summary>
        /// <param name="context">Formula context</param>
        internal override void ToText(FormulaContext context)
        {
        }
        /// <summary>
        /// Calculate the node: the operand's time of day in UTC on 1900-01-01, DBNull for anything
        /// but a date.
        /// </summary>
        /// <param name="context">Formula context</param>
        internal override void DataEvaluate(FormulaContext context)
        {
            FormulaOperand operand1 = context.ValueStack.Pop();
            FormulaOperand operand = new FormulaOperand();
            operand.Value = DBNull.Value;
            if (operand1.Value is DateTime)
            {
                DateTime utc = ((DateTime)operand1.Value).ToUniversalTime();
                operand.Value = new DateTime(1900, 1, 1, utc.Hour, utc.Minute, utc.Second);
            }
            operand.OperandType = FormulaOperandType.Time;
            context.ValueStack.Push(operand);
        }
        /// <summary>
        /// Augments the Formula with this node over its operand.
        /// </summary>
        internal override void AugmentFormula(FormulaContext context, FormulaTracker formulaTracker, string dataTableName, FormulaColumn formulaColumn, bool isLastNode)
        {
            this.TrackCopyHelper1(context, FormulaOperandType.Time);
        }
        #endregion internal methods
    }

    /// <summary>
    /// Class to represent a typed null node.
    /// </summary>
    internal class TypedNullNode : FormulaNode
    {
        #region properties
        /// <summary>
        /// Gets or Sets the type of the null
        /// </summary>        
        internal FormulaOperandType OperandType { get; set; }
        #endregion properties

        #region internal methods
        /// <summary>
        /// constructor
        /// </summary>
        internal TypedNullNode()
        {
        }
        /// <summary>
        /// Factory method to create function node in reader
        /// Reads the Node contents.
        /// </summary>
        /// <param name="reader">The BinaryReader to read in from</param>
        /// <returns>Returns the TypedNullNode created.</returns>
        internal static TypedNullNode CreateNode(BinaryReader reader)
        {
            // The operand type is stored as a 4-byte int; an unknown value is cast without any
            // range check.
            return new TypedNullNode() { OperandType = (FormulaOperandType)reader.ReadInt32() };
        }
        /// <summary>
        /// Writes the Node contents.
        /// </summary>
        /// <param name="writer">The BinaryWriter to write to</param>
        internal override void Write(BinaryWriter writer)
        {
            // Node code 48 is followed by the 4-byte operand type that CreateNode reads.
            writer.Write((uint)FormulaNodeType.TypedNull);
            writer.Write((int)this.OperandType);
        }
        /// <summary>
        /// Render this node into text.
        /// </summary>
        /// <param name="context">Formula context</param>
        internal override void ToText(FormulaContext context)
        {
            // A leaf, so it must push its text like NullNode, or the operands around it mis-pair.
            context.TextStack.Push("Null");
        }
        /// <summary>
        /// Calculate the node
        /// </summary>
        /// <param name="context">Formula context</param>
        internal override void DataEvaluate(FormulaContext context)
        {
            // Pushes one operand and pops none, carrying DBNull with a declared type so later
            // coercions can pick a typed null.
            FormulaOperand operand = new FormulaOperand();
            operand.Value = DBNull.Value;
            operand.OperandType = this.OperandType;
            context.ValueStack.Push(operand);
        }
        /// <summary>
        /// Augments the Formula on which this formula node is in to make it include
        /// this formula node and set the FormulaColumn.ColumnNoUpdates if necessary to include new tracked 
        /// columns.
        /// </summary>
        /// <param name="context">The formula context</param>
        /// <param name="formulaTracker">The formula tracker</param>
        /// <param name="dataTableName">The name of the column-data table</param>
        /// <param name="formulaColumn">The formula to augment</param>
        /// <param name="isLastNode">Whether this node is last in the formula node list</param>
        internal override void AugmentFormula(
            FormulaContext context,
            FormulaTracker formulaTracker,
            string dataTableName,
            FormulaColumn formulaColumn,
            bool isLastNode)
        {
            // Uses TrackCopyHelper with the stored type, where the other nodes here pass a fixed
            // type to TrackCopyHelper1.
            this.TrackCopyHelper(context, OperandType);
        }
        #endregion internal methods
    }
}
