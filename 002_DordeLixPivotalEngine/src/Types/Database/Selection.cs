namespace DordeLix.Pivotal.Engine.Types.Database
{
    /// <summary>
    /// Contains information about a single choice value.
    /// </summary>
    public class Selection
    {
        #region Data members

        private readonly string m_baseString;
        private readonly string m_translatedString;
        private readonly int m_index;

        #endregion

        #region Private constructors

        /// <summary>
        /// Unused parameterless constructor. Instances come only from Create.
        /// </summary>
        private Selection()
        {
        }

        private Selection(int index, string baseString, string translatedString)
        {
            m_baseString = baseString;
            m_translatedString = translatedString;
            m_index = index;
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// A negative index or a null string yields null instead of a selection. Empty strings are
        /// still accepted.
        /// </summary>
        internal static Selection Create(int index, string baseString, string translatedString)
        {
            // Both the index collections and the proxy loader pass their own position here. A
            // negative value never comes from them, but null strings from COM would.
            if ((index < 0) || (baseString == null) || (translatedString == null))
            {
                return null;
            }

            return new Selection(index, baseString, translatedString);
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Gets the index of this selection.
        /// </summary>
        /// <value>The index.</value>
        public int Index => m_index;

        /// <summary>
        /// Gets the value in the base language.
        /// </summary>
        /// <value>The base value.</value>
        public string BaseValue => m_baseString;

        /// <summary>
        /// Gets the localized value.
        /// </summary>
        /// <value>The localized value.</value>
        public string LocalizedValue => m_translatedString;

        #endregion
    }
}
