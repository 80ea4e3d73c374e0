/*
 * Describes one Crystal report parameter (its type, name, prompt, value rules, limits and
 * defaults) behind one public surface that can be backed in two ways. A ReportParameter built from
 * a live IRCrystalParameter delegates every read to SystemHelper, which queries the COM object on
 * each call and converts COM errors. One built from a StreamReaderHelper delegates to ProxyHelper,
 * which reads all fields once, in a fixed order, and then answers from memory. ConvertValue
 * follows the same split: the live helper lets the COM object convert, while the proxy coerces by
 * parameter type itself. The Create overload used picks the helper, and it never changes
 * afterwards.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Runtime.InteropServices;


using Pivotal.ReportManager;
using Pivotal.Interop.Com;
using Pivotal.Private.Core;
using Pivotal.Private.Common;

using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Types.Searches;

namespace DordeLix.Pivotal.Engine.Types.Reports
{
    /// <summary>
    /// Represents a parameter containing metadata about the report.
    /// </summary>
    public class ReportParameter
    {
        /// <summary>
        /// Set by the constructor the chosen Create overload calls. Every public member forwards to
        /// it, so it decides whether reads reach COM or cached values.
        /// </summary>
        private IHelper m_helper = null;

        /// <summary>
        /// Common contract for the live and stream-backed sources. IRCrystalParameter is null for
        /// the stream-backed source.
        /// </summary>
        private interface IHelper
        {
            IRCrystalParameter IRCrystalParameter { get; }

            BaseType ParameterType { get; }

            string ParameterName { get; }

            string Prompt { get; }

            bool AllowEditing { get; }

            bool AllowMultipleValues { get; }

            bool AllowDiscreteValues { get; }

            bool AllowRangeValues { get; }

            bool HasRangeLimit { get; }

            bool IsOptional { get; }

            object MinimumValue { get; }

            object MaximumValue { get; }

            ReportParameterDefaultValueCollection DefaultValues { get; }

            object ConvertValue(object value);
        }

        /// <summary>
        /// Live source with nothing cached, so each property read is a fresh COM call that reflects
        /// the parameter's current state. Each COMException is rethrown as whatever
        /// COMExceptionConverter.Convert returns.
        /// </summary>
        private class SystemHelper : IHelper
        {
            private IRCrystalParameter m_reportParameter = null;

            internal SystemHelper(IRCrystalParameter crystalParameter)
            {
                m_reportParameter = crystalParameter;
            }

            public IRCrystalParameter IRCrystalParameter
            {
                get
                {
                    return m_reportParameter;
                }
            }

            public BaseType ParameterType
            {
                get
                {
                    try
                    {
                        return m_reportParameter.ParameterType;
                    }
                    catch (COMException ex)
                    {
                        throw COMExceptionConverter.Convert(ex);
                    }
                }
            }

            public string ParameterName
            {
                get
                {
                    try
                    {
                        return m_reportParameter.ParameterName;
                    }
                    catch (COMException ex)
                    {
                        throw COMExceptionConverter.Convert(ex);
                    }
                }
            }

            public string Prompt
            {
                get
                {
                    try
                    {
                        return m_reportParameter.Prompt;
                    }
                    catch (COMException ex)
                    {
                        throw COMExceptionConverter.Convert(ex);
                    }
                }
            }

            public bool AllowEditing
            {
                get
                {
                    try
                    {
                        // The COM object exposes the inverse flag, so it is negated:
                        // DisallowEditing true gives AllowEditing false.
                        return !m_reportParameter.DisallowEditing;
                    }
                    catch (COMException ex)
                    {
                        throw COMExceptionConverter.Convert(ex);
                    }
                }
            }

            public bool AllowMultipleValues
            {
                get
                {
                    try
                    {
                        return m_reportParameter.EnableMultipleValues;
                    }
                    catch (COMException ex)
                    {
                        throw COMExceptionConverter.Convert(ex);
                    }
                }
            }

            public bool AllowDiscreteValues
            {
                get
                {
                    try
                    {
                        return m_reportParameter.EnableDiscrete;
                    }
                    catch (COMException ex)
                    {
                        throw COMExceptionConverter.Convert(ex);
                    }
                }
            }

            public bool AllowRangeValues
            {
                get
                {
                    try
                    {
                        return m_reportParameter.EnableRanges;
                    }
                    catch (COMException ex)
                    {
                        throw COMExceptionConverter.Convert(ex);
                    }
                }
            }

            public bool HasRangeLimit
            {
                get
                {
                    try
                    {
                        return m_reportParameter.HasRangeLimit;
                    }
                    catch (COMException ex)
                    {
                        throw COMExceptionConverter.Convert(ex);
                    }
                }
            }

            public bool IsOptional
            {
                get
                {
                    try
                    {
                        // IsOptional is reached through IPrivate_CrystalParameter. If the object
                        // lacks that interface, the cast throws InvalidCastException, which the
                        // catch here does not convert.
                        return ((IPrivate_CrystalParameter)m_reportParameter).private_IsOptional;
                    }
                    catch (COMException ex)
                    {
                        throw COMExceptionConverter.Convert(ex);
                    }
                }
            }

            public object MinimumValue
            {
                get
                {
                    try
                    {
                        return m_reportParameter.Minimum;
                    }
                    catch (COMException ex)
                    {
                        throw COMExceptionConverter.Convert(ex);
                    }
                }
            }

            public object MaximumValue
            {
                get
                {
                    try
                    {
                        return m_reportParameter.Maximum;
                    }
                    catch (COMException ex)
                    {
                        throw COMExceptionConverter.Convert(ex);
                    }
                }
            }

            public ReportParameterDefaultValueCollection DefaultValues
            {
                get
                {
                    try
                    {
                        // Create is called on every read rather than once, so the collection is
                        // built again each time.
                        return ReportParameterDefaultValueCollection.Create(m_reportParameter);
                    }
                    catch (COMException ex)
                    {
                        throw COMExceptionConverter.Convert(ex);
                    }
                }
            }

            public object ConvertValue(object value)
            {
                try
                {
                    // The COM object does the conversion, so it decides the accepted inputs and
                    // the result type; ProxyHelper's rules do not apply here.
                    return m_reportParameter.ConvertValue(value);
                }
                catch (COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
            }
        }

        /// <summary>
        /// Stream-backed source: a snapshot read once in the constructor, so later changes to the
        /// server-side parameter are not seen. It has no COM object to return.
        /// </summary>
        private class ProxyHelper : IHelper
        {
            private BaseType m_parameterType;
            private string m_name;
            private string m_prompt;
            private bool m_allowMultipleValues = false;
            private bool m_allowDiscreteValues = false;
            private bool m_allowRanges = false;
            private bool m_hasRanges = false;
            private bool m_allowEditing = false;
            private bool m_isOptional = false;
            private object m_minValue = null;
            private object m_maxValue = null;
            private ReportParameterDefaultValueCollection m_defaultValues = null;

            /// <summary>
            /// Reads must follow the exact order and types the writer used: the type as an int, the
            /// name, the prompt, four flags, the inverted editing flag, the optional flag, the
            /// minimum, the maximum and then the default values. Reading one field out of order
            /// shifts every later field.
            /// </summary>
            internal ProxyHelper(StreamReaderHelper reader)
            {
                m_parameterType = (BaseType)reader.ReadInt();
                m_name = reader.ReadAsCRString();
                m_prompt = reader.ReadAsCRString();
                m_allowMultipleValues = reader.ReadBool();
                m_allowDiscreteValues = reader.ReadBool();
                m_allowRanges = reader.ReadBool();
                m_hasRanges = reader.ReadBool();
                // The stream carries a disallow flag, so it is negated to match SystemHelper's
                // AllowEditing.
                m_allowEditing = !reader.ReadBool();
                m_isOptional = reader.ReadBool();
                m_minValue = reader.ReadAsObject();
                m_maxValue = reader.ReadAsObject();
                // The default values are read from the same reader, so their data must come right
                // after the maximum value.
                m_defaultValues = ReportParameterDefaultValueCollection.Create(reader);
            }

            public IRCrystalParameter IRCrystalParameter
            {
                get
                {
                    // No live object exists for a stream-built parameter, so the cross-boundary
                    // IRCrystalParameter property of ReportParameter returns null.
                    return null;
                }
            }

            public BaseType ParameterType
            {
                get
                {
                    return m_parameterType;
                }
            }

            public string ParameterName
            {
                get
                {
                    return m_name;
                }
            }

            public string Prompt
            {
                get
                {
                    return m_prompt;
                }
            }

            public bool AllowEditing
            {
                get
                {
                    return m_allowEditing;
                }
            }

            public bool AllowMultipleValues
            {
                get
                {
                    return m_allowMultipleValues;
                }
            }

            public bool AllowDiscreteValues
            {
                get
                {
                    return m_allowDiscreteValues;
                }
            }

            public bool AllowRangeValues
            {
                get
                {
                    return m_allowRanges;
                }
            }

            public bool HasRangeLimit
            {
                get
                {
                    return m_hasRanges;
                }
            }

            public bool IsOptional
            {
                get
                {
                    return m_isOptional;
                }
            }

            public object MinimumValue
            {
                get
                {
                    return m_minValue;
                }
            }

            public object MaximumValue
            {
                get
                {
                    return m_maxValue;
                }
            }

            public ReportParameterDefaultValueCollection DefaultValues
            {
                get
                {
                    return m_defaultValues;
                }
            }

            public object ConvertValue(object value)
            {
                // Null comes back unchanged for every parameter type, before any parsing.
                if (value == null)
                {
                    return value;
                }

                switch (m_parameterType)
                {
                    // Non-bool values go through their string form, so "True" or "false" parse but
                    // 1 or "yes" throw FormatException. A bool breaks out and is returned
                    // unchanged by the final return.
                    case BaseType.BaseType_Boolean:
                    {
                        if (!(value is bool))
                        {
                            return bool.Parse(value.ToString());
                        }
                        break;
                    }

                    // Currency and real both end up as a double. An int 5 becomes 5.0, and a
                    // string is parsed with the current culture, so "1,5" gives 1.5 under a
                    // culture that uses a decimal comma.
                    case BaseType.BaseType_Currency:
                    case BaseType.BaseType_Real:
                    {
                        if (!(value is double))
                        {
                            return double.Parse(value.ToString(), CultureInfo.CurrentCulture);
                        }
                        break;
                    }

                    // Non-DateTime input is parsed with the current culture, and a string that
                    // does not parse throws FormatException. Both the date and the time of day are
                    // kept.
                    case BaseType.BaseType_Date:
                    case BaseType.BaseType_DateTime:
                    {
                        if (!(value is DateTime))
                        {
                            return DateTime.Parse(value.ToString(), CultureInfo.CurrentCulture);
                        }
                        break;
                    }

                    // Only the time of day survives: the date becomes 30 December 1899, which
                    // ToOADate maps to zero. An input at 14:30:05 becomes 1899-12-30 14:30:05,
                    // keeping the input's Kind.
                    case BaseType.BaseType_Time:
                    {
                        DateTime dateTime;

                        if (value.GetType() == typeof(DateTime))
                        {
                            dateTime = (DateTime)value;
                        }
                        else
                        {
                            dateTime = DateTime.Parse(value.ToString(), CultureInfo.CurrentCulture);
                        }
                        return new DateTime(1899, 12, 30, dateTime.Hour, dateTime.Minute, dateTime.Second, dateTime.Millisecond, dateTime.Kind);
                    }

                    // Any non-null value, string or not, is returned as its ToString() text.
                    case BaseType.BaseType_Text:
                    {
                        return value.ToString();
                    }
                }

                // Reached when the value already has the target type, or when the parameter type
                // has no case above, in which case it passes through unconverted.
                return value;
            }
        }

        private ReportParameter()
        {
            /* Do nothing */
        }

        private ReportParameter(IRCrystalParameter crystalParameter)
        {
            m_helper = new SystemHelper(crystalParameter);
        }

        private ReportParameter(StreamReaderHelper reader)
        {
            m_helper = new ProxyHelper(reader);
        }

        /// <summary>
        /// A null COM parameter gives null back rather than an exception.
        /// </summary>
        internal static ReportParameter Create(IRCrystalParameter crystalParameter)
        {
            if (crystalParameter == null)
            {
                return null;
            }

            return new ReportParameter(crystalParameter);
        }

        /// <summary>
        /// The same null rule applies here. For a non-null reader, ProxyHelper's constructor
        /// consumes this parameter's fields from the reader at once.
        /// </summary>
        internal static ReportParameter Create(StreamReaderHelper reader)
        {
            if (reader == null)
            {
                return null;
            }

            return new ReportParameter(reader);
        }

        // Cross-boundary method.
        internal IRCrystalParameter IRCrystalParameter
        {
            // Null when the parameter came from a stream, so callers crossing back to COM must
            // handle that case.
            get
            {
                return m_helper.IRCrystalParameter;
            }
        }

        /// <summary>
        /// Get the parameter type.
        /// </summary>
        public BaseType ParameterType
        {
            get
            {
                return m_helper.ParameterType;
            }
        }

        /// <summary>
        /// Get the parameter name.
        /// </summary>
        public string ParameterName
        {
            get
            {
                return m_helper.ParameterName;
            }
        }

        /// <summary>
        /// Get the prompt text.
        /// </summary>
        public string Prompt
        {
            get
            {
                return m_helper.Prompt;
            }
        }

        /// <summary>
        /// Is it allowed to modify the user-prompts?
        /// </summary>
        public bool AllowEditing
        {
            get
            {
                return m_helper.AllowEditing;
            }
        }

        /// <summary>
        /// Can multiple values be assigned to this parameter at run time?
        /// </summary>
        public bool AllowMultipleValues
        {
            get
            {
                return m_helper.AllowMultipleValues;
            }
        }

        /// <summary>
        /// Are discrete values allowed at this parameter?
        /// </summary>
        public bool AllowDiscreteValues
        {
            get
            {
                return m_helper.AllowDiscreteValues;
            }
        }

        /// <summary>
        /// Are range values allowed at this parameter?
        /// </summary>
        public bool AllowRangeValues
        {
            get
            {
                return m_helper.AllowRangeValues;
            }
        }

        /// <summary>
        /// Are range limit enabled?
        /// </summary>
        public bool HasRangeLimit
        {
            get
            {
                return m_helper.HasRangeLimit;
            }
        }

        /// <summary>
        /// Is it optional?
        /// </summary>
        /// <remarks>
        /// Optional is meaningless alone, and only has meaning in conjunction
        /// with constraints. The semantic is that the parameter may take
        /// values "null" in addition to those values allowed by the
        /// constraints, or no value as indicated by a null discrete value in
        /// the value collection.
        /// </remarks>
        public bool IsOptional
        {
            get
            {
                return m_helper.IsOptional;
            }
        }

        /// <summary>
        /// Retrieves lower limit set for this parameter's range values.
        /// </summary>
        public object MinimumValue
        {
            get
            {
                return m_helper.MinimumValue;
            }
        }

        /// <summary>
        /// Retrieves upper limit set for this parameter's range values.
        /// </summary>
        public object MaximumValue
        {
            get
            {
                return m_helper.MaximumValue;
            }
        }

        /// <summary>
        /// Retrieves the collection of default parameter values.
        /// </summary>
        public ReportParameterDefaultValueCollection DefaultValues
        {
            get
            {
                // Live parameters build a new collection on each read, while stream-built ones
                // return the same instance each time.
                return m_helper.DefaultValues;
            }
        }

        /// <summary>
        /// Create data value object
        /// </summary>
        /// <param name="value">value to convert to DataValue</param>
        /// <returns>object containing the data</returns>
        public object ConvertValue(object value)
        {
            // The result depends on the backing source. A live parameter defers to COM, while a
            // stream-built one applies ProxyHelper's type rules, for example turning "12:00" for a
            // time parameter into noon on 1899-12-30.
            return m_helper.ConvertValue(value);
        }
    }
}
