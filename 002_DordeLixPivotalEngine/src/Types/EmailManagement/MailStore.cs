/*
 * Wraps COM mail-store objects and their acknowledgement messages in managed types: MailStore and
 * MailReply expose read-only properties, and MailStoreCollection and MailReplyCollection expose a
 * count, indexers and enumeration. Each wrapper holds only the COM reference passed to its static
 * Create factory, and each public property goes back to that COM object on every call instead of
 * caching a value. Any COMException raised by a COM call is rethrown as whatever
 * COMExceptionConverter.Convert returns, so callers see the converted exception rather than the
 * raw COM one. Navigation runs from a mail-store collection to a MailStore, then to its
 * MailReplyCollection, a MailReply and finally its mail merge, and each step calls a Create
 * factory. The factories defined here return null for a null COM reference, so a missing object
 * reaches the caller as null rather than as a wrapper around null.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DordeLix.Pivotal.Engine.Types.ServerTasks;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using DordeLix.Pivotal.Engine.Types.MailMerges;

namespace DordeLix.Pivotal.Engine.Types.EmailManagement
{
    /// <summary>
    /// Read-only view of one mail store, where each property call makes a fresh COM call.
    /// </summary>
    public class MailStore : IMetadataItem
    {
        /// <summary>
        /// Held as IPrivate_MailStore so the getters can reach members such as
        /// private_IRServerScript and AcknowledgeMessages; the public IRMailStore property hands
        /// the same reference back as IRMailStore.
        /// </summary>
        IPrivate_MailStore m_mailStore;

        /// <summary>
        /// The private parameterless constructor keeps outside code from creating a MailStore with
        /// no COM object behind it.
        /// </summary>
        MailStore() { }

        /// <summary>
        /// The cast needs the incoming COM object to also implement IPrivate_MailStore; if it does
        /// not, construction fails with a cast exception instead of failing later inside a getter.
        /// </summary>
        MailStore(IRMailStore mailStore)
        {
            m_mailStore = (IPrivate_MailStore) mailStore;
        }

        /// <summary>
        /// The only way to build a MailStore; a null argument gives back null, so indexers and
        /// enumerators pass a missing COM item through as null.
        /// </summary>
        internal static MailStore Create(IRMailStore mailStore)
        {
            if (mailStore == null)
                return null;
            else
                return new MailStore(mailStore);
        }

        /// <summary>
        /// Exposes the wrapped COM object to other code in this assembly, for example to pass it
        /// back into COM calls.
        /// </summary>
        internal IRMailStore IRMailStore
        {
            get
            {
                return m_mailStore;
            }
        }

        /// <summary>
        /// A new Id is built from the COM MailStoreId on every read, so two reads give equal values
        /// rather than the same object.
        /// </summary>
        public Id Id
        {
            get
            {
                try
                {
                    return Id.Create(m_mailStore.MailStoreId, false);
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }
        public string Name
        {
            get
            {
                try
                {
                    return m_mailStore.MailStoreName;
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        public string EmailAddress
        {
            get
            {
                try
                {
                    return m_mailStore.EmailAddress;
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        public string MailCriteriaMatch
        {
            get
            {
                try
                {
                    return m_mailStore.MailCriteriaMatch;
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        /// <summary>
        /// Passes MailStoreCheckMailTimer through unchanged; the conversion to long is the only
        /// change made to the value.
        /// </summary>
        public long PollTime
        {
            get
            {
                try
                {
                    return m_mailStore.MailStoreCheckMailTimer;
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        /// <summary>
        /// Wraps the script object reached through the private interface; each read creates a new
        /// ServerTask wrapper.
        /// </summary>
        public ServerTask ServerTask
        {
            get
            {
                try
                {
                    return DordeLix.Pivotal.Engine.Types.ServerTasks.ServerTask.Create(m_mailStore.private_IRServerScript);
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        public string ServerTaskMethod
        {
            get
            {
                try
                {
                    return m_mailStore.MailStoreScriptMethod;
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        public bool IsMonitored
        {
            get
            {
                try
                {
                    return m_mailStore.Monitored;
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        public string PopPassword
        {
            get
            {
                try
                {
                    return m_mailStore.POPPassword;
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        public string PopServer
        {
            get
            {
                try
                {
                    return m_mailStore.POPServer;
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        public string PopUserName
        {
            get
            {
                try
                {
                    return m_mailStore.POPUserName;
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        /// <summary>
        /// Wraps AcknowledgeMessages in a new MailReplyCollection on every read; if COM returns
        /// null, the result is null.
        /// </summary>
        public MailReplyCollection MailReplyCollection
        {
            get
            {
                try
                {
                    return DordeLix.Pivotal.Engine.Types.EmailManagement.MailReplyCollection.Create(m_mailStore.AcknowledgeMessages);
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }
    }

    /// <summary>
    /// Read-only, enumerable view over a COM mail-store collection, offering lookup by position, by
    /// name or by Id.
    /// </summary>
    public class MailStoreCollection : IEnumerable<MailStore>
    {
        IRMailStores m_mailStores;

        MailStoreCollection() { }

        /// <summary>
        /// Stores the reference without checking it; Create handles the null case before this
        /// constructor runs.
        /// </summary>
        MailStoreCollection(IRMailStores mailStores)
        {
            m_mailStores = mailStores;
        }

        internal static MailStoreCollection Create(IRMailStores mailStores)
        {
            if (mailStores == null)
                return null;
            else
                return new MailStoreCollection(mailStores);
        }

        internal IRMailStores IRMailStores
        {
            get
            {
                return m_mailStores;
            }
        }

        /// <summary>
        /// Reports the COM collection's count live, so it changes if the underlying collection
        /// changes.
        /// </summary>
        public int Count
        {
            get
            {
                try
                {
                    return m_mailStores.Count;
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        /// <summary>
        /// The index goes straight to the COM collection, which decides the valid range and the
        /// base; an index out of range surfaces as a converted COMException or as whatever that
        /// collection throws.
        /// </summary>
        public MailStore this[int index]
        {
            get
            {
                try
                {
                    return DordeLix.Pivotal.Engine.Types.EmailManagement.MailStore.Create(m_mailStores[index]);
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        /// <summary>
        /// Looks a store up by its name through the COM string indexer.
        /// </summary>
        public MailStore this[string name]
        {
            get
            {
                // A name that Id.IsIdHexString accepts is refused with ArgumentException before
                // any COM call, so a hex Id string can't be used in place of a name; Id lookups go
                // through the Id indexer.
                if (Id.IsIdHexString(name))
                    throw new System.ArgumentException(global::Pivotal.Core.CoreResource.NameMustBeName, "name");
                try
                {
                    return DordeLix.Pivotal.Engine.Types.EmailManagement.MailStore.Create(m_mailStores[name]);
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        /// <summary>
        /// Looks a store up by Id; a null Id throws ArgumentNullException before the COM collection
        /// is touched.
        /// </summary>
        public MailStore this[Id id]
        {
            get
            {
                if (id == null)
                    throw new System.ArgumentNullException("id");
                try
                {
                    // The COM collection is indexed by the Id's byte-array form.
                    return DordeLix.Pivotal.Engine.Types.EmailManagement.MailStore.Create(m_mailStores[id.ToByteArray()]);
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        /// <summary>
        /// Pairs the COM enumerator with MailStore.Create as a factory, so the items produced are
        /// MailStore wrappers rather than raw COM objects.
        /// </summary>
        public IEnumerator<MailStore> GetEnumerator()
        {
            try
            {
                return new GenericWrapperEnumerator<MailStore, global::Pivotal.Interop.Com.IRMailStore>(DordeLix.Pivotal.Engine.Types.EmailManagement.MailStore.Create, m_mailStores.GetEnumerator());
            }
            catch (COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }
        }

        /// <summary>
        /// The non-generic path builds the same wrapper enumerator, so foreach over IEnumerable
        /// gives the same MailStore items as the generic path.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            try
            {
                return new GenericWrapperEnumerator<MailStore, global::Pivotal.Interop.Com.IRMailStore>(DordeLix.Pivotal.Engine.Types.EmailManagement.MailStore.Create, m_mailStores.GetEnumerator());
            }
            catch (COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }
        }
    }

    /// <summary>
    /// Read-only view of one acknowledgement message from a mail store.
    /// </summary>
    public class MailReply
    {
        IRAcknowledgeMessage m_acknowledgeMessage;

        MailReply() { }

        MailReply(IRAcknowledgeMessage acknowledgeMessage)
        {
            m_acknowledgeMessage = acknowledgeMessage;
        }

        internal static MailReply Create(IRAcknowledgeMessage acknowledgeMessage)
        {
            if (acknowledgeMessage == null)
                return null;
            else
                return new MailReply(acknowledgeMessage);
        }

        internal IRAcknowledgeMessage IRAcknowledgeMessage
        {
            get
            {
                return m_acknowledgeMessage;
            }
        }

        /// <summary>
        /// As with MailStore.Id, a new Id is created from AcknowledgeMessageId on every read.
        /// </summary>
        public Id Id
        {
            get
            {
                try
                {
                    return Id.Create(m_acknowledgeMessage.AcknowledgeMessageId, false);
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        public bool Match
        {
            get
            {
                try
                {
                    return m_acknowledgeMessage.Match;
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        public string Description
        {
            get
            {
                try
                {
                    return m_acknowledgeMessage.Description;
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        /// <summary>
        /// Passes the COM LetterExpress object to SystemMailMerge.Create and returns the result as
        /// a MailMerge.
        /// </summary>
        public MailMerge MailMerge
        {
            get
            {
                try
                {
                    return SystemMailMerge.Create(m_acknowledgeMessage.LetterExpress);
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }
    }

    /// <summary>
    /// Read-only, enumerable view over a mail store's acknowledgement messages; unlike
    /// MailStoreCollection it has no name indexer.
    /// </summary>
    public class MailReplyCollection : IEnumerable<MailReply>
    {
        IRAcknowledgeMessages m_acknowledgeMessages;

        MailReplyCollection() { }

        MailReplyCollection(IRAcknowledgeMessages acknowledgeMessages)
        {
            m_acknowledgeMessages = acknowledgeMessages;
        }

        internal static MailReplyCollection Create(IRAcknowledgeMessages acknowledgeMessages)
        {
            if (acknowledgeMessages == null)
                return null;
            else
                return new MailReplyCollection(acknowledgeMessages);
        }

        internal IRAcknowledgeMessages IRAcknowledgeMessages
        {
            get
            {
                return m_acknowledgeMessages;
            }
        }

        public int Count
        {
            get
            {
                try
                {
                    return m_acknowledgeMessages.Count;
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        /// <summary>
        /// The COM collection decides the valid range and base of the index.
        /// </summary>
        public MailReply this[int index]
        {
            get
            {
                try
                {
                    return DordeLix.Pivotal.Engine.Types.EmailManagement.MailReply.Create(m_acknowledgeMessages[index]);
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        /// <summary>
        /// A null Id throws ArgumentNullException; otherwise the Id's byte array is used as the COM
        /// lookup key.
        /// </summary>
        public MailReply this[Id id]
        {
            get
            {
                if (id == null)
                    throw new System.ArgumentNullException("id");
                try
                {
                    return DordeLix.Pivotal.Engine.Types.EmailManagement.MailReply.Create(m_acknowledgeMessages[id.ToByteArray()]);
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        /// <summary>
        /// Each COM item is converted through MailReply.Create as the enumeration reaches it.
        /// </summary>
        public IEnumerator<MailReply> GetEnumerator()
        {
            try
            {
                return new GenericWrapperEnumerator<MailReply, global::Pivotal.Interop.Com.IRAcknowledgeMessage>(DordeLix.Pivotal.Engine.Types.EmailManagement.MailReply.Create, m_acknowledgeMessages.GetEnumerator());
            }
            catch (COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }
        }

        /// <summary>
        /// Same wrapper as the generic GetEnumerator, so both enumeration paths give the same
        /// items.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            try
            {
                return new GenericWrapperEnumerator<MailReply, global::Pivotal.Interop.Com.IRAcknowledgeMessage>(DordeLix.Pivotal.Engine.Types.EmailManagement.MailReply.Create, m_acknowledgeMessages.GetEnumerator());
            }
            catch (COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }
        }
    }
}
