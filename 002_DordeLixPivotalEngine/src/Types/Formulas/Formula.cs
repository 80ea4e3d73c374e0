using DordeLix.Pivotal.Engine.Common;
using Pivotal.Private.Common;
using Pivotal.Private.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Com = Pivotal.Interop.Com;

namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    /// <summary>
    /// A formula backed either by a core formula object or by binary formula data.
    /// </summary>
    public class Formula
    {
        /// <summary>
        /// Helper that implements the behavior of a formula depending on what a class is attempting to do with the formula
        /// </summary>
        private IHelper m_helper;

        /// <summary>
        /// Create formula using default mode
        /// </summary>
        private Formula()
        {
        }

        /// <summary>
        /// Create formula using Core formula object
        /// </summary>
        /// <param name="formula"></param>
        private Formula(Com.IRFormula formula)
        {
            // A formula built this way provides only the core object and the text; FormulaBinary
            // and FormulaNodes return null.
            m_helper = new SystemHelper(formula);
        }

        /// <summary>
        /// Create formula using binary formula data
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="length"></param>
        /// <param name="userProfile"></param>
        private Formula(StreamReaderHelper reader, int length, UserProfile userProfile)
        {
            // Reads exactly length bytes from the reader, leaving it positioned after the formula.
            m_helper = new ProxyHelper(reader, length, userProfile);
        }

        /// <summary>
        /// Create a Formula instance from a Core formula object
        /// </summary>
        /// <param name="formula"></param>
        /// <returns></returns>
        internal static Formula Create(Com.IRFormula formula)
        {
            if (formula == null)
            {
                return null;
            }
            else
            {
                return new Formula(formula);
            }
        }

        /// <summary>
        /// Create a Formula instance from binary formula data written to a stream
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="userProfile"></param>
        /// <returns></returns>
        internal static Formula Create(StreamReaderHelper reader, UserProfile userProfile)
        {
            if (reader == null)
            {
                return null;
            }

            // A length of zero or less means no formula is stored; only the length prefix is read.
            int length = reader.ReadInt();
            if (length > 0)
            {
                return new Formula(reader, length, userProfile);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Retrieves the underlying core formula object
        /// </summary>
        internal Com.IRFormula IRFormula
        {
            get { return m_helper.IRFormula; }
        }

        /// <summary>
        /// Retrieves the binary formula data
        /// </summary>
        internal Stream FormulaBinary
        {
            get { return m_helper.FormulaBinary; }
        }

        /// <summary>
        /// Retrives a list representing the formula nodes in the formula
        /// </summary>
        internal IList<FormulaNode> FormulaNodes
        {
            get { return m_helper.FormulaNodes; }
        }

        /// <summary>
        /// Retrieves the text representation of the formula
        /// </summary>
        public string FormulaText
        {
            get { return m_helper.FormulaText; }
        }

        /// <summary>
        /// Common interface for a helper which provides behavior to a formula
        /// </summary>
        private interface IHelper
        {
            Com.IRFormula IRFormula { get; }

            Stream FormulaBinary { get; }

            IList<FormulaNode> FormulaNodes { get; }

            string FormulaText { get; }
        }

        /// <summary>
        /// Helper providing core behavior to a formula
        /// </summary>
        private class SystemHelper : IHelper
        {
            /// <summary>
            /// Underlying Core formula object
            /// </summary>
            private Com.IRFormula m_formula;

            /// <summary>
            /// Create a system helper with the specified core formula object
            /// </summary>
            /// <param name="formula"></param>
            internal SystemHelper(Com.IRFormula formula)
            {
                m_formula = formula;
            }

            /// <summary>
            /// Retrieves the underlying core formula object
            /// </summary>
            public Com.IRFormula IRFormula
            {
                get { return m_formula; }
            }

            /// <summary>
            /// Unavailable for core formula object
            /// </summary>
            public Stream FormulaBinary
            {
                get { return null; }
            }

            /// <summary>
            /// Unavailable for core formula object
            /// </summary>
            public IList<FormulaNode> FormulaNodes
            {
                get { return null; }
            }

            /// <summary>
            /// Retrieves the text representation of the formula
            /// </summary>
            public string FormulaText
            {
                get
                {
                    try
                    {
                        return m_formula.Text;
                    }
                    catch (COMException exception)
                    {
                        // COM errors are converted to the engine's own exception type before
                        // leaving the helper.
                        throw COMExceptionConverter.Convert(exception);
                    }
                }
            }
        }

        /// <summary>
        /// Helper providing proxy behavior to a formula
        /// </summary>
        private class ProxyHelper : IHelper
        {
            /// <summary>
            /// Binary data used to create the formula nodes
            /// </summary>
            private byte[] m_formulaBytes;

            /// <summary>
            /// List representing the formula nodes in the formula
            /// </summary>
            private IList<FormulaNode> m_formulaNodes;

            /// <summary>
            /// User profile
            /// </summary>
            private UserProfile m_userProfile;

            /// <summary>
            /// Create a proxy helper with the specified formula data
            /// </summary>
            /// <param name="reader"></param>
            /// <param name="length"></param>
            internal ProxyHelper(StreamReaderHelper reader, int length, UserProfile userProfile)
            {
                // The bytes are kept so that FormulaBinary can return them later; the nodes are
                // parsed once here, so bad data fails during construction.
                m_formulaBytes = reader.ReadBytes(length);
                m_formulaNodes = GetFormulaNodes(m_formulaBytes);
                m_userProfile = userProfile;
            }

            /// <summary>
            /// Unavailable for proxy formula object
            /// </summary>
            public Com.IRFormula IRFormula
            {
                get { return null; }
            }

            /// <summary>
            /// Retrieves the binary formula data
            /// </summary>
            public Stream FormulaBinary
            {
                // Every call returns a new read-only stream, and the caller disposes it.
                get { return new MemoryStream(m_formulaBytes, false); }
            }

            /// <summary>
            /// Retrives a list representing the formula nodes in the formula
            /// </summary>
            public IList<FormulaNode> FormulaNodes
            {
                get { return m_formulaNodes; }
            }

            /// <summary>
            /// Retrieves the text representation of the formula
            /// </summary>
            public string FormulaText
            {
                // The text is rebuilt from the nodes on each call, using a context with no data
                // template.
                get { return GetFormulaText(m_formulaNodes); }
            }

            /// <summary>
            /// Get a list representing the formula nodes in the formula
            /// </summary>
            /// <param name="formulaBinary"></param>
            /// <returns></returns>
            private static IList<FormulaNode> GetFormulaNodes(byte[] formulaBinary)
            {
                MemoryStream memoryStream = null;

                try
                {
                    memoryStream = new MemoryStream(formulaBinary, false);

                    using (BinaryReader binaryReader = new BinaryReader(memoryStream, Encoding.Unicode))
                    {
                        // The reader now owns the stream and disposes it, so the variable is
                        // nulled to stop the finally block disposing it a second time.
                        memoryStream = null;

                        List<FormulaNode> formulaNodes = new List<FormulaNode>();

                        // The data is a back-to-back run of node records with no count, each
                        // starting with a 32-bit node type that picks a factory to read the rest
                        // of the record.
                        while (binaryReader.BaseStream.Position < binaryReader.BaseStream.Length)
                        {
                            FormulaNodeType formulaNodeType = (FormulaNodeType)binaryReader.ReadUInt32();
                            // A node type outside the factory table throws here, and a factory
                            // that reads the wrong number of bytes throws off every record after
                            // it.
                            FormulaNode formulaNode = FormulaNodeDelegates.Create[(int)formulaNodeType](binaryReader);
                            formulaNodes.Add(formulaNode);
                        }

                        return formulaNodes;
                    }
                }
                finally
                {
                    if (memoryStream != null)
                    {
                        memoryStream.Dispose();
                    }
                }
            }

            /// <summary>
            /// Get the text representation of the formula
            /// </summary>
            /// <param name="formulaNodes"></param>
            /// <returns></returns>
            private string GetFormulaText(IList<FormulaNode> formulaNodes)
            {
                FormulaContext context = new FormulaContext(m_userProfile, null);

                foreach (FormulaNode formulaNode in formulaNodes)
                {
                    formulaNode.ToText(context);
                }

                // Each node pushes or combines text on the stack, so one complete string is left
                // for this Pop.
                return context.TextStack.Pop();
            }
        }
    }
}
