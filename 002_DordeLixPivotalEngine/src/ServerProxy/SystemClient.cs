/*
 * Connects to a named system on a server through an `RSysClntClass` object held in `m_sysClient`,
 * and every server call goes through that object. The constructors set it up in one of three ways:
 * with no credentials, with a user name and password, or with a `TokenCredential`. Services built
 * from it are exposed as properties, and most are created lazily on first read. Server tasks and
 * extensions get their arguments either as a `ParameterList` object passed by reference or as a
 * stream of `BinaryFormatter` graphs, and the reply is decoded in the same fixed order.
 * `Reconnect` rebuilds `m_sysClient` from the stored credentials and clears the cached profile and
 * data service so they are rebuilt on next access.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.DataServices;
using DordeLix.Pivotal.Engine.DataServices.ServerProxy;
using DordeLix.Pivotal.Engine.Diagnostics;
using DordeLix.Pivotal.Engine.Mail;
using DordeLix.Pivotal.Engine.SecurityServices;
using DordeLix.Pivotal.Engine.Server;
using DordeLix.Pivotal.Engine.Types;
using DordeLix.Pivotal.Engine.Types.DataTemplates;
using DordeLix.Pivotal.Engine.Types.Legacy;
using DordeLix.Pivotal.Engine.Types.ServerTasks;
using Pivotal.Core;
using Pivotal.Interop.Com;
using Pivotal.Private.Client;
using Pivotal.Private.Common;

namespace DordeLix.Pivotal.Engine.ServerProxy
{
    public class SystemClient
    {
        /// <summary>
        /// Replaced by `Reconnect`, so members that read this field at call time always use the
        /// current connection.
        /// </summary>
        private IPrivate_SysClnt m_sysClient;
        private Uri m_serverUrl;
        /// <summary>
        /// Kept with `m_baseUrl` only so that `Reconnect` can initialize a new object with the same
        /// values the constructor used.
        /// </summary>
        private string m_SystemName;
        private string m_baseUrl;
        /// <summary>
        /// Lazy caches. `Reconnect` resets the profile and the data service but leaves the system
        /// information cache as it is.
        /// </summary>
        private UserProfile m_userProfile;
        private ClientSystemInformation m_clientSystemInformation;
        private ClientDataService m_clientDataService;
        private AttachmentService m_attachmentService;
        private DelegatedSecurityService m_delegatedSecurityService;
        private DiagnosticsService m_diagnosticsService;
        /// <summary>
        /// Set only by the token constructor. When it is non-null, `Reconnect` uses it before any
        /// user name.
        /// </summary>
        private TokenCredential m_tokenCredential;
        /// <summary>
        /// Set only by the user name and password constructor. A non-blank value makes `Reconnect`
        /// call `private_Initialize2` with the stored password.
        /// </summary>
        private string m_fullUserName;
        private SecureString m_securePassword;

        
        static SystemClient()
        {
            // Runs once, before the first instance or static member is used, and raises the
            // `ServicePointManager` default limit on concurrent connections per host to 16.
            ServicePointManager.DefaultConnectionLimit = 16;
        }

        
        /// <summary>
        /// Reads the field on each access, so after `Reconnect` callers get the newly created
        /// object.
        /// </summary>
        internal IRSysClnt IRSysClnt => m_sysClient;

        
        public SystemClient(Uri serverUrl, string systemName)
        {
            if (serverUrl == null)
            {
                throw new ArgumentNullException(nameof(serverUrl));
            }
            if (systemName == null)
            {
                throw new ArgumentNullException(nameof(systemName));
            }
            // Only the exact scheme strings http and https pass; any other scheme, such as ftp, is
            // rejected before any connection object is created.
            if (!serverUrl.Scheme.Equals("http", StringComparison.Ordinal) && !serverUrl.Scheme.Equals("https", StringComparison.Ordinal))
            {
                throw new ArgumentException(CoreResource.UnknownProtocol, nameof(serverUrl));
            }

            m_serverUrl = serverUrl;
            m_SystemName = systemName;
            var localUrl = serverUrl.GetLeftPart(UriPartial.Authority);
            m_baseUrl = localUrl;
            try
            {
                // `m_sysClient` must be initialized before the next line, because
                // `SystemInformation` and `UserProfile` both read it and are evaluated there,
                // which creates the profile eagerly.
                m_sysClient = new RSysClntClass();
                m_sysClient.private_Initialize(systemName, localUrl, "Client");
                m_delegatedSecurityService = DelegatedSecurityService.Create(SystemInformation.SystemName, ServerUrl.OriginalString, UserProfile, null);
                // No network credential is passed, matching this constructor's lack of a user
                // name.
                m_diagnosticsService = new DiagnosticsService(new Uri(localUrl), null);
            }
            catch (COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }
        }

        
        public SystemClient(Uri serverUrl, string systemName, string userName, string password)
        {
            if (serverUrl == null)
            {
                throw new ArgumentNullException(nameof(serverUrl));
            }
            if (systemName == null)
            {
                throw new ArgumentNullException(nameof(systemName));
            }
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentNullException(nameof(userName));
            }
            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }
            if (!serverUrl.Scheme.Equals("http", StringComparison.Ordinal) && !serverUrl.Scheme.Equals("https", StringComparison.Ordinal))
            {
                throw new ArgumentException(CoreResource.UnknownProtocol, nameof(serverUrl));
            }

            m_serverUrl = serverUrl;
            m_SystemName = systemName;
            string localUrl = serverUrl.GetLeftPart(UriPartial.Authority);
            m_baseUrl = localUrl;
            try
            {
                // The same `NetworkCredential` is shared by the delegated security and diagnostics
                // services created below.
                NetworkCredential networkCredential = new NetworkCredential();
                networkCredential.Password = password;
                // value to use to call "private_Initialize2" on the Private system client
                string localFullUserName;
                int index = userName.IndexOf('\\');
                if (index > 0)
                {
                    networkCredential.Domain = userName.Substring(0, index);
                    networkCredential.UserName = userName.Substring(index + 1);
                    localFullUserName = userName;
                }
                else
                {
                    // `user@dom` is split the other way round, with the text after @ as the
                    // domain. The full user name is still passed in that form.
                    index = userName.IndexOf('@');
                    if (index > 0)
                    {
                        networkCredential.Domain = userName.Substring(index + 1);
                        networkCredential.UserName = userName.Substring(0, index);
                        localFullUserName = userName;
                    }
                    else
                    {
                        // if no domain information was provided, set NetworkCredential's Domain == parameter's serverUrl's Host
                        networkCredential.Domain = serverUrl.Host;
                        networkCredential.UserName = userName;
                        localFullUserName = serverUrl.Host + "\\" + userName;
                    }
                }
                m_fullUserName = localFullUserName;
                // The password is kept as a read-only `SecureString` so that `Reconnect` can
                // initialize again with the same credentials.
                m_securePassword = CreateSecureString(password);

                m_sysClient = new RSysClntClass();
                m_sysClient.private_Initialize2(systemName, localUrl, "Client", localFullUserName, password);
                // Unlike the anonymous constructor, the parsed credential is handed on, and it is
                // used again for diagnostics below.
                m_delegatedSecurityService = DelegatedSecurityService.Create(SystemInformation.SystemName, ServerUrl.OriginalString, UserProfile, networkCredential);
                m_diagnosticsService = new DiagnosticsService(new Uri(localUrl), networkCredential);
            }
            catch (COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }
            finally
            {
                password = null;  // remove local reference to the password
            }
        }

        
        public SystemClient(Uri serverUrl, string systemName, TokenCredential credentials)
        {
            if (serverUrl == null)
            {
                throw new ArgumentNullException(nameof(serverUrl));
            }
            if (systemName == null)
            {
                throw new ArgumentNullException(nameof(systemName));
            }
            if (credentials == null)
            {
                throw new ArgumentNullException(nameof(credentials));
            }
            if (!serverUrl.Scheme.Equals("http", StringComparison.Ordinal) && !serverUrl.Scheme.Equals("https", StringComparison.Ordinal))
            {
                throw new ArgumentException(CoreResource.UnknownProtocol, nameof(serverUrl));
            }

            m_serverUrl = serverUrl;
            m_SystemName = systemName;
            string localUrl = serverUrl.GetLeftPart(UriPartial.Authority);
            m_baseUrl = localUrl;
            try
            {
                m_tokenCredential = credentials;
                m_sysClient = new RSysClntClass();
                // The token is wrapped for the connection object and also kept in
                // `m_tokenCredential`, which later makes `Reconnect` pick this same path.
                m_sysClient.private_Initialize3(systemName, localUrl, "Client", TokenCredentialWrapper.Create(m_tokenCredential));
                // Passes a null network credential together with the token, so these services
                // authenticate with the token rather than a user name.
                m_delegatedSecurityService = DelegatedSecurityService.Create(SystemInformation.SystemName, ServerUrl.OriginalString, UserProfile, null, credentials);
                m_diagnosticsService = new DiagnosticsService(new Uri(localUrl), null);
            }
            catch (COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }
        }

        
        /// <summary>
        /// Runs the named method on the template's form object. Parameters travel by reference as a
        /// single object, and a server-side failure comes back as serialized bytes rather than as a
        /// thrown error.
        /// </summary>
        public void ExecuteServerTask(DataTemplate template, string methodName, ParameterList parameters)
        {
            if (template == null)
            {
                throw new ArgumentNullException(nameof(template));
            }
            if (string.IsNullOrEmpty(methodName))
            {
                throw new ArgumentNullException(nameof(methodName));
            }

            // A null or empty list is sent as null, so the server gets no parameter object at all
            // for zero parameters.
            object parameterObject = parameters != null && parameters.Count > 0 ? parameters.ParameterListObject : null;
            object exceptionObject = null;
            try
            {
                ((IPrivate_Form)template.IRForm).private_Execute(methodName, ref parameterObject, ref exceptionObject);
            }
            catch (COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }
            if (exceptionObject != null)
            {
                // The server's exception is rebuilt and thrown, and `parameters` is not updated in
                // that case.
                throw DeserializeException((byte[])exceptionObject);
            }

            if (parameters != null)
            {
                // Writes the by-reference result back, so values changed on the server become
                // visible through the caller's list.
                parameters.ParameterListObject = parameterObject;
            }
        }

        
        /// <summary>
        /// Same protocol as the template overload, but the task is addressed by name through
        /// `private_ExecuteServerScript`.
        /// </summary>
        public void ExecuteServerTask(string taskName, string methodName, ParameterList parameters)
        {
            if (string.IsNullOrEmpty(taskName))
            {
                throw new ArgumentNullException(nameof(taskName));
            }
            if (string.IsNullOrEmpty(methodName))
            {
                throw new ArgumentNullException(nameof(methodName));
            }

            object parameterObject = parameters != null && parameters.Count > 0 ? parameters.ParameterListObject : null;
            object exceptionObject = null;
            try
            {
                m_sysClient.private_ExecuteServerScript(taskName, methodName, ref parameterObject, ref exceptionObject);
            }
            catch (COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }
            if (exceptionObject != null)
            {
                throw DeserializeException((byte[])exceptionObject);
            }

            if (parameters != null && m_sysClient != null)
            {
                parameters.ParameterListObject = parameterObject;
            }
        }

        
        /// <summary>
        /// Sends four separate serialized graphs (task name, method name, types, values) and
        /// returns the decoded return value. By-reference arguments are copied back into
        /// `parameters` in place.
        /// </summary>
        public object ExecuteServerTask(string taskName, string methodName, Type[] parameterTypes, object[] parameters)
        {
            if (string.IsNullOrEmpty(taskName))
            {
                throw new ArgumentNullException(nameof(taskName));
            }
            if (string.IsNullOrEmpty(methodName))
            {
                throw new ArgumentNullException(nameof(methodName));
            }
            if (parameterTypes == null)
            {
                throw new ArgumentNullException(nameof(parameterTypes));
            }
            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }
            if (parameterTypes.Length != parameters.Length)
            {
                throw new ArgumentException(CoreResource.ParameterCountMismatch, nameof(parameters));
            }

            byte[] payload;
            // This formatter and its `Binder` are also used to read the reply, so the same binder
            // governs which types can come back.
            BinaryFormatter serializer = new BinaryFormatter { Binder = SafeSerializationBinder.Instance };
            using (MemoryStream buffer = new MemoryStream())
            {
                serializer.Serialize(buffer, taskName);
                serializer.Serialize(buffer, methodName);
                serializer.Serialize(buffer, parameterTypes);
                serializer.Serialize(buffer, parameters);
                payload = buffer.ToArray();
            }

            try
            {
                // `payload` is reused to hold the reply bytes.
                payload = (byte[])m_sysClient.private_ExecuteServerTask2(payload, taskName, methodName);
            }
            catch (COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }

            using (MemoryStream buffer = new MemoryStream(payload))
            {
                // The reply is a sequence of graphs read in strict order. A flag comes first, then
                // either an exception or a null flag and the optional return value, then the
                // by-reference arguments. Reading out of order would misalign every later value.
                bool hasException = (bool)serializer.Deserialize(buffer);

                if (hasException)
                {
                    // Only the exception is read when the flag is set, so `parameters` stays
                    // unchanged.
                    throw (Exception)serializer.Deserialize(buffer);
                }

                bool isReturnValueNull = (bool)serializer.Deserialize(buffer);
                object returnValue = !isReturnValueNull ? serializer.Deserialize(buffer) : null;

                // Only types with `IsByRef` have entries in the reply. For types `[int, string&]`,
                // just index 1 is read (flag, then value if not null), and index 0 keeps the
                // caller's value.
                for (int i = 0; i < parameterTypes.Length; i++)
                {
                    if (parameterTypes[i].IsByRef)
                    {
                        bool isParameterNull = (bool)serializer.Deserialize(buffer);
                        parameters[i] = !isParameterNull ? serializer.Deserialize(buffer) : null;
                    }
                }

                return returnValue;
            }
        }

        
        /// <summary>
        /// Mirrors the task overload, with file name and class name written ahead of the method
        /// name. The reply layout and by-reference handling are identical.
        /// </summary>
        public object ExecuteServerExtension(string fileName, string className, string methodName, Type[] parameterTypes, object[] parameters)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException(nameof(fileName));
            }
            if (string.IsNullOrEmpty(className))
            {
                throw new ArgumentNullException(nameof(className));
            }
            if (string.IsNullOrEmpty(methodName))
            {
                throw new ArgumentNullException(nameof(methodName));
            }
            if (parameterTypes == null)
            {
                throw new ArgumentNullException(nameof(parameterTypes));
            }
            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }
            if (parameterTypes.Length != parameters.Length)
            {
                throw new ArgumentException(CoreResource.ParameterCountMismatch, nameof(parameters));
            }

            byte[] payload;
            BinaryFormatter serializer = new BinaryFormatter { Binder = SafeSerializationBinder.Instance };
            using (MemoryStream buffer = new MemoryStream())
            {
                serializer.Serialize(buffer, fileName);
                serializer.Serialize(buffer, className);
                serializer.Serialize(buffer, methodName);
                serializer.Serialize(buffer, parameterTypes);
                serializer.Serialize(buffer, parameters);
                payload = buffer.ToArray();
            }

            try
            {
                // `payload` is reused here as well, replaced by the reply bytes.
                payload = (byte[])m_sysClient.private_ExecuteServerExtension2(payload, fileName, className, methodName);
            }
            catch (COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }

            using (MemoryStream buffer = new MemoryStream(payload))
            {
                bool hasException = (bool)serializer.Deserialize(buffer);

                if (hasException)
                {
                    throw (Exception)serializer.Deserialize(buffer);
                }

                bool isReturnValueNull = (bool)serializer.Deserialize(buffer);
                object returnValue = !isReturnValueNull ? serializer.Deserialize(buffer) : null;

                for (int i = 0; i < parameterTypes.Length; i++)
                {
                    if (parameterTypes[i].IsByRef)
                    {
                        bool isParameterNull = (bool)serializer.Deserialize(buffer);
                        parameters[i] = !isParameterNull ? serializer.Deserialize(buffer) : null;
                    }
                }

                return returnValue;
            }
        }

        
        public Uri ServerUrl => m_serverUrl;

        
        /// <summary>
        /// Built on first read from the connection's security and statistics objects plus two
        /// callbacks that the profile can call later to load metadata. If creation throws, the
        /// field stays null and the next read tries again.
        /// </summary>
        public UserProfile UserProfile
        {
            get
            {
                try
                {
                    return m_userProfile ?? (m_userProfile = UserProfile.Create(
                        m_sysClient.GetUserSecurity(),
                        GetMetadataCollection,
                        GetMetaCollectionByMetaType,
                        m_sysClient.GetStatisticsControl()));
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        
        public SystemInformation SystemInformation
        {
            get
            {
                try
                {
                    // Cached on first read. The constructors and metadata helpers depend on it for
                    // `SystemName`.
                    return m_clientSystemInformation ?? (m_clientSystemInformation = new ClientSystemInformation(m_sysClient));
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        
        public ClientDataService DataService
        {
            get
            {
                if (m_clientDataService == null)
                {
                    // Receives this client, and `Reconnect` nulls it so the next read builds a new
                    // one against the new connection.
                    m_clientDataService = ClientDataService.Create(this);
                }
                return m_clientDataService;
            }
        }

        
        /// <summary>
        /// Needs nothing from the connection, so it is created lazily and never reset.
        /// </summary>
        public AttachmentService AttachmentService => m_attachmentService ?? (m_attachmentService = new AttachmentService());

        
        public DelegatedSecurityService DelegatedSecurityService => m_delegatedSecurityService;

        
        /// <summary>
        /// Reading this property may trigger creation of `UserProfile`.
        /// </summary>
        public ProfilerService ProfilerService => UserProfile.ProfilerService;

        
        public DiagnosticsService DiagnosticsService => m_diagnosticsService;

        
        /// <summary>
        /// Always throws, and the attribute makes uses a compile-time warning.
        /// </summary>
        [Obsolete("Client Scripts are no longer available; use Client Tasks instead.")]
        public ClientScript GlobalClientScript => throw new NotSupportedException(CoreResource.ClientScriptsNoLongerAvailable);

        
        #region Create Methods
        public EmailMessage CreateMessage()
        {
            try
            {
                // Wraps the email object that the current connection creates.
                return EmailMessage.Create(m_sysClient.CreateEmail());
            }
            catch (COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }
        }
        #endregion
        #region Helpers
        /// <summary>
        /// Passed as the loader to `MetadataService`. It asks the server for a type's metadata and
        /// decodes the reply as one serialized `IMetadataCollection`.
        /// </summary>
        private IMetadataCollection LoadMetaCollection(Type type, bool typeIsCollection, UserProfile userProfile)
        {
            byte[] metaCollectionArray = null;
            try
            {
                // The key is the type's full name, a space, then the module version id of its
                // assembly's manifest module. That id changes with each build of the assembly.
                string metatypeInfo = type.FullName + " " + type.Assembly.ManifestModule.ModuleVersionId;
                metaCollectionArray = (byte[])m_sysClient.private_GetMetaCollection(metatypeInfo, typeIsCollection);
            }
            catch (COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }

            using (var metaMemStream = new MemoryStream(metaCollectionArray))
            {
                BinaryFormatter serializer = new BinaryFormatter { Binder = SafeSerializationBinder.Instance };
                return (IMetadataCollection)serializer.Deserialize(metaMemStream);
            }

        }

        /// <summary>
        /// Method form of the `UserProfile` property, so it can be passed as a delegate to
        /// `CreateMetadataService`.
        /// </summary>
        private UserProfile GetUserProfile()
        {
            return UserProfile;
        }

        /// <summary>
        /// Looks up the `MetadataService` registered under this system name and creates one if none
        /// exists. It then lets that service fetch through `LoadMetaCollection`.
        /// </summary>
        private IMetadataCollection GetMetadataCollection(Type type, int loginType, UserProfile userProfile)
        {
            MetadataService metadataService;
            if (!MetadataService.TryGetMetadataService(SystemInformation.SystemName, out metadataService))
            {
                metadataService = MetadataService.CreateMetadataService(SystemInformation.SystemName, GetUserProfile);
            }
            return metadataService.GetMetaCollection(type, LoadMetaCollection);
        }

        /// <summary>
        /// Same lookup as `GetMetadataCollection`, but it asks the service for the collection by
        /// meta type.
        /// </summary>
        private IMetadataCollection GetMetaCollectionByMetaType(Type type, int loginType, UserProfile userProfile)
        {
            MetadataService metadataService;
            if (!MetadataService.TryGetMetadataService(SystemInformation.SystemName, out metadataService))
            {
                metadataService = MetadataService.CreateMetadataService(SystemInformation.SystemName, GetUserProfile);
            }
            return metadataService.GetMetaCollectionByMetaType(type, LoadMetaCollection);
        }

        /// <summary>
        /// Rebuilds the exception that server task calls return as a byte array through their
        /// by-reference exception argument.
        /// </summary>
        private static Exception DeserializeException(byte[] exception)
        {
            using (MemoryStream buffer = new MemoryStream(exception))
            {
                BinaryFormatter serializer = new BinaryFormatter { Binder = SafeSerializationBinder.Instance };
                return (Exception)serializer.Deserialize(buffer);
            }
        }

        #endregion
        #region properties
        public TokenCredential TokenCredential => m_tokenCredential;

        #endregion
        
        /// <summary>
        /// Builds a fresh connection object and picks credentials in order: token first, then
        /// stored user name and password, otherwise none. A `COMException` here is not converted
        /// and reaches the caller as is.
        /// </summary>
        public void Reconnect()
        {
            try
            {
                m_sysClient = new RSysClntClass();
                if (m_tokenCredential != null)
                {
                    m_sysClient.private_Initialize3(m_SystemName, m_baseUrl, "Client", TokenCredentialWrapper.Create(TokenCredential));
                }
                else if (!string.IsNullOrWhiteSpace(m_fullUserName))
                {
                    m_sysClient.private_Initialize2(m_SystemName, m_baseUrl, "Client", m_fullUserName, SecureStringToString(m_securePassword));
                }
                else
                {
                    m_sysClient.private_Initialize(m_SystemName, m_baseUrl, "Client");
                }
            }
            finally
            {
                // This runs in `finally`, so the caches are cleared even when initialization
                // fails, and the next access rebuilds them against `m_sysClient`.
                m_clientDataService = null;
                m_userProfile = null;
            }
        }

        
        /// <summary>
        /// Copies each character, then makes the result read-only so it cannot be appended to
        /// later. An empty string gives an empty `SecureString`.
        /// </summary>
        private SecureString CreateSecureString(string value)
        {
            var password = new SecureString();

            // Create SecureString password
            foreach (char c in value)
            {
                password.AppendChar(c);
            }

            password.MakeReadOnly();

            return password;
        }

        
        /// <summary>
        /// Copies the secure contents into unmanaged memory, builds a managed string from it, and
        /// zeroes and frees that memory in `finally`.
        /// </summary>
        private string SecureStringToString(SecureString value)
        {
            IntPtr stringPointer = IntPtr.Zero;

            try
            {
                stringPointer = Marshal.SecureStringToGlobalAllocUnicode(value);
                return Marshal.PtrToStringUni(stringPointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(stringPointer);
            }
        }
    }
}
