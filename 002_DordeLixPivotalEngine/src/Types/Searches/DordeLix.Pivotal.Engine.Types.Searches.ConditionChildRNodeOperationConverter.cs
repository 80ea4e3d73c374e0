namespace DordeLix.Pivotal.Engine.Types.Searches
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;

    using DordeLix.Pivotal.Engine.Common;
    using global::Pivotal.Private.Core;
    using global::Pivotal.Private.Common;

    using Interop = global::Pivotal.Interop;

    /// <summary>
    /// A converter class for the <see cref="ConditionChildRNodeOperation"/> enum.
    /// </summary>
    internal class ConditionChildRNodeOperationConverter : TypeConverter
    {
        /// <summary>
        /// Equal Symbol.
        /// </summary>
        private const string EQUAL = " = ";
        
        /// <summary>
        /// Not Equal symbol.
        /// </summary>
        private const string NOTEQUAL = " Not= ";
        
        /// <summary>
        /// Less than symbol.
        /// </summary>
        private const string LESSTHAN = " < ";
        
        /// <summary>
        /// Less than or equal to symbol.
        /// </summary>
        private const string LESSTHANOREQUAL = " <= ";
        
        /// <summary>
        /// Greater than symbol.
        /// </summary>
        private const string GREATERTHAN = " > ";
        
        /// <summary>
        /// Greater than or equal to symbol.
        /// </summary>
        private const string GREATERTHANOREQUAL = " >= ";
        
        /// <summary>
        /// String representation of the Begins With operator.
        /// </summary>
        private const string BEGINSWITH = " BeginsWith ";
        
        /// <summary>
        /// String representation of the Not Begins With operator.
        /// </summary>
        private const string NOTBEGINSWITH = " Does Not Begin With ";
        
        /// <summary>
        /// String representation of the Contains operator.
        /// </summary>
        private const string CONTAINS = " Contains ";
        
        /// <summary>
        /// String representation of the NotContains operator.
        /// </summary>
        private const string NOTCONTAINS = " Does Not Contain ";
        
        /// <summary>
        /// String representation of the In operator.
        /// </summary>
        private const string IN = " In ";
        
        /// <summary>
        /// String representation of the NotIn operator.
        /// </summary>
        private const string NOTIN = " Not In ";
        
        /// <summary>
        /// Map from string to <see cref="ConditionChildRNodeOperation"/>.
        /// </summary>
        private static IDictionary<string, ConditionChildRNodeOperation> s_StringToConditionOperation =
            new Dictionary<string, ConditionChildRNodeOperation>()
			{
	            { EQUAL, ConditionChildRNodeOperation.Equal },
                { NOTEQUAL, ConditionChildRNodeOperation.NotEqual },
	            { LESSTHAN, ConditionChildRNodeOperation.LessThan },
	            { LESSTHANOREQUAL, ConditionChildRNodeOperation.LessThanOrEqual },
	            { GREATERTHAN, ConditionChildRNodeOperation.GreaterThan },
	            { GREATERTHANOREQUAL, ConditionChildRNodeOperation.GreaterThanOrEqual },
	            { BEGINSWITH, ConditionChildRNodeOperation.BeginsWith },
	            { NOTBEGINSWITH, ConditionChildRNodeOperation.NotBeginsWith },
	            { CONTAINS, ConditionChildRNodeOperation.Contains },
	            { NOTCONTAINS, ConditionChildRNodeOperation.NotContains },
	            { IN, ConditionChildRNodeOperation.In },
	            { NOTIN, ConditionChildRNodeOperation.NotIn },
			};
        
        /// <summary>
        /// Map from <see cref="Pivotal.Interop.Com.LookupOperatorType"/> to <see cref="ConditionChildRNodeOperation"/>.
        /// </summary>
        private static IDictionary<Interop.Com.LookupOperatorType, ConditionChildRNodeOperation> s_LookupOperatorToConditionOperation =
            new Dictionary<Interop.Com.LookupOperatorType, ConditionChildRNodeOperation>()
			{
	            { Interop.Com.LookupOperatorType.LookupOpEQ, ConditionChildRNodeOperation.Equal },
	            { Interop.Com.LookupOperatorType.LookupOpNE, ConditionChildRNodeOperation.NotEqual },
	            { Interop.Com.LookupOperatorType.LookupOpLT, ConditionChildRNodeOperation.LessThan },
	            { Interop.Com.LookupOperatorType.LookupOpLE, ConditionChildRNodeOperation.LessThanOrEqual },
	            { Interop.Com.LookupOperatorType.LookupOpGT, ConditionChildRNodeOperation.GreaterThan },
	            { Interop.Com.LookupOperatorType.LookupOpGE, ConditionChildRNodeOperation.GreaterThanOrEqual },
	            { Interop.Com.LookupOperatorType.LookupOpBeginsWith, ConditionChildRNodeOperation.BeginsWith },
	            { Interop.Com.LookupOperatorType.LookupOpNotBeginsWith, ConditionChildRNodeOperation.NotBeginsWith },
	            { Interop.Com.LookupOperatorType.LookupOpContains, ConditionChildRNodeOperation.Contains },
	            { Interop.Com.LookupOperatorType.LookupOpNotContains, ConditionChildRNodeOperation.NotContains },
	            { Interop.Com.LookupOperatorType.LookupOpIN, ConditionChildRNodeOperation.In },
	            { Interop.Com.LookupOperatorType.LookupOpNotIN, ConditionChildRNodeOperation.NotIn },
			};
        
        /// <summary>
        /// Map from <see cref="ConditionChildRNodeOperation"/> to a string.
        /// </summary>
        private static IDictionary<ConditionChildRNodeOperation, string> s_ConditionOperationToString =
            new Dictionary<ConditionChildRNodeOperation, string>()
			{
	            { ConditionChildRNodeOperation.Equal, EQUAL },
                { ConditionChildRNodeOperation.NotEqual, NOTEQUAL },
	            { ConditionChildRNodeOperation.LessThan, LESSTHAN },
	            { ConditionChildRNodeOperation.LessThanOrEqual, LESSTHANOREQUAL },
	            { ConditionChildRNodeOperation.GreaterThan, GREATERTHAN },
	            { ConditionChildRNodeOperation.GreaterThanOrEqual, GREATERTHANOREQUAL },
                { ConditionChildRNodeOperation.BeginsWith, BEGINSWITH },
	            { ConditionChildRNodeOperation.NotBeginsWith, NOTBEGINSWITH },
	            { ConditionChildRNodeOperation.Contains, CONTAINS },
	            { ConditionChildRNodeOperation.NotContains, NOTCONTAINS },
	            { ConditionChildRNodeOperation.In, IN },
	            { ConditionChildRNodeOperation.NotIn, NOTIN },
			};
        
        /// <summary>
        /// Map from <see cref="ConditionChildRNodeOperation"/> to <see cref="ParameterOperator"/>.
        /// </summary>
        private static IDictionary<ConditionChildRNodeOperation, ParameterOperator> s_ConditionOperationToParameterOperator =
            new Dictionary<ConditionChildRNodeOperation, ParameterOperator>()
			{
	            { ConditionChildRNodeOperation.Equal, ParameterOperator.Equal },
                { ConditionChildRNodeOperation.NotEqual, ParameterOperator.NotEqual },
	            { ConditionChildRNodeOperation.LessThan, ParameterOperator.LessThan },
	            { ConditionChildRNodeOperation.LessThanOrEqual, ParameterOperator.LessThanOrEqual },
	            { ConditionChildRNodeOperation.GreaterThan, ParameterOperator.GreaterThan },
	            { ConditionChildRNodeOperation.GreaterThanOrEqual, ParameterOperator.GreaterThanOrEqual },
	            { ConditionChildRNodeOperation.BeginsWith, ParameterOperator.BeginsWith },
	            { ConditionChildRNodeOperation.NotBeginsWith, ParameterOperator.NotBeginsWith },
	            { ConditionChildRNodeOperation.Contains, ParameterOperator.Contains },
	            { ConditionChildRNodeOperation.NotContains, ParameterOperator.NotContains },
	            { ConditionChildRNodeOperation.In, ParameterOperator.In },
	            { ConditionChildRNodeOperation.NotIn, ParameterOperator.NotIn },
			};
        
        /// <summary>
        /// Map from <see cref="ConditionChildRNodeOperation"/> to <see cref="Pivotal.Interop.Com.LookupOperatorType"/>.
        /// </summary>
        private static IDictionary<ConditionChildRNodeOperation, Interop.Com.LookupOperatorType> s_ConditionOperationToLookupOperator =
            new Dictionary<ConditionChildRNodeOperation, Interop.Com.LookupOperatorType>()
			{
	            { ConditionChildRNodeOperation.Equal, Interop.Com.LookupOperatorType.LookupOpEQ },
                { ConditionChildRNodeOperation.NotEqual, Interop.Com.LookupOperatorType.LookupOpNE },
	            { ConditionChildRNodeOperation.LessThan, Interop.Com.LookupOperatorType.LookupOpLT },
	            { ConditionChildRNodeOperation.LessThanOrEqual, Interop.Com.LookupOperatorType.LookupOpLE },
	            { ConditionChildRNodeOperation.GreaterThan, Interop.Com.LookupOperatorType.LookupOpGT },
	            { ConditionChildRNodeOperation.GreaterThanOrEqual, Interop.Com.LookupOperatorType.LookupOpGE },
	            { ConditionChildRNodeOperation.BeginsWith, Interop.Com.LookupOperatorType.LookupOpBeginsWith },
	            { ConditionChildRNodeOperation.NotBeginsWith, Interop.Com.LookupOperatorType.LookupOpNotBeginsWith },
	            { ConditionChildRNodeOperation.Contains, Interop.Com.LookupOperatorType.LookupOpContains },
	            { ConditionChildRNodeOperation.NotContains, Interop.Com.LookupOperatorType.LookupOpNotContains },
	            { ConditionChildRNodeOperation.In, Interop.Com.LookupOperatorType.LookupOpIN },
	            { ConditionChildRNodeOperation.NotIn, Interop.Com.LookupOperatorType.LookupOpNotIN },
			};
        
        /// <summary>
        /// Map from string to <see cref="Pivotal.Interop.Com.LookupOperatorType"/>.
        /// </summary>
        private static IDictionary<string, Interop.Com.LookupOperatorType> s_StringToLookupOperator =
            new Dictionary<string, Interop.Com.LookupOperatorType>()
			{
	            { EQUAL, Interop.Com.LookupOperatorType.LookupOpEQ },
	            { NOTEQUAL, Interop.Com.LookupOperatorType.LookupOpNE },
	            { LESSTHAN, Interop.Com.LookupOperatorType.LookupOpLT },
	            { LESSTHANOREQUAL, Interop.Com.LookupOperatorType.LookupOpLE },
	            { GREATERTHAN, Interop.Com.LookupOperatorType.LookupOpGT },
	            { GREATERTHANOREQUAL, Interop.Com.LookupOperatorType.LookupOpGE },
	            { BEGINSWITH, Interop.Com.LookupOperatorType.LookupOpBeginsWith },
	            { NOTBEGINSWITH, Interop.Com.LookupOperatorType.LookupOpNotBeginsWith },
	            { CONTAINS, Interop.Com.LookupOperatorType.LookupOpContains },
	            { NOTCONTAINS, Interop.Com.LookupOperatorType.LookupOpNotContains },
	            { IN, Interop.Com.LookupOperatorType.LookupOpIN },
	            { NOTIN, Interop.Com.LookupOperatorType.LookupOpNotIN },
			};
        
        /// <summary>
        /// Map from <see cref="Pivotal.Interop.Com.LookupOperatorType"/> to a string.
        /// </summary>
        private static IDictionary<Interop.Com.LookupOperatorType, string> s_LookupOperatorToString =
            new Dictionary<Interop.Com.LookupOperatorType, string>()
			{
	            { Interop.Com.LookupOperatorType.LookupOpEQ, EQUAL },
	            { Interop.Com.LookupOperatorType.LookupOpNE, NOTEQUAL },
	            { Interop.Com.LookupOperatorType.LookupOpLT, LESSTHAN },
	            { Interop.Com.LookupOperatorType.LookupOpLE, LESSTHANOREQUAL },
	            { Interop.Com.LookupOperatorType.LookupOpGT, GREATERTHAN },
	            { Interop.Com.LookupOperatorType.LookupOpGE, GREATERTHANOREQUAL },
	            { Interop.Com.LookupOperatorType.LookupOpBeginsWith, BEGINSWITH },
	            { Interop.Com.LookupOperatorType.LookupOpNotBeginsWith, NOTBEGINSWITH },
	            { Interop.Com.LookupOperatorType.LookupOpContains, CONTAINS },
	            { Interop.Com.LookupOperatorType.LookupOpNotContains, NOTCONTAINS },
	            { Interop.Com.LookupOperatorType.LookupOpIN, IN },
	            { Interop.Com.LookupOperatorType.LookupOpNotIN, NOTIN },
			};
        
        /// <summary>
        /// Returns a value indicating whether this instance can convert an object of the specified source type to an instance of its native type.
        /// </summary>
        /// <param name="context">A <see cref="ITypeDescriptorContext"/> that provides a format context.</param>
        /// <param name="sourceType">A <see cref="Type"/> that represents the type you want to convert from.</param>
        /// <returns>True if this instance can perform the conversion; otherwise, false.</returns>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            // We can convert a string to a ConditionChildRNodeOperation
            if (sourceType == typeof(string)) { return true; }
            // We can convert a LookupOperatorType to a ConditionChildRNodeOperation
            if (sourceType == typeof(Interop.Com.LookupOperatorType)) { return true; }

            // Types other than string and LookupOperatorType fall back to the base converter,
            // which accepts only what TypeConverter itself supports.
            return base.CanConvertFrom(context, sourceType);
        }

        /// <summary>
        /// Returns a value indicating whether this instance can convert its native type to the specified destination type.
        /// </summary>
        /// <param name="context">A <see cref="ITypeDescriptorContext"/> that provides a format context.</param>
        /// <param name="destinationType">A <see cref="Type"/> that represents the type you want to convert to.</param>
        /// <returns>True if this instance can perform the conversion; otherwise, false.</returns>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            // We can convert a ConditionChildRNodeOperation to a string
            if (destinationType == typeof(string)) { return true; }
            // We can convert a ConditionChildRNodeOperation to a ParameterOperator
            if (destinationType == typeof(ParameterOperator)) { return true; }
            // We can convert a ConditionChildRNodeOperation to a LookupOperatorType
            if (destinationType == typeof(Interop.Com.LookupOperatorType)) { return true; }

            // String, ParameterOperator and LookupOperatorType are the only targets handled here;
            // every other destination goes to the base converter.
            return base.CanConvertTo(context, destinationType);
        }

        /// <summary>
        /// Converts the specified value as an object to an instance of the native type.
        /// </summary>
        /// <param name="context">A <see cref="ITypeDescriptorContext"/> that provides a format context.</param>
        /// <param name="culture">The <see cref="CultureInfo"/> to use as the current culture.</param>
        /// <param name="value">An <see cref="object"/> that represents the value to convert.</param>
        /// <returns>An <see cref="object"/> that represents the converted value.</returns>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            // Check if we have a valid string to convert
            if (typeof(string).IsInstanceOfType(value))
            {
                // Keys are matched exactly, including the leading and trailing spaces and casing,
                // so "=" or " not= " finds no entry and the method returns None.
                string stringToConvert = value as string;
                // The initial value is only needed for the out parameter; TryGetValue overwrites
                // it whether or not the key is found.
                ConditionChildRNodeOperation operation = ConditionChildRNodeOperation.Equal;
                // A null string never reaches here as a key, because IsInstanceOfType is false for
                // null and control drops to the None return.
                if (s_StringToConditionOperation.TryGetValue(stringToConvert, out operation))
                {
                    // On a match the result is boxed as ConditionChildRNodeOperation, never as the
                    // lookup or parameter type.
                    return operation;
                }
            }
            // Check if we have a valid LookupOperatorType to convert
            else if (typeof(Interop.Com.LookupOperatorType).IsInstanceOfType(value))
            {
                // The cast is safe because IsInstanceOfType just confirmed the boxed value is this
                // enum type.
                Interop.Com.LookupOperatorType lookupOperatorToConvert = (Interop.Com.LookupOperatorType)value;
                ConditionChildRNodeOperation operation = ConditionChildRNodeOperation.Equal;
                // A lookup code outside the twelve mapped entries finds no match and falls through
                // to the None return instead of throwing.
                if (s_LookupOperatorToConditionOperation.TryGetValue(lookupOperatorToConvert, out operation))
                {
                    // The twelve lookup codes map one-to-one onto the twelve operations, so this
                    // conversion and its reverse round-trip.
                    return operation;
                }
            }
            
            // Could not convert the value, return a value referencing that fact
            return ConditionChildRNodeOperation.None;
        }

        /// <summary>
        /// Converts the given value object to the specified destination type.
        /// </summary>
        /// <param name="context">A <see cref="ITypeDescriptorContext"/> that provides a format context.</param>
        /// <param name="culture">The <see cref="CultureInfo"/> to use as the current culture.</param>
        /// <param name="value">The <see cref="Object"/> to convert.</param>
        /// <param name="destinationType">The <see cref="Type"/> to convert the <paramref name="value"/> parameter to.</param>
        /// <returns>An <see cref="Object"/> that represents the converted value.</returns>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // Check if we have a ConditionChildRNodeOperation value to convert
            if (typeof(ConditionChildRNodeOperation).IsInstanceOfType(value))
            {
                // Each destination branch below that finds no map entry falls through to the base
                // ConvertTo at the end instead of returning None.
                ConditionChildRNodeOperation valueToConvert = (ConditionChildRNodeOperation)value;

                // We can convert a ConditionChildRNodeOperation to a string
                if (destinationType == typeof(string))
                {
                    // Each operation string comes from the same constants used by the
                    // string-to-operation map, so converting to text and back gives the same
                    // operation.
                    string stringRepresentation;
                    // None has no entry in this map, so None converted to string is handled by the
                    // base converter.
                    if (s_ConditionOperationToString.TryGetValue(valueToConvert, out stringRepresentation))
                    {
                        return stringRepresentation;
                    }
                }
                // We can convert a ConditionChildRNodeOperation to a ParameterOperator
                else if (destinationType == typeof(ParameterOperator))
                {
                    // This map has no ParameterOperator entry for None, so None reaches the base
                    // converter, which can throw for a non-string destination.
                    ParameterOperator parameterOperator;
                    if (s_ConditionOperationToParameterOperator.TryGetValue(valueToConvert, out parameterOperator))
                    {
                        return parameterOperator;
                    }
                }
                // We can convert a ConditionChildRNodeOperation to a LookupOperatorType
                else if (destinationType == typeof(Interop.Com.LookupOperatorType))
                {
                    // Converting None to LookupOperatorType also finds no entry and is passed to
                    // the base converter.
                    Interop.Com.LookupOperatorType lookupOperator;
                    if (s_ConditionOperationToLookupOperator.TryGetValue(valueToConvert, out lookupOperator))
                    {
                        return lookupOperator;
                    }
                }
            }
            // Check if we have a string value to convert
            else if (typeof(string).IsInstanceOfType(value))
            {
                // We can convert a string to a LookupOperatorType
                if (destinationType == typeof(Interop.Com.LookupOperatorType))
                {
                    // This null check is redundant after IsInstanceOfType, but it keeps
                    // TryGetValue from receiving a null key.
                    String stringToConvert = value as String;
                    Interop.Com.LookupOperatorType lookupOperator;
                    // The same space-padded keys apply here, so " = " matches LookupOpEQ while "="
                    // does not.
                    if (stringToConvert != null && s_StringToLookupOperator.TryGetValue(stringToConvert, out lookupOperator))
                    {
                        return lookupOperator;
                    }
                }
            }
            // Check if we have a LookupOperatorType value to convert
            else if (typeof(Interop.Com.LookupOperatorType).IsInstanceOfType(value))
            {
                // We can convert a LookupOperatorType to a string
                if (destinationType == typeof(string))
                {
                    // The cast is safe because IsInstanceOfType has already confirmed the boxed
                    // type.
                    Interop.Com.LookupOperatorType lookupOperatorType = (Interop.Com.LookupOperatorType)value;
                    String stringRepresentation;
                    if (s_LookupOperatorToString.TryGetValue(lookupOperatorType, out stringRepresentation))
                    {
                        // The text produced here is the same text the operation converter uses, so
                        // a lookup code and its operation print identically.
                        return stringRepresentation;
                    }
                }
            }

            // Every pairing not handled above, and every failed map lookup, ends here; for a
            // string destination the base converter calls ToString on the value.
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
