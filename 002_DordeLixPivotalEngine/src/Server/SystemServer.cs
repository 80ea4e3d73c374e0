/*
 * Wraps the system object handed in by the business server. Services are created on first access
 * and reused, except DatabaseInformation, which is made anew on each call. The UserProfile is
 * built with two callbacks that fetch metadata collections through a MetadataService shared per
 * system, user and security groups. That service uses LoadMetaCollection, which asks the server
 * for bytes and deserialises them with BinaryFormatter. ExecuteServerTask finds a server task by
 * name, picks a method by exact parameter types, invokes it, inside a TransactionContext when the
 * task asks for one, and returns any failure as an exception instead of throwing it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.DataServices.Server;
using DordeLix.Pivotal.Engine.SecurityServices;
using DordeLix.Pivotal.Engine.Types;
using DordeLix.Pivotal.Engine.Types.ServerTasks;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Server;

namespace DordeLix.Pivotal.Engine.Server
{
    /// <summary>
    /// Server-side entry point: wraps the system the business server hands to managed code.
    /// </summary>
    public class SystemServer
    {
        /// <summary>
        /// This lock is static, so it is shared by every SystemServer. It makes looking up and
        /// creating a metadata service one step, so two callers cannot create a service for the
        /// same key.
        /// </summary>
        private static readonly object s_metadataServiceLock = new object();
        private IPrivate_System m_system;
        private UserProfile m_userProfile;
        private ServerSystemInformation m_systemInformation;
        private ServerDataService m_dataService;
        private LicenseService m_licenseService;
        private NotificationService m_notificationService;
        private SecurityService m_securityService;

        private SystemServer(IRSystem system)
        {
            // Casting the COM object to IPrivate_System throws InvalidCastException when the
            // object does not support that interface.
            m_system = (IPrivate_System)system;
        }

        internal static SystemServer Create(IRSystem system)
        {
            // A null system gives null rather than a wrapper.
            return system == null ? null : new SystemServer(system);
        }

        internal IPrivate_System IRSystem => m_system;

        public UserProfile UserProfile
        {
            get
            {
                try
                {
                    // The profile is built once. If building it throws, the field stays null and
                    // the next read tries again. The two method groups are the callbacks the
                    // profile uses to get metadata collections.
                    return m_userProfile ?? (m_userProfile = UserProfile.Create(
                        m_system.GetUserSecurity(),
                        GetMetadataCollection,
                        GetMetaCollectionByMetaType,
                        m_system.GetStatisticsControl()));
                }
                catch (COMException e)
                {
                    // COM errors from GetUserSecurity, GetStatisticsControl or UserProfile.Create
                    // surface as converted managed exceptions.
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        /// <summary>
        /// Each service field is filled on first read and returned on later reads for the life of
        /// this instance.
        /// </summary>
        public SystemInformation SystemInformation => m_systemInformation ?? (m_systemInformation = new ServerSystemInformation(m_system));

        public ServerDataService DataService => m_dataService ?? (m_dataService = ServerDataService.Create(m_system));

        public LicenseService LicenseService => m_licenseService ?? (m_licenseService = LicenseService.Create(m_system));

        public NotificationService NotificationService => m_notificationService ?? (m_notificationService = NotificationService.Create(m_system));

        public SecurityService SecurityService => m_securityService ?? (m_securityService = SecurityService.Create(m_system));

        // Values hold for the current transaction only, so a new instance is made on each call.
        public DatabaseInformation DatabaseInformation => new DatabaseInformation(m_system);

        public TItem GetMetaItem<TItem>(Id id) where TItem : IMetadataItem
        {
            // Reading UserProfile here builds the profile on the first lookup.
            return UserProfile.GetMetaItem<TItem>(id);
        }

        public TItem GetMetaItem<TItem>(string name) where TItem : IMetadataItem
        {
            return UserProfile.GetMetaItem<TItem>(name);
        }

        /// <summary>
        /// Writes a message to the trace listeners, with the current stack when asked.
        /// </summary>
        public void LogEvent(string message, EventLogEntryType entryType, bool includeStackTrace)
        {
            // With the invariant culture this gives text like "SYS [Warning]: disk low", with the
            // stack trace appended when asked for.
            string text = string.Format(CultureInfo.InvariantCulture, "{0} [{1}]: {2}", m_system.SystemName, entryType, message);
            if (includeStackTrace)
            {
                text += Environment.NewLine + Environment.StackTrace;
            }
            // Error and FailureAudit go to TraceError and Warning goes to TraceWarning.
            // Information, SuccessAudit and anything else go to TraceInformation.
            switch (entryType)
            {
                case EventLogEntryType.Error:
                case EventLogEntryType.FailureAudit:
                    Trace.TraceError(text);
                    break;
                case EventLogEntryType.Warning:
                    Trace.TraceWarning(text);
                    break;
                default:
                    Trace.TraceInformation(text);
                    break;
            }
        }

        /// <summary>
        /// Runs a method of a server task. Failures are returned, not thrown; by-ref values are
        /// written back into <paramref name="parameters"/>.
        /// </summary>
        public Exception ExecuteServerTask(string taskName, string methodName, Type[] parameterTypes, object[] parameters, out object returnValue)
        {
            // Invalid arguments throw. Only failures after validation are returned. An empty name
            // counts as missing, the same as null.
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
            // parameterTypes picks the overload and parameters feeds the call, so both must have
            // the same length.
            if (parameterTypes.Length != parameters.Length)
            {
                throw new ArgumentException(global::Pivotal.Core.CoreResource.ParameterCountMismatch, nameof(parameters));
            }

            // returnValue stays null on every failure path.
            returnValue = null;
            object instance = null;
            try
            {
                ServerTask serverTask = GetMetaItem<ServerTask>(taskName);
                if (serverTask == null)
                {
                    // An unknown task is returned as an ArgumentException, not thrown.
                    return new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Server task '{0}' not found.", taskName), nameof(taskName));
                }
                // The finally block disposes the instance whatever the outcome, when it implements
                // IDisposable.
                instance = serverTask.CreateInstance();
                MethodInfo method = FindTaskMethod(instance.GetType(), methodName, parameterTypes);
                if (method == null)
                {
                    return new MissingMethodException(instance.GetType().FullName, methodName);
                }

                if (serverTask.ShouldTransactExecuteMethod)
                {
                    // SetComplete runs only when Invoke returns normally. If the task throws, the
                    // context is disposed without SetComplete.
                    using (TransactionContext transaction = new TransactionContext(m_system))
                    {
                        returnValue = method.Invoke(instance, parameters);
                        transaction.SetComplete();
                    }
                }
                else
                {
                    returnValue = method.Invoke(instance, parameters);
                }
                return null;
            }
            catch (TargetInvocationException e)
            {
                // Invoke wraps the task's own exception. The inner exception is returned so the
                // caller sees what the task threw.
                returnValue = null;
                return e.InnerException ?? e;
            }
            catch (COMException e)
            {
                returnValue = null;
                return COMExceptionConverter.Convert(e);
            }
            catch (Exception e)
            {
                returnValue = null;
                return e;
            }
            finally
            {
                (instance as IDisposable)?.Dispose();
            }
        }

        // Public methods, and protected ones marked [TaskExecute], can be called.
        private static MethodInfo FindTaskMethod(Type type, string methodName, Type[] parameterTypes)
        {
            // The match is by exact parameter types, with the default binder, over both public and
            // non-public instance methods. Access is filtered below.
            MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, parameterTypes, null);
            if (method == null)
            {
                return null;
            }
            if (method.IsPublic)
            {
                return method;
            }
            // IsFamily is protected and IsFamilyOrAssembly is protected internal. Private,
            // internal and private protected methods are rejected even when they carry the
            // attribute.
            if ((method.IsFamily || method.IsFamilyOrAssembly) && Attribute.IsDefined(method, typeof(TaskExecuteAttribute)))
            {
                return method;
            }
            return null;
        }

        private IMetadataCollection LoadMetaCollection(Type type, bool typeIsCollection, UserProfile userProfile)
        {
            byte[] metaCollectionArray;
            try
            {
                // The string names the type together with the module version id of its assembly,
                // which identifies that exact build.
                string metatypeInfo = type.FullName + " " + type.Assembly.ManifestModule.ModuleVersionId;
                metaCollectionArray = (byte[])m_system.private_GetMetaCollection(metatypeInfo, typeIsCollection);
            }
            catch (COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }

            using (MemoryStream metaMemStream = new MemoryStream(metaCollectionArray))
            {
                // The bytes must deserialise to an IMetadataCollection, or the cast throws
                // InvalidCastException.
                return (IMetadataCollection)new BinaryFormatter().Deserialize(metaMemStream);
            }
        }

        // One metadata service per system and user, since each user sees its own metadata.
        private MetadataService GetMetadataService(UserProfile userProfile)
        {
            // For example, system "Sales", user 42 and groups hash 7 give "SALES_42_7".
            // Upper-casing keeps names that differ only in case on one service, and a new groups
            // hash gives a new service.
            string key = string.Format(CultureInfo.InvariantCulture, "{0}_{1}_{2}",
                m_system.SystemName.ToUpperInvariant(), userProfile.UserId, userProfile.SecurityGroupsHash);
            MetadataService metadataService;
            lock (s_metadataServiceLock)
            {
                if (!MetadataService.TryGetMetadataService(key, out metadataService))
                {
                    // The factory captures the profile of whichever caller creates the service
                    // first.
                    metadataService = MetadataService.CreateMetadataService(key, () => userProfile);
                }
            }
            return metadataService;
        }

        private IMetadataCollection GetMetadataCollection(Type type, int loginType, UserProfile userProfile)
        {
            // LoadMetaCollection is passed in as the loader the service can call to fetch a
            // collection from the server.
            return GetMetadataService(userProfile).GetMetaCollection(type, LoadMetaCollection);
        }

        private IMetadataCollection GetMetaCollectionByMetaType(Type type, int loginType, UserProfile userProfile)
        {
            return GetMetadataService(userProfile).GetMetaCollectionByMetaType(type, LoadMetaCollection);
        }
    }
}
