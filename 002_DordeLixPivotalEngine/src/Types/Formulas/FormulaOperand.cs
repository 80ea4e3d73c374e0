namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System;
    using System.Globalization;

    /// <summary>
    /// When evaluating a Formula, the operands run through a stack machine
    /// which stores FormulaOperand object which are composed of a Value and an OperandType.
    /// The Value is a value in a type supported by the Agent Environment, and the OperandType
    /// is a FormulaOperandType which can be these values:
    /// FormulaOperandType.DateTime
    /// FormulaOperandType.CheckBox
    /// FormulaOperandType.Choice
    /// FormulaOperandType.Currency
    /// FormulaOperandType.Double
    /// FormulaOperandType.Identifier
    /// FormulaOperandType.Int
    /// FormulaOperandType.Long
    /// FormulaOperandType.Text
    /// FormulaOperandType.Variant
    /// 
    /// Each value in an operand cannot be accessed until it has been coerced from its original type into
    /// a common type for an operator or function. The specific role of FormulaOperand object is to
    /// coerce values from one type to another.
    /// 
    /// For example, when the temporary columns for "=CASE(Status=""New"",30,3*3)" are being evaluated,
    /// these values are in the value stack: 1, 9, 30, ""New"", and "New". How does the CompareNode know
    /// whether to compare "New" with "New" as text or "New" with 30 as a number? This is done by checking
    /// the temporary columns and the formula to see how each "New" should be evaluated.
    /// </summary>
    internal class FormulaOperand
    {
        #region constructors
        /// <summary>
        /// Initializes a new instance of the FormulaOperand class.
        /// </summary>
        internal FormulaOperand()
        {
            // A new operand starts as DBNull, not null, so unset results read as a database null.
            this.Value = DBNull.Value;
        }
        #endregion constructors

        #region properties
        /// <summary>
        /// Gets or sets the value of the operand.
        /// </summary>
        internal object Value { get; set; }

        /// <summary>
        /// Gets or sets the type of the operand.
        /// </summary>
        internal FormulaOperandType OperandType { get; set; }
        #endregion properties

        #region static methods
        /// <summary>
        /// Changes a value from one type to another.
        /// </summary>
        /// <param name="value">The value to coerce.</param>
        /// <param name="newType">The type to coerce to.</param>
        /// <param name="cultureInfo">The culture info to use to coerce the value.</param>
        /// <param name="newValue">The output value after coercion.</param>
        /// <returns>True if the value was coerced, false otherwise.</returns>
        internal static bool TryChangeValueType(object value, Type newType, CultureInfo cultureInfo, out object newValue)
        {
            // newValue stays null whenever the method returns false.
            newValue = null;
            bool valueChanged = false;

            try
            {
                // DBNull and arrays such as binary data are never converted and just return false.
                if (value != DBNull.Value && !(value is Array))
                {
                    // Convert.ChangeType parses and formats with the given culture, so "1,5"
                    // converts to 1.5 only in a culture that uses a comma decimal.
                    newValue = Convert.ChangeType(value, newType, cultureInfo);
                    valueChanged = true;
                }
            }
            catch (InvalidCastException)
            {
                // we're okay with binary conversion failure because
                // an invalid argument is going to make an invalid value.
            }
            catch (FormatException)
            {
                // we're okay with binary conversion failure because
                // an invalid argument is going to make an invalid value.
            }
            catch (OverflowException)
            {
                // we're okay with binary conversion failure because
                // an invalid argument is going to make an invalid value.
            }

            // Only cast, format and overflow failures are turned into false; any other exception
            // still reaches the caller.
            return valueChanged;
        }
        #endregion static methods
    }
}
