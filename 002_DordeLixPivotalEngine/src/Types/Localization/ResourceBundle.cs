/*
 * Looks up localized text in a named resource set that has an Id, by resource name or by Id,
 * either in the default language or in a named or Id-identified language, with optional message
 * arguments filled in. Each ResourceBundle gets one of two private IHelper backends, chosen by the
 * Create overload: SystemHelper forwards every call to a COM language dictionary, while
 * ProxyHelper reads the whole set from a StreamReaderHelper once and answers from in-memory
 * dictionaries. Public methods validate their arguments first and only then look anything up.
 * Default-language lookups go through the helper. Language-specific lookups call the COM
 * dictionary taken from the helper's ILangDict property. COMExceptions from COM calls are rethrown
 * after conversion by COMExceptionConverter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Pivotal.Private.Core;

namespace DordeLix.Pivotal.Engine.Types.Localization
{
    public class ResourceBundle : IMetadataItem
    {
        /// <summary>
        /// Set by a constructor and never reassigned. Its runtime type (SystemHelper or
        /// ProxyHelper) decides where default-language lookups, Id and Name are answered.
        /// </summary>
        private IHelper m_helper;

        // Constructors

        private ResourceBundle()
        {
        }

        /// <summary>
        /// Wraps a live COM dictionary; the cast to the private COM interface happens inside
        /// SystemHelper, not here.
        /// </summary>
        private ResourceBundle(global::Pivotal.Interop.Com.ILangDict langDict)
        {
            m_helper = new SystemHelper(langDict);
        }

        /// <summary>
        /// The whole serialized bundle is read from the reader during construction, so the reader
        /// must be positioned at the start of a bundle record and is left past its end.
        /// </summary>
        private ResourceBundle(StreamReaderHelper reader)
        {
            m_helper = new ProxyHelper(reader);
        }

        /// <summary>
        /// Returns null rather than throwing when no dictionary is given, so callers must check the
        /// result before use.
        /// </summary>
        internal static ResourceBundle Create(global::Pivotal.Interop.Com.ILangDict langDict)
        {
            if (langDict == null)
            {
                return null;
            }
            else
            {
                return new ResourceBundle(langDict);
            }
        }

        /// <summary>
        /// Follows the same null-in, null-out rule as the COM overload. A non-null reader whose
        /// data carries the wrong version throws InvalidDataException from ProxyHelper instead.
        /// </summary>
        internal static ResourceBundle Create(StreamReaderHelper reader)
        {
            if (reader == null)
            {
                return null;
            }
            else
            {
                return new ResourceBundle(reader);
            }
        }

        // Properties

        internal global::Pivotal.Interop.Com.ILangDict ILangDict
        {
            // For a stream-loaded bundle this returns null, because ProxyHelper has no COM
            // dictionary.
            get
            {
                return m_helper.ILangDict;
            }
        }

        /// <summary>
        /// Gets the id of this ResourceBundle.
        /// </summary>
        public Id Id
        {
            get
            {
                // COM-backed bundles read the id from the dictionary on each access. Stream-loaded
                // bundles return the id read at construction.
                return m_helper.Id;
            }
        }

        /// <summary>
        /// Gets the name of this ResourceBundle.
        /// </summary>
        public String Name
        {
            get
            {
                // Read from COM on each access for SystemHelper; fixed at construction for
                // ProxyHelper.
                return m_helper.Name;
            }
        }

        /// <summary>
        /// Returns true if there's already a string resource for 'name' in 
        /// this ResourceBundle
        /// </summary>
        public Boolean HasString(String name)
        {
            // An empty name is reported as ArgumentNullException, just as null is.
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            // A string that Id.IsIdHexString accepts is rejected with ArgumentException. String
            // overloads therefore only ever pass names to the backend, and lookups by id must use
            // the Id overloads.
            if (Id.IsIdHexString(name))
            {
                throw new ArgumentException(global::Pivotal.Core.CoreResource.NameMustBeName, "name");
            }

            // For a stream-loaded bundle only the name-to-id map is consulted, not the
            // translations.
            return m_helper.HasString(name);
        }

        /// <summary>
        /// Returns true if there's already a string resource for 'id' in 
        /// this ResourceBundle
        /// </summary>
        public Boolean HasString(Id id)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }

            // For a stream-loaded bundle this tests whether a translation is stored for the id.
            return m_helper.HasString(id);
        }

        /// <summary>
        /// Get the strings associated to the given ids, in the default language. 
        /// </summary>
        /// <param name="ids">The ids to fetch the values for</param>
        /// <returns>A list of the values, in the order of the given ids.</returns>
        public IList<String> GetStrings(IList<Id> ids)
        {
            if (ids == null)
            {
                throw new ArgumentNullException("ids");
            }

            // Elements are not checked here. SystemHelper throws ArgumentNullException for a null
            // element, and ProxyHelper throws EngineException on the first id it does not hold.
            return m_helper.GetStrings(ids);
        }

        /// <summary>
        /// Get a set of strings, for a given set of names, in the default language. 
        /// </summary>
        /// <param name="names">A .Net collection of the names to fetch strings for</param>
        /// <returns>A list of the strings, in the order of the given names</returns>
        public IList<String> GetStrings(IList<String> names)
        {
            if (names == null)
            {
                throw new ArgumentNullException("names");
            }

            // Every element is validated before any lookup, so one bad name fails the whole call
            // with no partial result. A null or empty element throws ArgumentNullException naming
            // the list, not the element.
            foreach (string name in names)
            {
                if (String.IsNullOrEmpty(name))
                {
                    throw new ArgumentNullException("names");
                }

                if (Id.IsIdHexString(name))
                {
                    throw new ArgumentException(global::Pivotal.Core.CoreResource.NameMustBeName, "names");
                }
            }

            // ProxyHelper resolves each name to an id and then to its text, appending results in
            // input order; an unknown name throws EngineException.
            return m_helper.GetStrings(names);
        }

        /// <summary>
        /// Will return the string for the given name, in the default language,
        /// with the given arguments substituted into the message.
        /// </summary>
        /// <param name="name">The name to look up, for instance 'INFO01'.</param>
        /// <param name="arguments">The values substituted into the message.</param>
        /// <returns>The resulting Text.</returns>
        public String GetString(String name, params String[] arguments)
        {
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (Id.IsIdHexString(name))
            {
                throw new ArgumentException(global::Pivotal.Core.CoreResource.NameMustBeName, "name");
            }

            // A params array is null only when a caller passes null explicitly. A call with no
            // extra arguments binds to the single-argument GetString overload instead.
            if (arguments == null)
            {
                throw new ArgumentNullException("arguments");
            }

            // With ProxyHelper, %1 through %9 in the stored text are replaced by arguments[0]
            // through arguments[8]; extra arguments are ignored and unmatched placeholders stay.
            // Example: text "Total %1 of %2" with arguments {"3", "5"} gives "Total 3 of 5". With
            // SystemHelper the COM dictionary does the substitution.
            return m_helper.GetString(name, arguments);
        }

        /// <summary>
        /// Will return the string for the given id, in the default language,
        /// with the given arguments substituted into the message.
        /// </summary>
        /// <param name="id">The id to look up.</param>
        /// <param name="arguments">The values substituted into the message.</param>
        /// <returns>The resulting Text.</returns>
        public String GetString(Id id, params String[] arguments)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }

            if (arguments == null)
            {
                throw new ArgumentNullException("arguments");
            }

            // Uses the same substitution as the name overload, but ProxyHelper looks the id up
            // directly in its id-to-translation map, with no name step.
            return m_helper.GetString(id, arguments);
        }

        /// <summary>
        /// Returns the resource string for the given name, in the default language.
        /// </summary>
        public String GetString(String name)
        {
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (Id.IsIdHexString(name))
            {
                throw new ArgumentException(global::Pivotal.Core.CoreResource.NameMustBeName, "name");
            }

            // Returns the stored text with no placeholder substitution.
            return m_helper.GetString(name);
        }

        /// <summary>
        /// Returns the resource string for the given id, in the default language.
        /// </summary>
        public String GetString(Id id)
        {
            // An Id needs only a null check; the hex-form rule applies to string names alone.
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }

            return m_helper.GetString(id);
        }

        /// <summary>
        /// Get the string resources associated to the given ids,
        /// in the language with the given name.  
        /// </summary>
        public IList<String> GetStrings(IList<Id> ids, String languageName)
        {
            if (ids == null)
            {
                throw new ArgumentNullException("ids");
            }

            // Language names follow the same rules as resource names: non-empty and not in Id hex
            // form.
            if (String.IsNullOrEmpty(languageName))
            {
                throw new ArgumentNullException("languageName");
            }

            if (Id.IsIdHexString(languageName))
            {
                throw new ArgumentException(global::Pivotal.Core.CoreResource.NameMustBeName, "languageName");
            }

            // Only COMException is caught and converted. The ArgumentNullException thrown below
            // for a null element passes through unchanged.
            try
            {
                // Each Id becomes its byte array, placed at the same index in an object array,
                // which is the form passed to the COM array lookup.
                object[] idBytes = new object[ids.Count];
                for (int i = 0; i < ids.Count; i++)
                {
                    if (ids[i] == null)
                    {
                        throw new ArgumentNullException("ids");
                    }
                    idBytes[i] = ids[i].ToByteArray();
                }

                // Language-specific lookups skip the IHelper methods and call the helper's COM
                // dictionary directly through its private interface.
                return ((global::Pivotal.Interop.Com.IPrivate_LangDict)m_helper.ILangDict).private_GetTextArrayByIdForLang(languageName, idBytes);
            }
            catch (COMException ex)
            {
                throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(ex);
            }
        }

        /// <summary>
        /// Returns the text for the given names (in the given language).
        /// </summary>
        public IList<String> GetStrings(IList<String> names, String languageName)
        {
            if (names == null)
            {
                throw new ArgumentNullException("names");
            }

            // Names are validated before the language name, so a bad name is reported first even
            // when the language is also invalid.
            foreach (string name in names)
            {
                if (String.IsNullOrEmpty(name))
                {
                    throw new ArgumentNullException("names");
                }

                if (Id.IsIdHexString(name))
                {
                    throw new ArgumentException(global::Pivotal.Core.CoreResource.NameMustBeName, "names");
                }
            }

            if (String.IsNullOrEmpty(languageName))
            {
                throw new ArgumentNullException("languageName");
            }

            if (Id.IsIdHexString(languageName))
            {
                throw new ArgumentException(global::Pivotal.Core.CoreResource.NameMustBeName, "languageName");
            }

            // Reuses the list when it already is a string array, and copies it with ToArray
            // otherwise, because the COM call takes an array.
            String[] ourNames = names as String[];
            if (ourNames == null)
            {
                ourNames = names.ToArray();
            }

            try
            {
                return ((global::Pivotal.Interop.Com.IPrivate_LangDict)m_helper.ILangDict).private_GetTextArrayByNameForLang(languageName, ourNames);
            }
            catch (COMException ex)
            {
                throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(ex);
            }
        }

        /// <summary>
        /// Get the string resources associated to the given ids,
        /// in the language with the given id.
        /// </summary>
        public IList<String> GetStrings(IList<Id> ids, Id languageId)
        {
            if (ids == null)
            {
                throw new ArgumentNullException("ids");
            }

            if (languageId == null)
            {
                throw new ArgumentNullException("languageId");
            }

            try
            {
                // Same id-to-bytes conversion as the language-name overload, including its
                // rejection of null elements.
                object[] idBytes = new object[ids.Count];
                for (int i = 0; i < ids.Count; i++)
                {
                    if (ids[i] == null)
                    {
                        throw new ArgumentNullException("ids");
                    }
                    idBytes[i] = ids[i].ToByteArray();
                }

                // The language is passed as its Id's byte array here rather than as a name; the
                // same COM method is called with either form.
                return ((global::Pivotal.Interop.Com.IPrivate_LangDict)m_helper.ILangDict).private_GetTextArrayByIdForLang(languageId.ToByteArray(), idBytes);
            }
            catch (COMException ex)
            {
                throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(ex);
            }
        }

        /// <summary>
        /// Returns the text for the given names (in the given language).
        /// </summary>
        public IList<String> GetStrings(IList<String> names, Id languageId)
        {
            if (names == null)
            {
                throw new ArgumentNullException("names");
            }

            foreach (string name in names)
            {
                if (String.IsNullOrEmpty(name))
                {
                    throw new ArgumentNullException("names");
                }

                if (Id.IsIdHexString(name))
                {
                    throw new ArgumentException(global::Pivotal.Core.CoreResource.NameMustBeName, "names");
                }
            }

            if (languageId == null)
            {
                throw new ArgumentNullException("languageId");
            }

            // The array is reused or copied exactly as in the language-name overload.
            String[] ourNames = names as String[];
            if (ourNames == null)
            {
                ourNames = names.ToArray();
            }
            try
            {
                return ((global::Pivotal.Interop.Com.IPrivate_LangDict)m_helper.ILangDict).private_GetTextArrayByNameForLang(languageId.ToByteArray(), ourNames);
            }
            catch (COMException ex)
            {
                throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(ex);
            }
        }

        /// <summary> 
        /// Returns the resource string for the given name in the langauge 
        /// identified by the given name.
        /// </summary>
        /// <param name="name">The string resource will be retreived for the
        /// field with this name.</param>
        /// <param name="languageName">The name of the language in which the string should be in.</param>
        /// <param name="arguments">The arguments to the string resource’s message.</param>
        /// <returns>The resulting string.</returns>
        public String GetString(String name, String languageName, String[] arguments)
        {
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (Id.IsIdHexString(name))
            {
                throw new ArgumentException(global::Pivotal.Core.CoreResource.NameMustBeName, "name");
            }

            // Checks run in parameter order (name, language, arguments), so the first invalid one
            // is the one reported.
            if (String.IsNullOrEmpty(languageName))
            {
                throw new ArgumentNullException("languageName");
            }

            if (Id.IsIdHexString(languageName))
            {
                throw new ArgumentException(global::Pivotal.Core.CoreResource.NameMustBeName, "languageName");
            }

            if (arguments == null)
            {
                throw new ArgumentNullException("arguments");
            }

            try
            {
                // The arguments array is forwarded whole. Substitution is done by the COM
                // dictionary, not by ProxyHelper's %n replacement.
                return ((global::Pivotal.Interop.Com.IPrivate_LangDict)m_helper.ILangDict).private_GetTextSubForLang(languageName, name, arguments);
            }
            catch (COMException ex)
            {
                throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(ex);
            }
        }

        /// <summary> 
        /// Returns the resource string for the given id in the langauge 
        /// identified by the given name.
        /// </summary>
        /// <param name="id">The string resource will be retreived for the
        /// field with this id.</param>
        /// <param name="languageName">The name of the language in which the string should be in.</param>
        /// <param name="arguments">The arguments to the string resource’s message.</param>
        /// <returns>The resulting string.</returns>
        public String GetString(Id id, String languageName, String[] arguments)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }

            if (String.IsNullOrEmpty(languageName))
            {
                throw new ArgumentNullException("languageName");
            }

            if (Id.IsIdHexString(languageName))
            {
                throw new ArgumentException(global::Pivotal.Core.CoreResource.NameMustBeName, "languageName");
            }

            if (arguments == null)
            {
                throw new ArgumentNullException("arguments");
            }

            try
            {
                // The call's argument order is language first, then the resource key (here the
                // id's bytes), then the arguments.
                return ((global::Pivotal.Interop.Com.IPrivate_LangDict)m_helper.ILangDict).private_GetTextSubForLang(languageName, id.ToByteArray(), arguments);
            }
            catch (COMException ex)
            {
                throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(ex);
            }
        }

        /// <summary> 
        /// Returns the resource string for the given name in the langauge 
        /// identified by the given id.
        /// </summary>
        /// <param name="name">The string resource will be retreived for the
        /// field with this name.</param>
        /// <param name="languageId">The id of the language in which the string should be in.</param>
        /// <param name="arguments">The arguments to the string resource’s message.</param>
        /// <returns>The resulting string.</returns>
        public String GetString(String name, Id languageId, String[] arguments)
        {
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (Id.IsIdHexString(name))
            {
                throw new ArgumentException(global::Pivotal.Core.CoreResource.NameMustBeName, "name");
            }

            if (languageId == null)
            {
                throw new ArgumentNullException("languageId");
            }

            if (arguments == null)
            {
                throw new ArgumentNullException("arguments");
            }

            try
            {
                // The language is passed as Id bytes and the resource key as a name; the order is
                // the same as in the other private_GetTextSubForLang calls.
                return ((global::Pivotal.Interop.Com.IPrivate_LangDict)m_helper.ILangDict).private_GetTextSubForLang(languageId.ToByteArray(), name, arguments);
            }
            catch (COMException ex)
            {
                throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(ex);
            }
        }

        /// <summary> 
        /// Returns the resource string for the given id in the langauge 
        /// identified by the given id.
        /// </summary>
        /// <param name="id">The string resource will be retreived for the
        /// field with this id.</param>
        /// <param name="languageId">The id of the language in which the string should be in.</param>
        /// <param name="arguments">The arguments to the string resource’s message.</param>
        /// <returns>The resulting string.</returns>
        public String GetString(Id id, Id languageId, String[] arguments)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }

            if (languageId == null)
            {
                throw new ArgumentNullException("languageId");
            }

            if (arguments == null)
            {
                throw new ArgumentNullException("arguments");
            }

            try
            {
                // Both the language and the resource key are sent as byte arrays, language first.
                return ((global::Pivotal.Interop.Com.IPrivate_LangDict)m_helper.ILangDict).private_GetTextSubForLang(languageId.ToByteArray(), id.ToByteArray(), arguments);
            }
            catch (COMException ex)
            {
                throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(ex);
            }
        }

        /// <summary>
        /// Returns the text for the given id (in the given language).
        /// </summary>
        public String GetString(Id id, Id languageId)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }

            if (languageId == null)
            {
                throw new ArgumentNullException("languageId");
            }
            try
            {
                // GetTextForLang takes the resource key first and the language second, the reverse
                // of the private_ calls above. Its result is cast to String.
                return (String)((global::Pivotal.Interop.Com.IPrivate_LangDict)m_helper.ILangDict).GetTextForLang(id.ToByteArray(), languageId.ToByteArray());
            }
            catch (COMException ex)
            {
                throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(ex);
            }
        }

        /// <summary>
        /// Returns the text for the given name (in the given language).
        /// </summary>
        public String GetString(String name, Id languageId)
        {
            if (string.IsNullOrEmpty("name"))
            {
                throw new ArgumentNullException("name");
            }

            if (Id.IsIdHexString(name))
            {
                throw new ArgumentException(global::Pivotal.Core.CoreResource.NameMustBeName, "name");
            }

            if (languageId == null)
            {
                throw new ArgumentNullException("languageId");
            }

            try
            {
                return (String)((global::Pivotal.Interop.Com.IPrivate_LangDict)m_helper.ILangDict).GetTextForLang(name, languageId.ToByteArray());
            }
            catch (COMException ex)
            {
                throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(ex);
            }
        }

        /// <summary>
        /// Returns the text for the given id (in the given language).
        /// </summary>
        public String GetString(Id id, String languageName)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }

            if (String.IsNullOrEmpty(languageName))
            {
                throw new ArgumentNullException("languageName");
            }

            if (Id.IsIdHexString(languageName))
            {
                throw new ArgumentException(global::Pivotal.Core.CoreResource.NameMustBeName, "languageName");
            }

            try
            {
                // Resource key as id bytes, then the language by name; the result is cast to
                // String.
                return (String)((global::Pivotal.Interop.Com.IPrivate_LangDict)m_helper.ILangDict).GetTextForLang(id.ToByteArray(), languageName);
            }
            catch (COMException ex)
            {
                throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(ex);
            }
        }

        /// <summary>
        /// Returns the text for the given name (in the given language).
        /// </summary>
        public String GetString(String name, String languageName)
        {
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (Id.IsIdHexString(name))
            {
                throw new ArgumentException(global::Pivotal.Core.CoreResource.NameMustBeName, "name");
            }

            if (String.IsNullOrEmpty(languageName))
            {
                throw new ArgumentNullException("languageName");
            }

            if (Id.IsIdHexString(languageName))
            {
                throw new ArgumentException(global::Pivotal.Core.CoreResource.NameMustBeName, "languageName");
            }

            try
            {
                // Both the key and the language are passed as plain names.
                return (String)((global::Pivotal.Interop.Com.IPrivate_LangDict)m_helper.ILangDict).GetTextForLang(name, languageName);
            }
            catch (COMException ex)
            {
                throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(ex);
            }
        }

        /// <summary>
        /// Returns the string names in this ResourceBundle, mapped to their ids.
        /// </summary>
        public IDictionary<String, Id> StringNamesToIds
        {
            get
            {
                // Only stream-loaded bundles support this; SystemHelper throws
                // NotSupportedException. ProxyHelper returns a new copy on each call, so changing
                // the result leaves the bundle unchanged.
                return m_helper.StringNamesToIds;
            }
        }
        #region Private helpers

        /// <summary>
        /// Contract shared by both backends. It covers bundle identity and default-language lookups
        /// only; language-specific lookups are not part of it.
        /// </summary>
        private interface IHelper
        {
            global::Pivotal.Interop.Com.ILangDict ILangDict { get;}
            Id Id { get;}
            String Name { get;}
            Boolean HasString(String name);
            Boolean HasString(Id id);
            IList<String> GetStrings(IList<Id> ids);
            IList<String> GetStrings(IList<String> names);
            String GetString(String name, params String[] arguments);
            String GetString(Id id, params String[] arguments);
            String GetString(String name);
            String GetString(Id id);
            IDictionary<String, Id> StringNamesToIds { get; }
        }

        /// <summary>
        /// Backend that holds only the COM dictionary, forwards each call to it, and converts any
        /// COMException on the way out.
        /// </summary>
        private class SystemHelper : IHelper
        {
            private global::Pivotal.Interop.Com.IPrivate_LangDict m_langDict = null;

            internal SystemHelper(global::Pivotal.Interop.Com.ILangDict langDict)
            {
                // The cast to the private interface happens once at construction, so an object
                // that does not implement it fails here with InvalidCastException rather than at
                // the first lookup.
                m_langDict = (global::Pivotal.Interop.Com.IPrivate_LangDict)langDict;
            }

            public global::Pivotal.Interop.Com.ILangDict ILangDict
            {
                get
                {
                    return m_langDict;
                }
            }

            public Id Id
            {
                get
                {
                    try
                    {
                        // Not cached: each read goes to COM again.
                        return Id.Create(m_langDict.private_Id, false);
                    }
                    catch (COMException ex)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(ex);
                    }
                }
            }

            public String Name
            {
                get
                {
                    try
                    {
                        return m_langDict.private_Name;
                    }
                    catch (COMException ex)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(ex);
                    }
                }
            }

            public Boolean HasString(String name)
            {
                try
                {
                    return m_langDict.private_HasTextName(name);
                }
                catch (COMException ex)
                {
                    throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(ex);
                }
            }

            public Boolean HasString(Id id)
            {
                try
                {
                    return m_langDict.private_HasTextId(id.ToByteArray());
                }
                catch (COMException ex)
                {
                    throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(ex);
                }
            }

            public IList<String> GetStrings(IList<Id> ids)
            {
                try
                {
                    // A null element throws ArgumentNullException before the COM call is made, and
                    // the catch below lets it through unchanged.
                    object[] idBytes = new object[ids.Count];
                    for (int i = 0; i < ids.Count; i++)
                    {
                        if (ids[i] == null)
                        {
                            throw new ArgumentNullException("ids");
                        }

                        idBytes[i] = ids[i].ToByteArray();
                    }

                    return (IList<String>)m_langDict.GetTextArray(idBytes);
                }
                catch (COMException ex)
                {
                    throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(ex);
                }
            }

            public IList<String> GetStrings(IList<String> names)
            {
                // Same array reuse as the public language overloads.
                String[] ourNames = names as String[];
                if (ourNames == null)
                {
                    ourNames = names.ToArray();
                }

                try
                {
                    return (IList<String>)m_langDict.GetTextArray(ourNames);
                }
                catch (COMException ex)
                {
                    throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(ex);
                }
            }

            public String GetString(String name, params String[] arguments)
            {
                try
                {
                    // Substitution is left to the COM dictionary's GetTextSub.
                    return (String)m_langDict.GetTextSub(name, arguments);
                }
                catch (COMException ex)
                {
                    throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(ex);
                }
            }

            public String GetString(Id id, params String[] arguments)
            {
                try
                {
                    return (String)m_langDict.GetTextSub(id.ToByteArray(), arguments);
                }
                catch (COMException ex)
                {
                    throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(ex);
                }
            }

            public String GetString(String name)
            {
                try
                {
                    // Plain lookup with no substitution; the COM result is cast to String.
                    return (String)m_langDict.GetText(name);
                }
                catch (COMException ex)
                {
                    throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(ex);
                }
            }

            public String GetString(Id id)
            {
                try
                {
                    return (String)m_langDict.GetText(id.ToByteArray());
                }
                catch (COMException ex)
                {
                    throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(ex);
                }
            }

            public IDictionary<String, Id> StringNamesToIds
            {
                get
                {
                    // This backend has no name-to-id map, so StringNamesToIds always throws for
                    // COM-backed bundles.
                    throw new NotSupportedException();
                }
            }
        }

        /// <summary>
        /// Backend that holds a whole bundle in memory after reading it from a stream. It never
        /// calls COM and reports unknown names and ids as EngineException.
        /// </summary>
        private class ProxyHelper : IHelper
        {
            /// <summary>
            /// Error code attached to each EngineException this backend throws for an unknown name
            /// or id.
            /// </summary>
            private const Int32 ItemNotFoundError = -2147172335;

            /// <summary>
            /// Fields are read strictly in sequence: an Int16 version, the bundle id (Id.IdLength
            /// bytes), the name via ReadAsCRString, an Int32 count followed by that many
            /// id/translation pairs, then another Int32 count followed by that many name/id pairs.
            /// </summary>
            internal ProxyHelper(StreamReaderHelper reader)
            {
                const Int16 LDGROUP_VERSION = 2;
                Int16 version = reader.ReadShort();
                // Any version other than 2 is rejected before anything else is read, so on failure
                // the reader has advanced only past the version field.
                if (version != LDGROUP_VERSION)
                {
                    throw new InvalidDataException(global::Pivotal.Core.CoreResource.InvalidSerializedVersion);
                }
                m_id = Id.Create(reader.ReadBytes(Id.IdLength));
                m_name = reader.ReadAsCRString();
                Int32 count = reader.ReadInt();
                // The count is used as the initial capacity. A negative count makes the Dictionary
                // constructor throw ArgumentOutOfRangeException, and a repeated id makes Add throw
                // ArgumentException.
                m_id2translation = new Dictionary<Id, String>(count);
                for (Int32 i = 0; i < count; i++)
                {
                    Id id = Id.Create(reader.ReadBytes(Id.IdLength));
                    String translation = reader.ReadAsCRString();
                    m_id2translation.Add(id, translation);
                }
                count = reader.ReadInt();
                // Names map to ids, not to text; a name's text is found by a second lookup in
                // m_id2translation. A repeated name makes Add throw ArgumentException.
                m_name2id = new Dictionary<String, Id>(count);
                for (Int32 i = 0; i < count; i++)
                {
                    String name = reader.ReadAsCRString();
                    Id id = Id.Create(reader.ReadBytes(Id.IdLength));
                    m_name2id.Add(name, id);
                }
            }

            public global::Pivotal.Interop.Com.ILangDict ILangDict
            {
                // This backend has no COM dictionary.
                get { return null; }
            }

            public Id Id
            {
                get { return m_id; }
            }

            public String Name
            {
                get { return m_name; }
            }

            public Boolean HasString(String name)
            {
                // Only m_name2id is consulted; the translations are not.
                return m_name2id.ContainsKey(name);
            }

            public Boolean HasString(Id id)
            {
                return m_id2translation.ContainsKey(id);
            }

            public IList<String> GetStrings(IList<Id> ids)
            {
                // Fails on the first missing id, so no partial list is ever returned.
                List<String> values = new List<String>();
                String text;
                foreach (Id id in ids)
                {
                    if (!m_id2translation.TryGetValue(id, out text))
                    {
                        throw new EngineException(String.Format(CultureInfo.InvariantCulture, global::Pivotal.Core.CoreResource.ItemNotFoundWithId, id.ToString()), ItemNotFoundError);
                    }
                    values.Add(text);
                }
                return values;
            }

            public IList<String> GetStrings(IList<String> names)
            {
                List<String> values = new List<String>();
                Id id;
                foreach (String name in names)
                {
                    if (!m_name2id.TryGetValue(name, out id))
                    {
                        throw new EngineException(String.Format(CultureInfo.InvariantCulture, global::Pivotal.Core.CoreResource.ItemNotFoundWithName, name), ItemNotFoundError);
                    }
                    // Two-step lookup, name to id and then id to text. The indexer throws
                    // KeyNotFoundException if the mapped id has no translation.
                    values.Add(m_id2translation[id]);
                }
                return values;
            }

            public String GetString(String name, params String[] arguments)
            {
                Id id;
                if (!m_name2id.TryGetValue(name, out id))
                {
                    throw new EngineException(String.Format(CultureInfo.InvariantCulture, global::Pivotal.Core.CoreResource.ItemNotFoundWithName, name), ItemNotFoundError);
                }
                // The builder starts from the stored text, and each pass below replaces all
                // occurrences of one placeholder.
                StringBuilder text = new StringBuilder(m_id2translation[id]);
                // Handles at most nine placeholders, %1 to %9; i + 1 turns the zero-based index
                // into the placeholder number. For example, at i = 0 every "%1" becomes
                // arguments[0].
                for (Int32 i = 0; i < 9 && i < arguments.Length; i++)
                {
                    text.Replace(String.Format(CultureInfo.InvariantCulture, "%{0}", i + 1), arguments[i]);
                }
                return text.ToString();
            }

            public String GetString(Id id, params String[] arguments)
            {
                String text;
                if (!m_id2translation.TryGetValue(id, out text))
                {
                    throw new EngineException(String.Format(CultureInfo.InvariantCulture, global::Pivotal.Core.CoreResource.ItemNotFoundWithId, id.ToString()), ItemNotFoundError);
                }
                StringBuilder builder = new StringBuilder(text);
                // Same nine-placeholder substitution as the name overload, after a single id
                // lookup.
                for (Int32 i = 0; i < 9 && i < arguments.Length; i++)
                {
                    builder.Replace(String.Format(CultureInfo.InvariantCulture, "%{0}", i + 1), arguments[i]);
                }
                return builder.ToString();
            }

            public String GetString(String name)
            {
                Id id;
                if (!m_name2id.TryGetValue(name, out id))
                {
                    throw new EngineException(String.Format(CultureInfo.InvariantCulture, global::Pivotal.Core.CoreResource.ItemNotFoundWithName, name), ItemNotFoundError);
                }
                // The indexer throws KeyNotFoundException if the name's id has no stored
                // translation.
                return m_id2translation[id];
            }

            public String GetString(Id id)
            {
                String text;
                if (!m_id2translation.TryGetValue(id, out text))
                {
                    throw new EngineException(String.Format(CultureInfo.InvariantCulture, global::Pivotal.Core.CoreResource.ItemNotFoundWithId, id.ToString()), ItemNotFoundError);
                }
                return text;
            }

            public IDictionary<String, Id> StringNamesToIds
            {
                // The copy constructor gives the caller an independent dictionary.
                get { return new Dictionary<String, Id>(m_name2id); }
            }

            private Id m_id;
            private String m_name;
            /// <summary>
            /// Holds each id/translation pair read from the stream; all text returned by this
            /// backend comes from here.
            /// </summary>
            private Dictionary<Id, String> m_id2translation;
            /// <summary>
            /// Second index used for name lookups; its values are keys into m_id2translation.
            /// </summary>
            private Dictionary<String, Id> m_name2id;
        }

        #endregion

    }
}
