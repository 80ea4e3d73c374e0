/*
 * Holds the allowed choice values of a field, each pairing a base-language string with a localized
 * one, and finds them by position, by base value, by localized value, or by enumeration. A helper
 * chosen at creation does the work. The live helper queries an IRChoices object on every call and
 * builds new Selection objects each time. The serialized helper reads a versioned block from a
 * stream reader once and keeps the selections in a list, with dictionaries from base and
 * translated strings to positions. On its first use, it fetches extra user choices from the server
 * through the user profile and appends them after the stored ones.
 */
#region Namespaces

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

using DordeLix.Pivotal.Engine.Common;

using Pivotal.Core;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;

#endregion

namespace DordeLix.Pivotal.Engine.Types.Database
{
    /// <summary>
    /// A collection of objects of type <see cref="Selection"/>.
    /// </summary>
    public class SelectionCollection : IEnumerable<Selection>
    {
        #region Data members

        /// <summary>
        /// Chosen by the constructor and never replaced. Every public member forwards to it.
        /// </summary>
        private IHelper m_helper;

        #endregion

        #region Private constructors

        private SelectionCollection()
        {
        }

        private SelectionCollection(IRChoices selections)
        {
            m_helper = new SystemHelper(selections);
        }

        private SelectionCollection(StreamReaderHelper reader, UserProfile userProfile)
        {
            m_helper = new ProxyHelper(reader, userProfile);
        }
        #endregion

        #region Internal methods

        internal static SelectionCollection Create(IRChoices selections)
        {
            if (selections == null)
            {
                return null;
            }

            return new SelectionCollection(selections);
        }

        internal static SelectionCollection Create(StreamReaderHelper reader, UserProfile userProfile)
        {
            // The reader and the user profile are both required. The profile is kept for the later
            // server call that loads user choices.
            if ((reader == null) || (userProfile == null))
            {
                return null;
            }

            return new SelectionCollection(reader, userProfile);
        }

        /// <summary>
        /// Null when the collection was built from serialized data, because that helper returns
        /// null here.
        /// </summary>
        internal IRChoices IRChoices => m_helper.IRChoices;

        #endregion

        #region Public properties

        /// <summary>
        /// Gets the number of selections in the collection.
        /// </summary>
        /// <value>The count.</value>
        public int Count => m_helper.Count;

        /// <summary>
        /// Gets an <see cref="Selection"/> by index.
        /// </summary>
        /// <value>The <see cref="Selection"/> at the specified index.</value>
        public Selection this[int index] => m_helper[index];

        /// <summary>
        /// Gets an <see cref="Selection"/> by BaseValue.
        /// </summary>
        /// <value>The <see cref="Selection"/> with a BaseValue.</value>
        public Selection this[string baseValue] => m_helper[baseValue];

        #endregion

        /// <summary>
        /// Find the Selection by its localized value.
        /// </summary>
        /// <param name="localizedValue"></param>
        /// <returns>Selection object or null if not found</returns>
        public Selection FindByLocalizedValue(string localizedValue)
        {
            // The serialized helper returns null when neither map holds the value. The live helper
            // returns null whenever it gets back a negative index or a null base string, because
            // Selection.Create refuses both.
            return m_helper.FindByLocalizedValue(localizedValue);
        }

        #region IEnumerable Members

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>
        /// An <see cref="IEnumerator{T}"/> for the collection.
        /// </returns>
        public IEnumerator<Selection> GetEnumerator()
        {
            return m_helper.GetEnumerator();
        }

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>
        /// An <see cref="IEnumerator"/> for the collection.
        /// </returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
// ReSharper disable once ArrangeMethodOrOperatorBody
            return m_helper.GetEnumerator();
        }

        #endregion

        private class SystemHelper : IHelper
        {
            private readonly IRChoices m_choices;

            internal SystemHelper(IRChoices selections)
            {
                m_choices = selections;
            }

            /// <summary>
            /// The COM call returns a long, and callers narrow it to int.
            /// </summary>
            private long IndexForBaseString(string baseString)
            {
                try
                {
                    return m_choices.GetIndexForBaseString(baseString);
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            /// <summary>
            /// Passes through both the Boolean result and the out string of UnTranslate. COM
            /// failures become converted exceptions.
            /// </summary>
            private bool TranslateTargetToBaseLanguage(string targetString, out string baseString)
            {
                try
                {
                    return m_choices.UnTranslate(targetString, out baseString);
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            public IRChoices IRChoices => m_choices;

            public int Count
            {
                get
                {
                    try
                    {
                        return m_choices.Count;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public Selection this[int index]
            {
                get
                {
                    try
                    {
                        // The choices indexer yields the localized text, and the code tries to map
                        // it back to the base language. If that fails, the same entry is read
                        // again and used as the base value, so an untranslated choice gets equal
                        // base and localized strings.
                        var target = (string)m_choices[index];
                        string baseString;
                        if (!TranslateTargetToBaseLanguage(target, out baseString))
                        {
                            baseString = (string)m_choices[index];
                        }

                        return Selection.Create(index, baseString, target);
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public Selection this[string baseValue]
            {
                get
                {
                    try
                    {
                        // The base value is first resolved to a position, and that position then
                        // gives the localized text. The caller's string becomes the Selection's
                        // base value unchanged.
                        var index = (int)IndexForBaseString(baseValue);

                        var target = (string)m_choices[index];

                        return Selection.Create(index, baseValue, target);
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public Selection FindByLocalizedValue(string localizedValue)
            {
                try
                {
                    TranslateTargetToBaseLanguage(localizedValue, out var baseString);
                    // The base string from the reverse translation is turned into a position. The
                    // caller's string is kept as the localized value.
                    var index = (int)IndexForBaseString(baseString);

                    return Selection.Create(index, baseString, localizedValue);
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            public IEnumerator<Selection> GetEnumerator()
            {
                // Enumeration goes through this helper's own indexer, so each step makes COM calls
                // and builds a new Selection.
                return new SelectionEnumerator(this);
            }

            /// <summary>
            /// Index-based cursor over any IHelper. It starts before the first item and reads Count
            /// on every advance, not just once.
            /// </summary>
            private class SelectionEnumerator : IEnumerator<Selection>
            {
                private int m_index;
                private readonly IHelper m_helper;
                private bool m_disposed;

                public SelectionEnumerator(IHelper helper)
                {
                    m_helper = helper;
                    m_index = -1;
                }

                public void Reset()
                {
                    m_index = -1;
                }

                public bool MoveNext()
                {
                    // With Count 3, successive calls move to 0, 1 and 2 and return true, then move
                    // to 3 and return false.
                    m_index++;
                    return (m_index < m_helper.Count);
                }

                /// <summary>
                /// The value is fetched on each read rather than cached, so reading Current twice
                /// calls the indexer twice.
                /// </summary>
                public Selection Current => m_helper[m_index];

                object IEnumerator.Current => m_helper[m_index];

                public void Dispose()
                {
                    Dispose(true);

                    GC.SuppressFinalize(this);
                }

                /// <summary>
                /// The cursor holds no resources; disposing only sets the flag.
                /// </summary>
                protected virtual void Dispose(bool disposing)
                {
                    if (!m_disposed)
                    {
                        m_disposed = true;
                    }
                }
            }
        }

        /// <summary>
        /// Built from serialized data. Every member except IRChoices first ensures the user choices
        /// are loaded, so counts and lookups include them.
        /// </summary>
        private class ProxyHelper : IHelper
        {
            #region Data members

            private const short CHOICE_VERSION = 1;
            private const short USER_CHOICES_VERSION = 1;
            /// <summary>
            /// The HResult carried by InvalidOperationException. A server failure with this value
            /// is taken to mean there are no user choices to load.
            /// </summary>
            private const int COR_E_INVALIDOPERATION = unchecked((int)0x80131509);

            private readonly List<Selection> m_selections;
            /// <summary>
            /// The two maps give positions in m_selections by base string and by translated string.
            /// Only entries that had a translation go into the translated map.
            /// </summary>
            private readonly Dictionary<string, int> m_baseValue2Index;
            private readonly Dictionary<string, int> m_translated2Index;

            private readonly string m_userChoicesName;
            /// <summary>
            /// Set after a successful load, a blank name or the recognised server failure. It stays
            /// false if loading throws anything else, so a later call tries again.
            /// </summary>
            private bool m_userChoicesLoaded;

            private readonly UserProfile m_userProfile;

            #endregion

            #region Constructors

            /// <summary>
            /// The stored block is read entirely here, and the reader is not kept afterwards.
            /// </summary>
            internal ProxyHelper(StreamReaderHelper reader, UserProfile userProfile)
            {
                m_userProfile = userProfile;

                // The block must begin with version 1. Any other value stops construction with
                // InvalidDataException before anything else is read.
                if (reader.ReadShort() != CHOICE_VERSION)
                {
                    throw new InvalidDataException(CoreResource.InvalidSerializedVersion);
                }

                var count = reader.ReadInt();
                m_translated2Index = new Dictionary<string, int>(count);
                m_baseValue2Index = new Dictionary<string, int>(count);
                m_selections = new List<Selection>(count);

                // Each entry holds, in order: a base string, a translation flag, a translated
                // string if the flag is set, and an integer code that is read and discarded.
                for (var i = 0; i < count; i++)
                {
                    var baseValue = reader.ReadAsCRString();
                    var hasTranslation = reader.ReadBool();
                    var targetValue = string.Empty;

                    if (hasTranslation)
                    {
                        targetValue = reader.ReadAsCRString();
                    }
                    else
                    {
                        // Without a translation, the localized value is the base value itself.
                        targetValue = baseValue;
                    }

                    reader.ReadInt(); // intCode

                    var selection = Selection.Create(i, baseValue, targetValue);
                    m_selections.Add(selection);

                    // Add throws on a repeated base value, so duplicate base strings in the data
                    // stop construction.
                    m_baseValue2Index.Add(baseValue, i);

                    if (hasTranslation)
                    {
                        // Indexer assignment lets a repeated translated string keep the later
                        // position. If entries 2 and 5 both translate to the same text, lookup by
                        // that text returns entry 5.
                        m_translated2Index[targetValue] = i;
                    }
                }

                // The trailing name identifies the user choice list to request later. If it is
                // blank, the server is never called.
                m_userChoicesName = reader.ReadAsCRString();
            }
            #endregion

            #region Private Methods

            private void LoadUserChoices()
            {
                if (m_userChoicesLoaded)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(m_userChoicesName))
                {
                    m_userChoicesLoaded = true;
                    return;
                }

                byte[] bytes = null;

                try
                {
// ReSharper disable once CoVariantArrayConversion
                    bytes = (m_userProfile.SystemProxyHelper.CallServerMethod(
                        true, m_userProfile, "GetUserChoices", new object[] { m_userChoicesName }, new[] { false }))
                        as byte[];
                }
                catch (Exception ex)
                {
                    // This specific failure marks loading as done with no user choices added. Any
                    // other exception propagates, and the flag stays false.
                    if (ex.HResult == COR_E_INVALIDOPERATION)
                    {
                        m_userChoicesLoaded = true;
                        return;
                    }

                    //
                    // Otherwise, rethrow it
                    //
                    throw;
                }

                using (var reader = new StreamReaderHelper(bytes))
                {
                    // The reply must start with its own version. A string follows that is read and
                    // ignored, then the entry count.
                    if (reader.ReadShort() != USER_CHOICES_VERSION)
                    {
                        throw new InvalidDataException(CoreResource.InvalidSerializedVersion);
                    }

                    reader.ReadAsCRString();

                    var numEntries = reader.ReadInt();

                    var i = 0;
                    // User entries are appended after the stored ones and numbered on from the
                    // current count, each using one string as both base and localized value. With
                    // 4 stored choices and 2 user entries, the new ones get indexes 4 and 5.
                    var nextIndex = m_selections.Count;
                    while (i < numEntries)
                    {
                        var baseValue = reader.ReadAsCRString();

                        reader.ReadInt(); // intCode

                        var selection = Selection.Create(nextIndex, baseValue, baseValue);
                        m_selections.Add(selection);

                        // A base value already present keeps its earlier position, so lookup by
                        // base string still finds the stored choice. The duplicate user entry is
                        // then reachable only by position or by enumeration.
                        if (!m_baseValue2Index.ContainsKey(baseValue))
                        {
                            m_baseValue2Index.Add(baseValue, selection.Index);
                        }

                        i++;
                        nextIndex++;
                    }
                }

                m_userChoicesLoaded = true;
            }

            /// <summary>
            /// Returns -1 when the text is not a known translation, and callers test for that
            /// value.
            /// </summary>
            private int UnTranslateString(string localizedValue)
            {
                if (m_translated2Index.TryGetValue(localizedValue, out var index))
                {
                    return index;
                }

                return -1;
            }

            private int IndexForBaseString(string baseString)
            {
                if (m_baseValue2Index.TryGetValue(baseString, out var index))
                {
                    return index;
                }

                return -1;
            }

            #endregion

            #region IHelper Members

            public IRChoices IRChoices => null;

            public int Count
            {
                get
                {
                    LoadUserChoices();

                    return m_selections.Count;
                }
            }

            public Selection this[int index]
            {
                get
                {
                    LoadUserChoices();

                    // The bounds include any appended user choices, since those are loaded just
                    // before this check.
                    if ((index < 0) || (index >= m_selections.Count))
                    {
                        throw new ArgumentOutOfRangeException(nameof(index));
                    }

                    return m_selections[index];
                }
            }

            public Selection this[string baseValue]
            {
                get
                {
                    LoadUserChoices();

                    var idx = IndexForBaseString(baseValue);
                    // An unknown base value throws, whereas FindByLocalizedValue returns null when
                    // it finds nothing.
                    if (idx == -1)
                    {
// ReSharper disable once NotResolvedInText
                        throw new ArgumentOutOfRangeException(nameof(baseValue));
                    }
                    return m_selections[idx];
                }
            }

            public Selection FindByLocalizedValue(string localizedValue)
            {
                LoadUserChoices();

                // Translated strings are tried first. The value is then tried as a base string,
                // which covers entries stored without a translation and all user choices.
                var index = UnTranslateString(localizedValue);
                if (index == -1)
                {
                    index = IndexForBaseString(localizedValue);
                }

                if (index == -1)
                {
                    return null;
                }
                return m_selections[index];
            }

            public IEnumerator<Selection> GetEnumerator()
            {
                LoadUserChoices();

                // User choices are loaded before the list enumerator is created, so enumeration
                // includes them.
                return m_selections.GetEnumerator();
            }

            #endregion
        }

        /// <summary>
        /// The contract both helpers fulfil. The outer class forwards every public member to it
        /// unchanged.
        /// </summary>
        private interface IHelper
        {
            IRChoices IRChoices { get; }
            int Count { get; }

            Selection this[int index] { get; }
            Selection this[string baseValue] { get; }

            Selection FindByLocalizedValue(string localizedValue);
            IEnumerator<Selection> GetEnumerator();
        }
    }
}
