/*
 * Holds the identity that a client authenticates with, and writes the user's time zone to a
 * stream. Instances come only from the static CreateUser overloads. These check their arguments
 * and pass them to one of two private constructors: one for a NetworkCredential or none, and one
 * for a TokenCredential. Every instance starts in the machine's local time zone, and the TimeZone
 * setter can replace it with any non-null zone. WriteTimeZone reads that zone, picks the
 * adjustment rule in force now, and writes a base bias followed by two SystemTime records.
 */
using System;
using System.Net;
using Pivotal.Private.Core;
using CoreResource = Pivotal.Core.CoreResource;

namespace DordeLix.Pivotal.Engine.ServerProxy
{
    /// <summary>
    /// Class that saves user information.
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// Null when a CreateUser overload without a NetworkCredential was used, and for every
        /// token-based user.
        /// </summary>
        private NetworkCredential m_authenticationAccount;
        /// <summary>
        /// Set only by the token constructor; every NetworkCredential-based or credential-free user
        /// leaves it null.
        /// </summary>
        private TokenCredential m_tokenAuthenticationAccount;
        /// <summary>
        /// Comes from Environment.UserName, an explicit userName argument, or the credential's own
        /// UserName, depending on the overload used.
        /// </summary>
        private string m_userName;
        private string m_loginType;
        private string m_userAuthenticationProvider;
        /// <summary>
        /// Opaque value stored exactly as given; the code here never inspects it, and it may be
        /// null.
        /// </summary>
        private object m_userAuthenticationInfo;
        /// <summary>
        /// Never null once constructed, because both constructors assign TimeZoneInfo.Local and the
        /// setter rejects null; WriteTimeZone relies on this when it calls GetAdjustmentRules
        /// without a check.
        /// </summary>
        private TimeZoneInfo m_timeZoneInfo;

        /// <summary>
        /// Gets the cached authentication account. It is set to the Default Network Credentials
        /// when no authentication account was given.
        /// </summary>
        internal NetworkCredential CachedAuthenticationAccount { get; private set; }
        /// <summary>
        /// Gets the authentication account, or null when none was given.
        /// </summary>
        public NetworkCredential AuthenticationAccount { get { return m_authenticationAccount; } }
        /// <summary>
        /// Gets the authentication token.
        /// </summary>
        public TokenCredential TokenAuthenticationAccount { get { return m_tokenAuthenticationAccount; } }
        /// <summary>
        /// Gets the actual user name.
        /// </summary>
        public string UserName { get { return m_userName; } }
        /// <summary>
        /// Gets the login type chosen by client.
        /// </summary>
        public string LoginType { get { return m_loginType; } }
        /// <summary>
        /// Gets the user authentication provider. Provider could be OS, AD or other from client application.
        /// </summary>
        public string UserAuthenticationProvider { get { return m_userAuthenticationProvider; } }
        /// <summary>
        /// Gets the user authentication information. Additional authentication information that could have been 
        /// returned from client such as VIP Token, RSA Code or Questions and Answers challenges.
        /// </summary>
        public object UserAuthenticationInfo { get { return m_userAuthenticationInfo; } }

        /// <summary>
        /// Gets or sets the time zone.
        /// </summary>
        public TimeZoneInfo TimeZone
        {
            get
            {
                return m_timeZoneInfo;
            }
            set
            {
                // Rejecting null here keeps m_timeZoneInfo usable by WriteTimeZone for the
                // lifetime of the object.
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                m_timeZoneInfo = value;
            }
        }

        /// <summary>
        /// Shared by every NetworkCredential-based and credential-free overload; each caller has
        /// already done its own validation, so this constructor only stores values.
        /// </summary>
        private UserInfo(NetworkCredential authenticationAccount, string userName, string loginType, string userAuthenticationProvider, object userAuthenticationInfo)
        {
            m_authenticationAccount = authenticationAccount;
#pragma warning disable CS0618
            m_tokenAuthenticationAccount = null;
#pragma warning restore CS0618
            m_userName = userName;
            m_loginType = loginType;
            m_userAuthenticationProvider = userAuthenticationProvider;
            m_userAuthenticationInfo = userAuthenticationInfo;
            m_timeZoneInfo = TimeZoneInfo.Local;
            // CachedAuthenticationAccount is filled only when no explicit credential exists; when
            // a credential is passed, the property keeps its default of null.
            if (authenticationAccount == null)
            {
                this.CachedAuthenticationAccount = CredentialCache.DefaultNetworkCredentials;
            }
        }

        /// <summary>
        /// Token constructor; it reads authenticationAccount.UserName without a null check, relying
        /// on CreateUser having rejected a null token first.
        /// </summary>
        private UserInfo(TokenCredential authenticationAccount, string loginType)
        {
#pragma warning disable CS0618
            m_authenticationAccount = null;
#pragma warning restore CS0618
            m_tokenAuthenticationAccount = authenticationAccount;
            m_userName = authenticationAccount.UserName;
            m_loginType = loginType;
            // Provider is the empty string rather than null, the same value the overloads without
            // a provider pass.
            m_userAuthenticationProvider = string.Empty;
            m_userAuthenticationInfo = null;
            m_timeZoneInfo = TimeZoneInfo.Local;
        }

        /// <summary>
        /// Create a user info for authentication.
        /// </summary>
        /// <param name="loginType">Login type (eg, pooled or dynamic)</param>
        public static UserInfo CreateUser(string loginType)
        {
            // IsNullOrWhiteSpace also rejects values such as "  ", not just null or "".
            if (string.IsNullOrWhiteSpace(loginType))
            {
                throw new ArgumentException(CoreResource.MissingLoginType, "loginType");
            }
            // The user name is the account running the current process, and no credential is
            // stored, so the cached account becomes the default network credentials.
            return new UserInfo(null, Environment.UserName, loginType, string.Empty, null);
        }

        /// <summary>
        /// Create a user info for authentication.
        /// </summary>
        /// <param name="loginType">Login type (eg, pooled or dynamic)</param>
        /// <param name="userName">User name</param>
        public static UserInfo CreateUser(string loginType, string userName)
        {
            if (string.IsNullOrWhiteSpace(loginType))
            {
                throw new ArgumentException(CoreResource.MissingLoginType, "loginType");
            }
            // The explicit userName replaces Environment.UserName; like loginType, a
            // whitespace-only value is refused.
            if (string.IsNullOrWhiteSpace(userName))
            {
                throw new ArgumentException(CoreResource.MissingUserName, "userName");
            }
            return new UserInfo(null, userName, loginType, string.Empty, null);
        }

        /// <summary>
        /// Create a user info for authentication.
        /// </summary>
        /// <param name="loginType">Login type (eg, pooled or dynamic)</param>
        /// <param name="userName">User name</param>
        /// <param name="userAuthenticationProvider">User authentication provider</param>
        /// <param name="userAuthenticationInfo">User authentication information</param>
        public static UserInfo CreateUser(string loginType, string userName, string userAuthenticationProvider, object userAuthenticationInfo)
        {
            if (string.IsNullOrWhiteSpace(loginType))
            {
                throw new ArgumentException(CoreResource.MissingLoginType, "loginType");
            }
            if (string.IsNullOrWhiteSpace(userName))
            {
                throw new ArgumentException(CoreResource.MissingUserName, "userName");
            }
            // This overload is the only credential-free one that demands a provider;
            // userAuthenticationInfo may still be null.
            if (string.IsNullOrWhiteSpace(userAuthenticationProvider))
            {
                throw new ArgumentException(CoreResource.MissingAuthenticationProvider, "userAuthenticationProvider");
            }
            return new UserInfo(null, userName, loginType, userAuthenticationProvider, userAuthenticationInfo);
        }

        /// <summary>
        /// Creates a user for authentication.
        /// </summary>
        /// <param name="loginType">Login type (for example, pooled or dynamic).</param>
        /// <param name="authenticationAccount">Authentication account.</param>
        public static UserInfo CreateUser(string loginType, NetworkCredential authenticationAccount)
        {
            if (string.IsNullOrWhiteSpace(loginType))
            {
                throw new ArgumentException(CoreResource.MissingLoginType, "loginType");
            }
            // Three cases are refused: a null credential, the process default credentials object
            // (compared by reference, since NetworkCredential does not override ==), and a
            // credential whose UserName is empty or whitespace.
            if ((authenticationAccount == null) || (authenticationAccount == CredentialCache.DefaultNetworkCredentials) || (string.IsNullOrWhiteSpace(authenticationAccount.UserName)))
            {
                throw new ArgumentException(CoreResource.MissingAuthenticationAccount, "authenticationAccount");
            }
            // The user name is copied from the credential, so UserName and
            // AuthenticationAccount.UserName match for this overload.
            return new UserInfo(authenticationAccount, authenticationAccount.UserName, loginType, string.Empty, null);
        }

        /// <summary>
        /// Creates a user for authentication.
        /// </summary>
        /// <param name="loginType">Login type (for example, pooled or dynamic).</param>
        /// <param name="userName">User name.</param>
        /// <param name="authenticationAccount">Authentication account.</param>
        public static UserInfo CreateUser(string loginType, string userName, NetworkCredential authenticationAccount)
        {
            if (string.IsNullOrWhiteSpace(loginType))
            {
                throw new ArgumentException(CoreResource.MissingLoginType, "loginType");
            }
            if (string.IsNullOrWhiteSpace(userName))
            {
                throw new ArgumentException(CoreResource.MissingUserName, "userName");
            }
            if ((authenticationAccount == null) || (authenticationAccount == CredentialCache.DefaultNetworkCredentials) || (string.IsNullOrWhiteSpace(authenticationAccount.UserName)))
            {
                throw new ArgumentException(CoreResource.MissingAuthenticationAccount, "authenticationAccount");
            }
            // The given userName is kept even if it differs from the credential's UserName; both
            // values are stored independently.
            return new UserInfo(authenticationAccount, userName, loginType, string.Empty, null);
        }

        /// <summary>
        /// Creates a user for authentication.
        /// </summary>
        /// <param name="loginType">Login type (for example, pooled or dynamic)</param>
        /// <param name="authenticationAccount">Authentication account</param>
        /// <param name="userAuthenticationProvider">User authentication provider</param>
        /// <param name="userAuthenticationInfo">User authentication information</param>
        public static UserInfo CreateUser(string loginType, NetworkCredential authenticationAccount, string userAuthenticationProvider, object userAuthenticationInfo)
        {
            if (string.IsNullOrWhiteSpace(loginType))
            {
                throw new ArgumentException(CoreResource.MissingLoginType, "loginType");
            }
            if ((authenticationAccount == null) || (authenticationAccount == CredentialCache.DefaultNetworkCredentials) || (string.IsNullOrWhiteSpace(authenticationAccount.UserName)))
            {
                throw new ArgumentException(CoreResource.MissingAuthenticationAccount, "authenticationAccount");
            }
            if (string.IsNullOrWhiteSpace(userAuthenticationProvider))
            {
                throw new ArgumentException(CoreResource.MissingAuthenticationProvider, "userAuthenticationProvider");
            }
            // Validation order is loginType, credential, then provider, so the first failing
            // argument determines which ArgumentException is thrown.
            return new UserInfo(authenticationAccount, authenticationAccount.UserName, loginType, userAuthenticationProvider, userAuthenticationInfo);
        }

        /// <summary>
        /// Creates a user for authentication.
        /// </summary>
        /// <param name="loginType">Login type (for example, pooled or dynamic)</param>
        /// <param name="userName">User name</param>
        /// <param name="authenticationAccount">Authentication account</param>
        /// <param name="userAuthenticationProvider">User authentication provider</param>
        /// <param name="userAuthenticationInfo">User authentication information</param>
        public static UserInfo CreateUser(string loginType, string userName, NetworkCredential authenticationAccount, string userAuthenticationProvider, object userAuthenticationInfo)
        {
            if (string.IsNullOrWhiteSpace(loginType))
            {
                throw new ArgumentException(CoreResource.MissingLoginType, "loginType");
            }
            if (string.IsNullOrWhiteSpace(userName))
            {
                throw new ArgumentException(CoreResource.MissingUserName, "userName");
            }
            if ((authenticationAccount == null) || (authenticationAccount == CredentialCache.DefaultNetworkCredentials) || (string.IsNullOrWhiteSpace(authenticationAccount.UserName)))
            {
                throw new ArgumentException(CoreResource.MissingAuthenticationAccount, "authenticationAccount");
            }
            if (string.IsNullOrWhiteSpace(userAuthenticationProvider))
            {
                throw new ArgumentException(CoreResource.MissingAuthenticationProvider, "userAuthenticationProvider");
            }
            // Most complete overload: all four string and credential checks must pass, while
            // userAuthenticationInfo alone may be null.
            return new UserInfo(authenticationAccount, userName, loginType, userAuthenticationProvider, userAuthenticationInfo);
        }

        /// <summary>
        /// Creates a user for authentication.
        /// </summary>
        /// <param name="loginType">Login type (for example, pooled or dynamic).</param>
        /// <param name="authenticationAccount">Authentication account.</param>
        public static UserInfo CreateUser(string loginType, TokenCredential authenticationAccount)
        {
            if (string.IsNullOrWhiteSpace(loginType))
            {
                throw new ArgumentException(CoreResource.MissingLoginType, "loginType");
            }
            // Unlike the NetworkCredential overloads, a token is not compared against any default
            // credential; only null and a blank UserName are refused.
            if ((authenticationAccount == null) || (string.IsNullOrWhiteSpace(authenticationAccount.UserName)))
            {
                throw new ArgumentException(CoreResource.MissingAuthenticationAccount, "authenticationAccount");
            }
            return new UserInfo(authenticationAccount, loginType);
        }

        /// <summary>
        /// Fixed record of eight shorts followed by one int. The field order here, with dayOfWeek
        /// before day, is the order WriteTo emits.
        /// </summary>
        private struct SystemTime
        {
            internal short year;
            internal short month;
            internal short dayOfWeek;
            internal short day;
            internal short hour;
            internal short minute;
            internal short second;
            internal short milliseconds;
            internal int bias;

            /// <summary>
            /// Writes the fields strictly in declaration order. Reordering these calls changes the
            /// byte layout seen by whatever reads the stream.
            /// </summary>
            internal void WriteTo(StreamWriterHelper writer)
            {
                writer.Write(this.year);
                writer.Write(this.month);
                writer.Write(this.dayOfWeek);
                writer.Write(this.day);
                writer.Write(this.hour);
                writer.Write(this.minute);
                writer.Write(this.second);
                writer.Write(this.milliseconds);
                writer.Write(this.bias);
            }
        }

        internal void WriteTimeZone(StreamWriterHelper writer)
        {
            // A zone without daylight saving may return an empty array, in which case the loop
            // finds nothing and the fallback branch below is used.
            TimeZoneInfo.AdjustmentRule[] adjustmentRules = m_timeZoneInfo.GetAdjustmentRules();
            TimeZoneInfo.AdjustmentRule currentRule = null;
            // Uses the machine's current local time, not the time in m_timeZoneInfo, to decide
            // which rule is in force.
            DateTime now = DateTime.Now;
            foreach (TimeZoneInfo.AdjustmentRule rule in adjustmentRules)
            {
                // The first rule whose date range contains now is taken, and the loop stops there;
                // later overlapping rules are ignored.
                if ((rule.DateStart <= now) && (now <= rule.DateEnd))
                {
                    currentRule = rule;
                    break;
                }
            }
            var timeOffset = m_timeZoneInfo.BaseUtcOffset;
            // The offset's sign is flipped, so the value is minutes to add to local time to reach
            // UTC. For example, UTC+02:00 gives 120 minutes and a bias of -120, and UTC-05:00
            // gives 300. The int cast drops any fractional minutes.
            int timeZoneBias = -(int)timeOffset.TotalMinutes;
            SystemTime daylightDate;
            SystemTime standardDate;
            if (currentRule != null)
            {
                var daylightBias = currentRule.DaylightDelta;
                // Same sign convention as the base bias: a DaylightDelta of one hour yields -60.
                int daylightTimeZoneBias = -(int)daylightBias.TotalMinutes;
                var endDate = currentRule.DaylightTransitionEnd;
                // daylightDate is built from the rule's transition end and keeps its bias at the
                // default 0. A fixed-date transition stores a calendar day, takes the year from
                // the rule's DateEnd, and marks dayOfWeek as -1.
                if (endDate.IsFixedDateRule)
                {
                    daylightDate = new SystemTime()
                    {
                        year = (short)currentRule.DateEnd.Year,
                        month = (short)endDate.Month,
                        day = (short)endDate.Day,
                        dayOfWeek = -1,
                        hour = (short)endDate.TimeOfDay.Hour,
                        minute = (short)endDate.TimeOfDay.Minute,
                        second = (short)endDate.TimeOfDay.Second,
                        milliseconds = (short)endDate.TimeOfDay.Millisecond
                    };
                }
                else
                {
                    // Floating transition: year is 0, and day holds the TransitionTime.Week
                    // ordinal instead of a calendar day. For example, the second Sunday of March
                    // at 02:00 becomes month 3, day 2, dayOfWeek 0 (Sunday in the DayOfWeek enum),
                    // hour 2.
                    daylightDate = new SystemTime()
                    {
                        year = (short)0,
                        month = (short)endDate.Month,
                        day = (short)endDate.Week,
                        dayOfWeek = (short)endDate.DayOfWeek,
                        hour = (short)endDate.TimeOfDay.Hour,
                        minute = (short)endDate.TimeOfDay.Minute,
                        second = (short)endDate.TimeOfDay.Second,
                        milliseconds = (short)endDate.TimeOfDay.Millisecond
                    };
                }
                // standardDate is built from the rule's transition start and, unlike daylightDate,
                // carries the daylight bias computed above.
                var startDate = currentRule.DaylightTransitionStart;
                // Same fixed versus floating split as the end transition, but a fixed date takes
                // its year from the rule's DateStart.
                if (startDate.IsFixedDateRule)
                {
                    standardDate = new SystemTime()
                    {
                        year = (short)currentRule.DateStart.Year,
                        month = (short)startDate.Month,
                        day = (short)startDate.Day,
                        dayOfWeek = -1,
                        hour = (short)startDate.TimeOfDay.Hour,
                        minute = (short)startDate.TimeOfDay.Minute,
                        second = (short)startDate.TimeOfDay.Second,
                        milliseconds = (short)startDate.TimeOfDay.Millisecond,
                        bias = daylightTimeZoneBias
                    };
                }
                else
                {
                    standardDate = new SystemTime()
                    {
                        year = (short)0,
                        month = (short)startDate.Month,
                        day = (short)startDate.Week,
                        dayOfWeek = (short)startDate.DayOfWeek,
                        hour = (short)startDate.TimeOfDay.Hour,
                        minute = (short)startDate.TimeOfDay.Minute,
                        second = (short)startDate.TimeOfDay.Second,
                        milliseconds = (short)startDate.TimeOfDay.Millisecond,
                        bias = daylightTimeZoneBias
                    };
                }
            }
            else
            {
                // No rule is in force, so every date field stays zero and only the bias values are
                // set.
                daylightDate = new SystemTime
                {
                    bias = 0
                };
                standardDate = new SystemTime
                {
                    bias = -60
                };
            }
            // Stream layout: one int base bias, then daylightDate, then standardDate, each record
            // being eight shorts and one int. A reader depends on this order.
            writer.Write(timeZoneBias);
            daylightDate.WriteTo(writer);
            standardDate.WriteTo(writer);
        }
    }
}
