namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    /// <summary>
    /// Class implementing coercion from one FormulaOperandType to another
    /// </summary>
    internal class BinaryOperandCoercion
    {
        #region constructors
        /// <summary>
        /// Initializes a new instance of the BinaryOperandCoercion class
        /// </summary>
        internal BinaryOperandCoercion()
        {
        }

        /// <summary>
        /// Initializes a new instance of the BinaryOperandCoercion class.
        /// </summary>
        /// <param name="operand1Types">The types for operand 1.</param>
        /// <param name="operand2Types">The types for operand 2.</param>
        /// <param name="resultType">The result type.</param>
        internal BinaryOperandCoercion(Type2Type operand1Types, Type2Type operand2Types, FormulaOperandType resultType)
        {
            // Holds the allowed type mapping for each side of a binary operator together with the
            // type it yields.
            this.Operand1Types = operand1Types;
            this.Operand2Types = operand2Types;
            this.ResultType = resultType;
        }
        #endregion constructors

        #region properties
        /// <summary>
        /// Gets or sets the types for operand 1.
        /// </summary>
        internal Type2Type Operand1Types { get; set; }

        /// <summary>
        /// Gets or sets the types for operand 2.
        /// </summary>
        internal Type2Type Operand2Types { get; set; }

        /// <summary>
        /// Gets or sets the result type.
        /// </summary>
        internal FormulaOperandType ResultType { get; set; }
        #endregion properties
    }

    /// <summary>
    /// Class implementing coercion from one FormulaOperandType to another
    /// </summary>
    internal class UnaryOperandCoercion
    {
        #region constructors

        /// <summary>
        /// Initializes a new instance of the UnaryOperandCoercion class
        /// </summary>
        internal UnaryOperandCoercion()
        {
        }

        /// <summary>
        /// Initializes a new instance of the UnaryOperandCoercion class.
        /// </summary>
        /// <param name="operandTypes">The types for the operand.</param>
        /// <param name="resultType">The result type.</param>
        internal UnaryOperandCoercion(Type2Type operandTypes, FormulaOperandType resultType)
        {
            // Same as the binary form, for operators and functions with one operand.
            this.OperandTypes = operandTypes;
            this.ResultType = resultType;
        }
        #endregion constructors

        #region properties
        /// <summary>
        /// Gets or sets the types for the operand.
        /// </summary>
        internal Type2Type OperandTypes { get; set; }

        /// <summary>
        /// Gets or sets the result type.
        /// </summary>
        internal FormulaOperandType ResultType { get; set; }
        #endregion properties
    }
}
