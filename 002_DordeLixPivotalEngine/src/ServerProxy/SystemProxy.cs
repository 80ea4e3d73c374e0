/*
 * Gives a client access to one named server system over HTTP or HTTPS. The constructor validates
 * its arguments, builds a SystemProxyHelper and loads the user's UserProfile, timing that work
 * only when profiling is requested. Every server-task and server-extension call, sync or async,
 * goes to the helper along with that stored profile. The data, attachment and delegated-security
 * services are created on first read of their properties and then cached. ServerUrl,
 * SystemInformation and TokenCredential are read live from the helper.
 */
using System;
using Pivotal.Core;
using Pivotal.Core.Common;
using Pivotal.Core.Common.Email;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.DataServices;
using DordeLix.Pivotal.Engine.Diagnostics;
using DordeLix.Pivotal.Engine.Mail;
using DordeLix.Pivotal.Engine.SecurityServices;
using DordeLix.Pivotal.Engine.Types.DataTemplates;
using DordeLix.Pivotal.Engine.Types.ServerTasks;
using ClientDataService = DordeLix.Pivotal.Engine.DataServices.ServerProxy.ClientDataService;

namespace DordeLix.Pivotal.Engine.ServerProxy
{
    /// <summary>
    /// This System client allows the direct execution of a defined method of a server system.
    /// </summary>
    public class SystemProxy
    {
        #region private attributes

        /// <summary>
        /// Created once in the constructor and never replaced; every server call and several
        /// properties go through it.
        /// </summary>
        SystemProxyHelper m_helperProxy;
        /// <summary>
        /// Loaded once at construction and passed to every helper call. ReloadCache does not reload
        /// it.
        /// </summary>
        UserProfile m_userProfile;

        /// <summary>
        /// These three stay null until their property is first read, then hold that instance for
        /// the proxy's lifetime.
        /// </summary>
        AttachmentService m_attachmentService;
        ClientDataService m_dataService;
        DelegatedSecurityService m_delegateService;

        #endregion private attributes

        #region constructor/destructor

        /// <summary>
        /// Same as the four-argument constructor with profiling turned off.
        /// </summary>
        public SystemProxy(Uri serverUrl, string systemName, UserInfo userInfo)
            : this(serverUrl, systemName, userInfo, false) { }

        public SystemProxy(Uri serverUrl, string systemName, UserInfo userInfo, bool profile)
        {
            #region validate parameters

            if (serverUrl == null)
            {
                throw new ArgumentNullException("serverUrl");
            }
            if (string.IsNullOrEmpty(systemName))
            {
                throw new ArgumentNullException("systemName");
            }
            if (userInfo == null)
            {
                throw new ArgumentNullException("userInfo");
            }
            if (!serverUrl.Scheme.Equals(System.Uri.UriSchemeHttp, System.StringComparison.Ordinal) && !serverUrl.Scheme.Equals(System.Uri.UriSchemeHttps, System.StringComparison.Ordinal))
            {
                throw new ArgumentException(global::Pivotal.Core.CoreResource.UnknownProtocol, "serverUrl");
            }
            #endregion

            // The profiler is enabled only when profile is true, and it wraps both the helper
            // creation and the user-profile load. The work is recorded as a construction operation
            // timed under the ServerProxy component.
            ProfilerService profilerService = ProfilerService.Create();
            profilerService.IsEnabled = profile;

            using (profilerService.CreateOperation(CoreResource.SystemProxyConstruction))
            {
                using (profilerService.StartWorkType(TimedComponent.ServerProxy))
                {
                    m_helperProxy = SystemProxyHelper.Create(serverUrl, systemName, userInfo, profilerService);
                    m_userProfile = m_helperProxy.GetUserProfile(userInfo, profilerService);
                }
            }
            // Disabled again whatever profile was, so timing is not left switched on after
            // construction.
            profilerService.IsEnabled = false;
        }
       

        #endregion constructor/destructor

        #region public methods

        public void ExecuteServerTask(DataTemplate template, string methodName, ParameterList parameters)
        {
            m_helperProxy.ExecuteServerTask(m_userProfile, template, methodName, parameters);
        }

        public async System.Threading.Tasks.Task ExecuteServerTaskAsync(DataTemplate template, string methodName, ParameterList parameters)
        {
            // ConfigureAwait(false) lets the continuation run without returning to the caller's
            // synchronization context. This avoids deadlocks when a caller blocks on the task.
            await m_helperProxy.ExecuteServerTaskAsync(m_userProfile, template, methodName, parameters).ConfigureAwait(false);
        }

        public void ExecuteServerTask(string taskName, string methodName, ParameterList parameters)
        {
            m_helperProxy.ExecuteServerTask(m_userProfile, taskName, methodName, parameters);
        }

        public async System.Threading.Tasks.Task ExecuteServerTaskAsync(string taskName, string methodName, ParameterList parameters)
        {
            await m_helperProxy.ExecuteServerTaskAsync(m_userProfile, taskName, methodName, parameters).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike the ParameterList overloads, this one returns the server method's result as
        /// object. parameterTypes and parameters are passed through unchanged.
        /// </summary>
        public object ExecuteServerTask(string taskName, string methodName, Type[] parameterTypes, object[] parameters)
        {
            return m_helperProxy.ExecuteServerTask(m_userProfile, taskName, methodName, parameterTypes, parameters);
        }

        /**
         * <summary>Executes task on the server in asynchronous manner.</summary>
         * <param name="taskName"> - name of the task to be executed.</param>
         * <param name="methodName"> - name of the method to be executed.</param>
         * <param name="parameterTypes"> - types of the parameters.</param>
         * <param name="parameters"> - list of parameters.</param>
         * <returns> - method return result.</returns>
         */
        public async System.Threading.Tasks.Task<object> ExecuteServerTaskAsync(string taskName, string methodName, Type[] parameterTypes, object[] parameters)
        {
            return await m_helperProxy.ExecuteServerTaskAsync(m_userProfile, taskName, methodName, parameterTypes, parameters).ConfigureAwait(false);
        }

        /// <summary>
        /// Forwards the file, class and method names together with the stored user profile to the
        /// helper, and returns whatever the helper returns.
        /// </summary>
        public object ExecuteServerExtension(string fileName, string className, string methodName, Type[] parameterTypes, object[] parameters)
        {
            return m_helperProxy.ExecuteServerExtension(m_userProfile, fileName, className, methodName, parameterTypes, parameters);
        }

        public async System.Threading.Tasks.Task<object> ExecuteServerExtensionAsync(string fileName, string className, string methodName, Type[] parameterTypes, object[] parameters)
        {
            return await m_helperProxy.ExecuteServerExtensionAsync(m_userProfile, fileName, className, methodName, parameterTypes, parameters).ConfigureAwait(false);
        }

        public void ReloadCache()
        {
            // Only the helper's cached object is removed. The stored user profile and the cached
            // data, attachment and delegated-security services are kept as they are.
            m_helperProxy.RemoveHelperObject();
        }
        #endregion public methods

        #region public properties

        public Uri ServerUrl
        {
            get
            {
                return m_helperProxy.ServerUrl;
            }
        }

        public UserProfile UserProfile
        {
            get
            {
                return m_userProfile;
            }
        }

        public SystemInformation SystemInformation
        {
            get
            {
                return m_helperProxy.SystemInformation;
            }
        }

        public ClientDataService DataService
        {
            get
            {
                // Built from the profile held since construction; every later read returns the
                // same instance.
                if (m_dataService == null)
                {
                    m_dataService = ClientDataService.Create(m_userProfile);
                }
                return m_dataService;
            }
        }

        public AttachmentService AttachmentService
        {
            get
            {
                if (m_attachmentService == null)
                {
                    m_attachmentService = new AttachmentService();
                }
                return m_attachmentService;
            }
        }

        public DelegatedSecurityService DelegatedSecurityService
        {
            get
            {
                if (m_delegateService == null)
                {
                    // Both credentials are read only on first access. Later changes to UserInfo
                    // are not seen by the cached service.
                    System.Net.NetworkCredential cred = m_userProfile.UserInfo.AuthenticationAccount;
                    TokenCredential tokenCred = m_userProfile.UserInfo.TokenAuthenticationAccount;
                    // The service receives the system name, the original server URL string, the
                    // user profile and both credentials.
                    m_delegateService = DelegatedSecurityService.Create(m_helperProxy.SystemInformation.SystemName, m_helperProxy.ServerUrl.OriginalString, m_userProfile, cred, tokenCred);
                }
                return m_delegateService;
            }
        }

        public ProfilerService ProfilerService
        {
            get
            {
                // Read through the stored profile on each access rather than from the profiler
                // created in the constructor.
                return m_userProfile.ProfilerService;
            }
        }

        #endregion public properties

        /// <summary>
        /// Creates a message that uses the mail adaptor. We advise to use instead of New statement.
        /// </summary>
        public EmailMessage CreateMessage()
        {
            // Each call builds a new MailAdaptor, so messages do not share one.
            return new EmailMessage(new MailAdaptor());
        }

        public TokenCredential TokenCredential
        {
            // Not cached here; each read goes to the helper.
            get { return m_helperProxy.TokenCredential; }
        }
    }
}
