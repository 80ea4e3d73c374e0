/*
 * Client-side proxy that sends named method calls over HTTP to one server authority and system
 * name, and caches what it learns from that server. Create keeps one instance per
 * authority-and-system key in a static map, using reader, upgradeable and writer locks with a
 * recheck. The constructor checks the server version and reads table, column and key Ids from a
 * startup stream. Every server call goes through a CallServerMethod overload, which checks the
 * user's credentials, appends a serialized connection-info block as the last argument and hands
 * everything to HTTPProxy. Higher-level methods pack server-task, script and extension calls into
 * fixed argument slots, then unpack by-ref results or rethrow server exceptions, while resource
 * bundles and metadata services are cached behind their own locks.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Diagnostics;
using DordeLix.Pivotal.Engine.Server;
using DordeLix.Pivotal.Engine.Types;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Types.DataTemplates;
using DordeLix.Pivotal.Engine.Types.Localization;
using DordeLix.Pivotal.Engine.Types.ServerTasks;
using CoreResource = Pivotal.Core.CoreResource;
using Pivotal.Private.Client;
using Pivotal.Private.Common;
using Pivotal.Private.Core;

namespace DordeLix.Pivotal.Engine.ServerProxy
{
   internal class SystemProxyHelper
   {
      /// <summary>
      /// Used where only a UserInfo exists, as in the constructor and GetUserProfile, before any
      /// UserProfile is available. It sends just the connection info, marked by-ref only when the
      /// profiler has an active operation, and throws any exception HTTPProxy returns instead of
      /// handing it back.
      /// </summary>
      internal object CallServerMethod(bool readAccess,
                        UserInfo userInfo, string methodName,
                        ProfilerService profilerService)
      {
         // Rejects the call when the user has neither an explicit nor a token account and the
         // cached account is not DefaultNetworkCredentials; when both accounts are null and the
         // cached one is the default credentials, the call goes ahead and HTTPProxy receives two
         // nulls.
         if (userInfo.AuthenticationAccount == null && userInfo.TokenAuthenticationAccount == null && userInfo.CachedAuthenticationAccount != CredentialCache.DefaultNetworkCredentials)
         {
            throw new InvalidOperationException(CoreResource.MismatchedAuthenticationAccount);
         }

         // Built just before the call so the statistics flag reflects the profiler at this moment;
         // see ConnectionInfoToStream for the field layout.
         object oConnectionInfo = ConnectionInfoToStream(userInfo, profilerService.HasActiveOperation);
         object result = null;
         // HTTPProxy reports failure by returning an exception rather than throwing it, so result
         // only means something when the returned value is null.
         Exception exception = HTTPProxy.Invoke(m_baseServerUrl, userInfo.AuthenticationAccount, userInfo.TokenAuthenticationAccount,
                        m_systemName, readAccess, methodName, out result, new object[] { oConnectionInfo },
                        new bool[] { profilerService.HasActiveOperation }, profilerService);
         if (exception != null)
         {
            throw exception;
         }
         return result;
      }

      /// <summary>
      /// Same sequence as the UserInfo overload, but the user and the profiler both come from the
      /// profile; the connection info is the only argument sent.
      /// </summary>
      internal object CallServerMethod(bool readAccess, UserProfile userProfile, string methodName)
      {
         if (userProfile.UserInfo.AuthenticationAccount == null && userProfile.UserInfo.TokenAuthenticationAccount == null && userProfile.UserInfo.CachedAuthenticationAccount != CredentialCache.DefaultNetworkCredentials)
         {
            throw new InvalidOperationException(CoreResource.MismatchedAuthenticationAccount);
         }

         object oConnectionInfo = ConnectionInfoToStream(userProfile.UserInfo, userProfile.ProfilerService.HasActiveOperation);
         object result = null;
         Exception exception = HTTPProxy.Invoke(m_baseServerUrl, userProfile.UserInfo.AuthenticationAccount, userProfile.UserInfo.TokenAuthenticationAccount,
                     m_systemName, readAccess, methodName, out result, new object[] { oConnectionInfo },
                     new bool[] { userProfile.ProfilerService.HasActiveOperation }, userProfile.ProfilerService);
         if (exception != null)
         {
            throw exception;
         }
         return result;
      }

      /// <summary>
      /// One in-only argument: the server receives the parameter first and the connection info
      /// second. Only the connection info is flagged by-ref, so nothing is written back to the
      /// caller.
      /// </summary>
      internal object CallServerMethod(bool readAccess, UserProfile userProfile, 
                                       string methodName, object parameter)
      {
         if (userProfile.UserInfo.AuthenticationAccount == null && userProfile.UserInfo.TokenAuthenticationAccount == null && userProfile.UserInfo.CachedAuthenticationAccount != CredentialCache.DefaultNetworkCredentials)
         {
            throw new InvalidOperationException(CoreResource.MismatchedAuthenticationAccount);
         }

         object oConnectionInfo = ConnectionInfoToStream(userProfile.UserInfo, userProfile.ProfilerService.HasActiveOperation);
         object result = null;
         object[] httpParameters = new object[] { parameter, oConnectionInfo };
         bool[] byrefs = new bool[] { false, true };
         Exception exception = HTTPProxy.Invoke(m_baseServerUrl, userProfile.UserInfo.AuthenticationAccount, userProfile.UserInfo.TokenAuthenticationAccount,
                     m_systemName, readAccess, methodName, out result, httpParameters, byrefs, userProfile.ProfilerService);
         if (exception != null)
         {
            throw exception;
         }
         return result;
      }

      /// <summary>
      /// General form. The caller's arguments go first, in their own order, and the connection info
      /// is appended at the end. byrefs needs at least as many entries as parameters, because the
      /// copy-back loop indexes it by each parameter position.
      /// </summary>
      internal object CallServerMethod(bool readAccess, 
                     UserProfile userProfile, string methodName, 
                     object[] parameters, bool[] byrefs)
      {
         if (userProfile.UserInfo.AuthenticationAccount == null && userProfile.UserInfo.TokenAuthenticationAccount == null && userProfile.UserInfo.CachedAuthenticationAccount != CredentialCache.DefaultNetworkCredentials)
         {
            throw new InvalidOperationException(CoreResource.MismatchedAuthenticationAccount);
         }

         object oConnectionInfo = ConnectionInfoToStream(userProfile.UserInfo, userProfile.ProfilerService.HasActiveOperation);
         object result = null;
         // Example: parameters {a, b} with byrefs {false, true} become httpParameters {a, b,
         // connectionInfo} with flags {false, true, true}. After the call only parameters[1] is
         // replaced, taking the value from httpParameters[1].
         object[] httpParameters = new List<object>(parameters) { oConnectionInfo }.ToArray();
         List<bool> byRefParameters = new List<bool>(byrefs);
         byRefParameters.Add(true);
         Exception exception = HTTPProxy.Invoke(m_baseServerUrl, userProfile.UserInfo.AuthenticationAccount, userProfile.UserInfo.TokenAuthenticationAccount,
                     m_systemName, readAccess, methodName, out result, httpParameters, byRefParameters.ToArray(), userProfile.ProfilerService);

         // A returned exception is thrown before any by-ref value is copied, so on failure the
         // caller's array keeps its original values.
         if (exception != null || exception is EngineException engineException && engineException.ErrorCode != 0)
         {
            throw exception;
         }

         // Copies back only the caller's own positions; the appended connection info at the last
         // index stays internal.
         for (int i = 0; i < parameters.Length; ++i)
         {
            if (byrefs[i])
               parameters[i] = httpParameters[i];
         }

         return result;
      }

      /// <summary>
      /// Like the previous overload, but the HTTPProxy exception reaches the caller through the out
      /// parameter instead of being thrown; only the credential check still throws. By-ref values
      /// are copied back even when an exception came back, so callers must check exception before
      /// trusting them.
      /// </summary>
      internal object CallServerMethod(bool readAccess, 
                     UserProfile userProfile, string methodName, 
                     object[] parameters, bool[] byrefs, out Exception exception)
      {
         if (userProfile.UserInfo.AuthenticationAccount == null && userProfile.UserInfo.TokenAuthenticationAccount == null && userProfile.UserInfo.CachedAuthenticationAccount != CredentialCache.DefaultNetworkCredentials)
         {
            throw new InvalidOperationException(CoreResource.MismatchedAuthenticationAccount);
         }

         object oConnectionInfo = ConnectionInfoToStream(userProfile.UserInfo, userProfile.ProfilerService.HasActiveOperation);
         object result = null;
         // Same layout as the throwing overload: the caller's arguments, then the connection info
         // flagged by-ref.
         object[] httpParameters = new List<object>(parameters) { oConnectionInfo }.ToArray();
         List<bool> byRefParameters = new List<bool>(byrefs);
         byRefParameters.Add(true);
         exception = HTTPProxy.Invoke(m_baseServerUrl, userProfile.UserInfo.AuthenticationAccount, userProfile.UserInfo.TokenAuthenticationAccount,
                      m_systemName, readAccess, methodName, out result, httpParameters, byRefParameters.ToArray(), userProfile.ProfilerService);

         // Runs whether or not an exception was returned, which lets callers such as
         // ExecuteServerTask read slots the server filled before it reported an error.
         for (int i = 0; i < parameters.Length; ++i)
         {
            if (byrefs[i])
               parameters[i] = httpParameters[i];
         }

         return result;
      }

      /// <summary>
      /// Async twin of the out-exception overload, with the transport exception returned in the
      /// tuple. Because the method is async, the credential check's InvalidOperationException
      /// surfaces as a faulted task when awaited, not at the call.
      /// </summary>
      internal async Task<(object result, Exception exception)>
         CallServerMethodAsync(bool readAccess, UserProfile userProfile,
                  string methodName, object[] parameters, bool[] byrefs)
      {
         if (userProfile.UserInfo.AuthenticationAccount == null && userProfile.UserInfo.TokenAuthenticationAccount == null && userProfile.UserInfo.CachedAuthenticationAccount != CredentialCache.DefaultNetworkCredentials)
         {
            throw new InvalidOperationException(CoreResource.MismatchedAuthenticationAccount);
         }

         object oConnectionInfo = ConnectionInfoToStream(userProfile.UserInfo, userProfile.ProfilerService.HasActiveOperation);
         // Builds the same parameters-plus-connection-info array as the synchronous overloads, one
         // step at a time.
         List<object> parameterList = new List<object>(parameters);
         parameterList.Add(oConnectionInfo);
         object[] httpParameters = parameterList.ToArray();
         List<bool> byRefParameters = new List<bool>(byrefs);
         byRefParameters.Add(true);

         (object result, Exception exception) = await HTTPProxy.InvokeAsync(m_baseServerUrl, userProfile.UserInfo.AuthenticationAccount, userProfile.UserInfo.TokenAuthenticationAccount,
                     m_systemName, readAccess, methodName, httpParameters, byRefParameters.ToArray(), userProfile.ProfilerService).ConfigureAwait(false);

         // Runs after the await, on whatever thread the continuation resumes on, since
         // ConfigureAwait(false) drops the captured context.
         for (int i = 0; i < parameters.Length; ++i)
         {
            if (byrefs[i])
               parameters[i] = httpParameters[i];
         }

         return (result, exception);
      }

      /// <summary>
      /// Serializes the per-call connection block in a fixed field order, which the server reads by
      /// position; a field reordered, added or dropped on only one side misaligns every field after
      /// it. Returns the bytes from the helper's ToArray.
      /// </summary>
      private object ConnectionInfoToStream(UserInfo userInfo, bool collectStatistics)
      {
         using (StreamWriterHelper connectionInfo = new StreamWriterHelper())
         {
            connectionInfo.WriteAsCRString(userInfo.UserName);	// Encrypted and sent in clear-text, but server will authenticate based on security token.
            connectionInfo.WriteAsCRString(string.Empty);		// Client Password. Always ignored.
            connectionInfo.WriteAsCRString(m_systemName);		// Client System ID
            connectionInfo.WriteAsCRString(userInfo.LoginType);	// Client LoginType
            // m_configurationVersion stays -1 until the constructor has read GetProxyStartupInfo,
            // so both calls the constructor makes send -1 in this field.
            connectionInfo.Write(m_configurationVersion);		// Client Version. This should be known at login time, and it should be valid from there.
            connectionInfo.Write((byte)1);							// Subscribe
            userInfo.WriteTimeZone(connectionInfo);				// Time Zone
            // Uses the same profiler state that decides, in the first two CallServerMethod
            // overloads, whether this block is flagged by-ref.
            connectionInfo.Write((byte)(collectStatistics ? 1 : 0));// Collect Statistics
            connectionInfo.Write((byte)1);							//iAttachToTask (always true)
            connectionInfo.WriteAsCRString(userInfo.UserAuthenticationProvider);	// User's authentication provider

            // The authentication info travels as BinaryFormatter bytes inside a variant. When it
            // is absent, a null variant is written instead, so the block always ends with this
            // field.
            if (userInfo.UserAuthenticationInfo != null)
            {
               // Serialize the user authentication information
               using (MemoryStream memoryStream = new MemoryStream())
               {
                  BinaryFormatter formatter = new BinaryFormatter();
                  formatter.Serialize(memoryStream, userInfo.UserAuthenticationInfo);
                  connectionInfo.WriteAsVariant(memoryStream.ToArray(), false);
               }
            }
            else
            {
               connectionInfo.WriteAsVariant(null, false);
            }

            return connectionInfo.ToArray(false);
         }
      }

      /// <summary>
      /// Drops this helper from the static map so the next Create for the same authority and system
      /// builds a fresh one, and clears metadata services cached for it. The key is rebuilt exactly
      /// as Create builds it. If the key is no longer in the map, nothing else is touched,
      /// including the metadata.
      /// </summary>
      internal void RemoveHelperObject()
      {
         using (WriteLockManager writeLockObj = new WriteLockManager(s_systemProxyHelperMapLock))
         {
            writeLockObj.Lock();
            // m_serverUrl is reduced to its authority, so the key matches the one Create computed
            // even though the full URL is stored.
            string systemProxyKey = string.Format(CultureInfo.InvariantCulture, "{0}_{1}", m_serverUrl.GetLeftPart(UriPartial.Authority), m_systemName);
            if (s_systemProxyHelperMap.ContainsKey(systemProxyKey))
            {
               s_systemProxyHelperMap.Remove(systemProxyKey);
               // The uppercase base URL and system name followed by an underscore form the leading
               // part of every key that GetMetadataCollection and GetMetaCollectionByMetaType
               // build for this server and system, across all users and security groups.
               MetadataService.Remove(string.Format(CultureInfo.InvariantCulture, "{0}_{1}_", m_baseServerUrl.ToUpperInvariant(), m_systemName.ToUpperInvariant()));
            }
         }
      }

      /// <summary>
      /// Looks up a table Id by name from the startup data. The map uses the default string
      /// comparer, so matching is case-sensitive; an unknown name returns null.
      /// </summary>
      internal Id GetTableId(string tableName)
      {
         Id result;

         if (m_tableNamesMap.TryGetValue(tableName, out result))
            return result;

         return null;
      }

      /// <summary>
      /// Unlike GetTableId, the indexer throws KeyNotFoundException when the column Id was not
      /// listed in the startup data.
      /// </summary>
      internal Id GetTableIdForColumnId(Id columnId)
      {
         return m_column2TableMap[columnId];
      }

      /// <summary>
      /// Returns the bundle for bundleId in the profile's culture, caching per culture LCID so one
      /// Id can hold a different bundle in each culture. A read lock serves cache hits. On a miss,
      /// an upgradeable lock rechecks, fetches from the server and upgrades to a write lock to
      /// store the result, so at most one thread fetches at a time while readers carry on.
      /// </summary>
      internal ResourceBundle GetResourceBundle(Id bundleId, UserProfile userProfile)
      {
         ResourceBundle result;

         Dictionary<Id, ResourceBundle> ldGroupMap = null;
         // Acquire a Reader lock and try to find the ResourceBundle
         using (ReadLockManager readLockObj = new ReadLockManager(m_resourceBundleMapLock))
         {
            readLockObj.Lock();
            // Two-level lookup, culture LCID first and then bundle Id. ldGroupMap keeps the
            // culture's inner map, or null, for reuse below.
            if (m_resourceBundleMap.TryGetValue(userProfile.CultureInfo.LCID, out ldGroupMap))
            {
               if (ldGroupMap.TryGetValue(bundleId, out result))
                  return result;
            }
         }

         using (UpgradeableLockManager upgradeableLockObj = new UpgradeableLockManager(m_resourceBundleMapLock))
         {
            // Acquire the lock. Someone else might have gotten ahead of me..
            upgradeableLockObj.Lock();
            // Recheck under the upgradeable lock, which only one thread can hold at a time, so two
            // threads that both missed under the read lock do not both fetch and Add the same Id.
            if (m_resourceBundleMap.TryGetValue(userProfile.CultureInfo.LCID, out ldGroupMap))
            {
               if (ldGroupMap.TryGetValue(bundleId, out result))
                  return result;
            }
            StreamReaderHelper byteReader = null;
            // The server call runs while the upgradeable lock is held, so any other thread that
            // needs the upgradeable or write side of this lock waits for it. The reader is
            // disposed even if the call or ResourceBundle.Create throws, and nothing is cached in
            // that case.
            try
            {
               // Get the ResourceBundle from the server
               byteReader = new StreamReaderHelper(CallServerMethod(true, userProfile, "GetLDGroup", bundleId.ToByteArray()) as byte[]);
               // Create the Resource Bundle
               result = ResourceBundle.Create(byteReader);
            }
            finally
            {
               if (byteReader != null)
                  byteReader.Dispose();
               byteReader = null;
            }

            // Entering the write lock while the upgradeable lock is held performs the upgrade,
            // after current readers drain. A null ldGroupMap means no bundle has been cached yet
            // for this culture.
            using (WriteLockManager writeLockObj = new WriteLockManager(m_resourceBundleMapLock))
            {
               // Upgrade to a Write lock
               writeLockObj.Lock();
               // Add the bundle to the Dictionary
               if (ldGroupMap == null)
               {
                  ldGroupMap = new Dictionary<Id, ResourceBundle>();
                  m_resourceBundleMap.Add(userProfile.CultureInfo.LCID, ldGroupMap);
               }
               // Keyed by the Id the bundle reports (result.Id), not by the requested bundleId.
               ldGroupMap.Add(result.Id, result);

               // Insert Name to ID map
               if (!m_resourceBundleNamesMap.ContainsKey(result.Name))
               {
                  // The name map is shared by all cultures and ignores case, so the first culture
                  // to load a bundle sets its name-to-Id entry and later cultures skip this step.
                  m_resourceBundleNamesMap.Add(result.Name, result.Id);
                  }
                  }
               }

         return result;
      }

      /// <summary>
      /// Resolves a bundle by name. A known name is turned into an Id and handed to the Id
      /// overload. An unknown name is fetched from the server by name, and the specific engine
      /// error code checked below yields null instead of an exception.
      /// </summary>
      internal ResourceBundle GetResourceBundle(string bundleName, UserProfile userProfile)
                                 
      {
         ResourceBundle result = null;
         Id bundleId;
         // Acquire a Reader lock and try to find the ID of the ResourceBundle
         using (ReadLockManager readLockObj = new ReadLockManager(m_resourceBundleMapLock))
         {
            readLockObj.Lock();
            if (m_resourceBundleNamesMap.TryGetValue(bundleName, out bundleId))
            {
               // The Id exists. Release the lock and call GetResourceBundle(Id)
               readLockObj.Unlock();
               // The read lock is released before recursing because the lock is created with
               // default settings, which forbid recursion, and GetResourceBundle(Id) takes the
               // same lock again.
               return GetResourceBundle(bundleId, userProfile);
            }
         }

         using (UpgradeableLockManager upgradeableLockObj = new UpgradeableLockManager(m_resourceBundleMapLock))
         {
            // Acquire the lock. Someone else might have gotten ahead of me..
            upgradeableLockObj.Lock();
            if (m_resourceBundleNamesMap.TryGetValue(bundleName, out bundleId))
            {
               // Released for the same reason: the Id overload would otherwise try to re-enter a
               // lock this thread already holds.
               upgradeableLockObj.Unlock();
               return GetResourceBundle(bundleId, userProfile);    // Someone else added it.
            }

            // One in-only argument, the bundle name; oByRef holds a single false flag, so nothing
            // is copied back.
            object[] oParams = new object[] { bundleName };
            bool[] oByRef = new bool[1];
            Exception exception;
            byte[] resourceBundleBytes =
                  this.CallServerMethod(true, userProfile, "GetLDGroup", oParams, oByRef, out exception) as byte[];
            // The out-exception overload is used so the engine error code can be inspected here;
            // any other EngineException code is rethrown unchanged.
            EngineException engineEx = exception as EngineException;
            if (engineEx != null)
            {
               if (engineEx.ErrorCode == -2147172336)
               {
                  // User has no access or No resource bundle exits with the given name
                  return null;
               }
               else
               {
                  throw engineEx;
               }
            }
            StreamReaderHelper byteReader = null;
            try
            {
               // Decoded the same way as in the Id overload, and disposed in finally whether or
               // not Create throws.
               byteReader = new StreamReaderHelper(resourceBundleBytes);
               result = ResourceBundle.Create(byteReader);
            }
            finally
            {
               if (byteReader != null)
                  byteReader.Dispose();
               byteReader = null;
            }

            // Here the name entry is added without a ContainsKey check. The recheck under the
            // upgradeable lock found the name absent, and the shown writes to this map happen only
            // while a thread holds that upgradeable lock.
            using (WriteLockManager writeLockObj = new WriteLockManager(m_resourceBundleMapLock))
            {
               // Upgrade to a Write lock
               writeLockObj.Lock();
               // Add the bundle to the Dictionary
               Dictionary<Id, ResourceBundle> ldGroupMap;
               // Creates the culture's inner map on first use, as the Id overload does.
               if (!m_resourceBundleMap.TryGetValue(userProfile.CultureInfo.LCID, out ldGroupMap))
               {
                  ldGroupMap = new Dictionary<Id, ResourceBundle>();
                  m_resourceBundleMap.Add(userProfile.CultureInfo.LCID, ldGroupMap);
               }
               ldGroupMap.Add(result.Id, result);
               m_resourceBundleNamesMap.Add(result.Name, result.Id);
            }

            return result;
         }
      }

      /// <summary>
      /// -1 until the constructor reads the real value; sent in every connection-info block.
      /// </summary>
      private int m_configurationVersion = -1;
      /// <summary>
      /// Table name to table Id from the startup data, filled only by the constructor and matched
      /// case-sensitively.
      /// </summary>
      private Dictionary<string, Id> m_tableNamesMap = new Dictionary<string, Id>();
      /// <summary>
      /// Each column Id to the Id of its owning table, read from the same startup data.
      /// </summary>
      private Dictionary<Id, Id> m_column2TableMap = new Dictionary<Id, Id>();
      /// <summary>
      /// Outer key is the culture LCID, inner key the bundle's own Id; guarded by
      /// m_resourceBundleMapLock.
      /// </summary>
      private Dictionary<int, Dictionary<Id, ResourceBundle>> m_resourceBundleMap =
                        new Dictionary<int, Dictionary<Id, ResourceBundle>>();	// Maps Culture-Resource Bundles
      /// <summary>
      /// Shared by all cultures; guarded by the same lock as the bundle map.
      /// </summary>
      private Dictionary<string, Id> m_resourceBundleNamesMap =
         new Dictionary<string, Id>(StringComparer.OrdinalIgnoreCase);           // Maps ResourceBundleName to Id
      /// <summary>
      /// Created with default settings, so a thread may not re-enter it; the name overload relies
      /// on releasing it before calling the Id overload.
      /// </summary>
      private ReaderWriterLockSlim m_resourceBundleMapLock = new ReaderWriterLockSlim();

      /// <summary>
      /// Private, so instances come only from Create. It makes two server calls in order:
      /// GetServerVersion to check compatibility, then GetProxyStartupInfo to load configuration
      /// and schema data. Both use the UserInfo overload because no UserProfile exists yet, and
      /// both send a configuration version of -1.
      /// </summary>
      private SystemProxyHelper(Uri serverUrl, string systemName, UserInfo userInfo, ProfilerService profilerService)
      {
         m_systemName = systemName;
         m_serverUrl = serverUrl;
         // Keeps only scheme, host and port. The path of serverUrl is dropped, so every HTTPProxy
         // call goes to the authority and is keyed by it.
         m_baseServerUrl = serverUrl.GetLeftPart(UriPartial.Authority);
         m_tokenCredential = userInfo.TokenAuthenticationAccount;

         // Convert.ToInt32 turns a null reply into 0, which then fails the range check below.
         m_serverVersion = Convert.ToInt32(CallServerMethod(true, userInfo, "GetServerVersion", profilerService));
         // Accepts the inclusive range SERVER_VERSION_SP11 to SERVER_VERSION, 611 to 613: a server
         // reporting 612 passes, while 610 or 614 throws an EngineException and no helper is
         // created.
         if (m_serverVersion < SERVER_VERSION_SP11 || m_serverVersion > SERVER_VERSION)
         {
            throw new EngineException(CoreResource.UnsupportedServerVersion, -2147172260);
         }

         // The startup stream is read strictly in order: configuration version, client system
         // information, data dictionary, table and column schema, then three key Ids. The server
         // must write it in the same order.
         using (StreamReaderHelper reader = new StreamReaderHelper((byte[])CallServerMethod(true, userInfo, "GetProxyStartupInfo", profilerService)))
         {
            m_configurationVersion = reader.ReadInt();
            m_clientSystemInformation = new ClientSystemInformation(reader, m_systemName);
            m_dataDictionary = new DataDictionary(reader);

            // For each table: Id bytes, the name, a column count, then that many column Ids. A
            // repeated table name or column Id makes Dictionary.Add throw, and the constructor
            // fails with it.
            int metaTables = reader.ReadInt();
            for (int i = 0; i < metaTables; ++i)
            {
               Id tableId = Id.Create(reader.ReadBytes(Id.IdLength));
               string tableName = reader.ReadAsCRString();
               m_tableNamesMap.Add(tableName, tableId);
               int metaColumns = reader.ReadInt();
               for (int j = 0; j < metaColumns; ++j)
               {
                  Id columnId = Id.Create(reader.ReadBytes(Id.IdLength));

                  m_column2TableMap.Add(columnId, tableId);
               }

            }
            // The last three Ids in the stream, in this fixed order.
            m_usersTableKeyId = Id.Create(reader.ReadBytes(Id.IdLength));
            m_webContactsTableKeyId = Id.Create(reader.ReadBytes(Id.IdLength));
            m_contactsTableKeyId = Id.Create(reader.ReadBytes(Id.IdLength));
         }
      }

      /// <summary>
      /// Runs a method of the server task attached to a data template, through Execute2. Slots: [0]
      /// server exception bytes (out), [1] parameter list (in and out), [2] method name, [3]
      /// template Id bytes. Serialized exception bytes in slot 0 win over a transport exception,
      /// and the parameter list is updated only when neither is present.
      /// </summary>
      internal void ExecuteServerTask(UserProfile userProfile, DataTemplate template, string methodName, ParameterList parameters)
      {
         if (userProfile == null)
         {
            throw new ArgumentNullException("userProfile");
         }

         if (template == null)
         {
            throw new ArgumentNullException("template");
         }

         if (string.IsNullOrEmpty(methodName))
         {
            throw new ArgumentNullException("methodName");
         }

         // A null or empty ParameterList is sent as null rather than as its ParameterListObject.
         object parameterList = parameters != null && parameters.Count > 0 ? parameters.ParameterListObject : null;
         object[] httpParameters = new object[] { null, parameterList, methodName, template.Id.ToByteArray() };
         bool[] byRefParameters = new bool[] { true, true, false, false };

         // readAccess is passed as the inverse of this flag: tasks that transact their execute
         // method go with readAccess false, and all others, including templates without a server
         // task, go with true.
         bool shouldTransactExecuteMethod = false;
         if (template.ServerTask != null)
         {
            shouldTransactExecuteMethod = template.ServerTask.ShouldTransactExecuteMethod;
         }

         Exception ex;

         // Statistics cover only the server call itself; the finally block stops collection even
         // if CallServerMethod throws, for example from the credential check.
         if (userProfile.ProfilerService.HasActiveOperation)
         {
            // Example: task Orders and method Save give the label Execute2(Orders.Save); a null
            // ServerTask leaves the name empty, giving Execute2(.Save).
            string callType = "Execute2(" + template.ServerTask?.Name + "." + methodName + ")";
            userProfile.ProfilerService.ActiveOperation.StartCollectingServerCallStatistics(callType);
         }

         try
         {
            // The out-exception overload is used because slot 0 must still be read after a failed
            // call.
            this.CallServerMethod(!shouldTransactExecuteMethod, userProfile, "Execute2", httpParameters, byRefParameters, out ex);
         }
         finally
         {
            if (userProfile.ProfilerService.HasActiveOperation)
            {
               userProfile.ProfilerService.ActiveOperation.StopCollectingServerCallStatistics(null);
            }
         }

         // Slot 0 is non-null when something came back there; those bytes are deserialized and
         // thrown in place of any transport exception.
         if (httpParameters[0] != null)
         {
            throw DeserializeException((byte[])httpParameters[0]);
         }
         else if (ex != null)
         {
            throw ex;
         }
         // we need to update the value of ParameterList.ParameterListObject so that client has all updated values.
         if (parameters != null)
         {
            // Slot 1 is written back even when an empty list was sent as null, so the list takes
            // whatever the server returned there.
            parameters.ParameterListObject = httpParameters[1];
         }
      }

      /// <summary>
      /// Async form of the template overload. Its argument checks run inside the async method, so
      /// callers see those exceptions when awaiting the task, not at the call.
      /// </summary>
      internal async Task ExecuteServerTaskAsync(UserProfile userProfile, DataTemplate template, string methodName, ParameterList parameters)
      {
         if (userProfile == null)
         {
            throw new ArgumentNullException("userProfile");
         }

         if (template == null)
         {
            throw new ArgumentNullException("template");
         }

         if (string.IsNullOrEmpty(methodName))
         {
            throw new ArgumentNullException("methodName");
         }

         // Empty lists are sent as null here too; the slots match the synchronous template
         // overload.
         object parameterList = parameters != null && parameters.Count > 0 ? parameters.ParameterListObject : null;
         object[] callParams = new object[] { null, parameterList, methodName, template.Id.ToByteArray() };
         bool[] byRefParameters = new bool[] { true, true, false, false };

         bool shouldTransactExecuteMethod = false;
         if (template.ServerTask != null)
         {
            shouldTransactExecuteMethod = template.ServerTask.ShouldTransactExecuteMethod;
         }

         (object result, Exception exception) logicalServerMethodResults;

         if (userProfile.ProfilerService.HasActiveOperation)
         {
            string callType = "Execute2(" + template.ServerTask?.Name + "." + methodName + ")";
            userProfile.ProfilerService.ActiveOperation.StartCollectingServerCallStatistics(callType);
         }

         try
         {
            // The transport exception comes back in the tuple instead of being thrown, so the
            // checks below decide what surfaces to the caller.
            logicalServerMethodResults = await this.CallServerMethodAsync(!shouldTransactExecuteMethod, userProfile, "Execute2", callParams, byRefParameters).ConfigureAwait(false);
         }
         finally
         {
            if (userProfile.ProfilerService.HasActiveOperation)
            {
               userProfile.ProfilerService.ActiveOperation.StopCollectingServerCallStatistics(null);
            }
         }

         // Same order as the synchronous version: server exception bytes first, then the transport
         // exception, and only then the parameter list write-back.
         if (callParams[0] != null)
         {
            throw DeserializeException((byte[])callParams[0]);
         }
         else if (logicalServerMethodResults.exception != null)
         {
            throw logicalServerMethodResults.exception;
         }
         // we need to update the value of ParameterList.ParameterListObject so that client has all updated values.
         if (parameters != null)
         {
            parameters.ParameterListObject = callParams[1];
         }
      }

      /// <summary>
      /// Runs a named server script method through ExecuteServerScript2. It uses the same slot
      /// layout as the template overload, with slot 3 holding the task name instead of template Id
      /// bytes. It always sends readAccess true, since there is no template to supply a transaction
      /// flag.
      /// </summary>
      internal void ExecuteServerTask(UserProfile userProfile, string taskName, string methodName, ParameterList parameters)
      {
         if (userProfile == null)
         {
            throw new ArgumentNullException("userProfile");
         }

         if (string.IsNullOrEmpty(taskName))
         {
            throw new ArgumentNullException("taskName");
         }

         if (string.IsNullOrEmpty(methodName))
         {
            throw new ArgumentNullException("methodName");
         }

         object parameterList = parameters != null && parameters.Count > 0 ? parameters.ParameterListObject : null;
         object[] httpParameters = new object[] { null, parameterList, methodName, taskName };
         bool[] byRefParameters = new bool[] { true, true, false, false };

         Exception exception;
         if (userProfile.ProfilerService.HasActiveOperation)
         {
            // Example: task Sync and method Run give the label ExecuteServerScript2(Sync.Run).
            string callType = "ExecuteServerScript2(" + taskName + "." + methodName + ")";
            userProfile.ProfilerService.ActiveOperation.StartCollectingServerCallStatistics(callType);
         }

         try
         {
            this.CallServerMethod(true, userProfile, "ExecuteServerScript2", httpParameters, byRefParameters, out exception);
         }
         finally
         {
            if (userProfile.ProfilerService.HasActiveOperation)
            {
               userProfile.ProfilerService.ActiveOperation.StopCollectingServerCallStatistics(null);
            }
         }

         // A transport exception is thrown only when slot 0 is empty, and the parameter list is
         // written back only when both are empty.
         if (httpParameters[0] != null)
         {
            throw DeserializeException((byte[])httpParameters[0]);
         }
         else if (exception != null)
         {
            throw exception;
         }
         // we need to update the value of ParameterList.ParameterListObject so that client has all updated values.
         if (parameters != null)
         {
            parameters.ParameterListObject = httpParameters[1];
         }
      }

      /// <summary>
      /// Async form of the script overload. Exceptions from the argument checks and from the server
      /// both reach the caller through the awaited task.
      /// </summary>
      internal async Task ExecuteServerTaskAsync(UserProfile userProfile, string taskName, string methodName, ParameterList parameters)
      {
         if (userProfile == null)
         {
            throw new ArgumentNullException("userProfile");
         }

         if (string.IsNullOrEmpty(taskName))
         {
            throw new ArgumentNullException("taskName");
         }

         if (string.IsNullOrEmpty(methodName))
         {
            throw new ArgumentNullException("methodName");
         }

         object parameterList = parameters != null && parameters.Count > 0 ? parameters.ParameterListObject : null;
         object[] callParams = new object[] { null, parameterList, methodName, taskName };
         bool[] byRefParameters = new bool[] { true, true, false, false };

         (object result, Exception exception) logicalServerMethodResults;

         if (userProfile.ProfilerService.HasActiveOperation)
         {
            string callType = "ExecuteServerScript2(" + taskName + "." + methodName + ")";
            userProfile.ProfilerService.ActiveOperation.StartCollectingServerCallStatistics(callType);
         }

         try
         {
            // As in the synchronous version, readAccess is always true for script calls.
            logicalServerMethodResults = await this.CallServerMethodAsync(true, userProfile, "ExecuteServerScript2", callParams, byRefParameters).ConfigureAwait(false);
         }
         finally
         {
            if (userProfile.ProfilerService.HasActiveOperation)
            {
               userProfile.ProfilerService.ActiveOperation.StopCollectingServerCallStatistics(null);
            }
         }

         if (callParams[0] != null)
         {
            throw DeserializeException((byte[])callParams[0]);
         }
         else if (logicalServerMethodResults.exception != null)
         {
            throw logicalServerMethodResults.exception;
         }
         // we need to update the value of ParameterList.ParameterListObject so that client has all updated values.
         if (parameters != null)
         {
            parameters.ParameterListObject = callParams[1];
         }
      }

      /// <summary>
      /// Calls a server task method with typed arguments through ExecuteServerTask2. Task name,
      /// method name, the type array and the argument array are BinaryFormatter-serialized, in that
      /// order, into one payload in slot 4. Slot 0 is a by-ref flag sent as false, and slot 1
      /// receives the reply buffer. Positions whose type IsByRef get their returned values written
      /// into parameters.
      /// </summary>
      internal object ExecuteServerTask(UserProfile userProfile, string taskName, string methodName,
                                        Type[] parameterTypes, object[] parameters)
      {
         if (userProfile == null)
         {
            throw new ArgumentNullException("userProfile");
         }

         if (String.IsNullOrEmpty(taskName))
         {
            throw new ArgumentNullException("taskName");
         }

         if (String.IsNullOrEmpty(methodName))
         {
            throw new ArgumentNullException("methodName");
         }

         if (parameterTypes == null)
         {
            throw new ArgumentNullException("parameterTypes");
         }

         if (parameters == null)
         {
            throw new ArgumentNullException("parameters");
         }

         // Checked up front because the reply is decoded by walking parameterTypes and writing
         // into parameters at the same index.
         if (parameterTypes.Length != parameters.Length)
         {
            throw new ArgumentException(CoreResource.ParameterCountMismatch, "parameters");
         }

         byte[] paramBytes;
         // One formatter, with SafeSerializationBinder.Instance as its binder, both writes the
         // request payload and reads the reply below.
         BinaryFormatter formatter = new BinaryFormatter { Binder = SafeSerializationBinder.Instance };
         using (MemoryStream paramBuffer = new MemoryStream())
         {
            formatter.Serialize(paramBuffer, taskName);
            formatter.Serialize(paramBuffer, methodName);
            formatter.Serialize(paramBuffer, parameterTypes);
            formatter.Serialize(paramBuffer, parameters);
            paramBytes = paramBuffer.ToArray();
         }

         // Five slots, of which only slots 0 and 1 are by-ref; slots 2 and 3 carry the method and
         // task names outside the payload as well.
         object[] httpParameters = new object[] { false /* CanExecuteWithTriggers */, null /* InstanceResult */,
                                                      methodName, taskName, paramBytes };
         bool[] byRefParameters = new bool[] { true, true, false, false, false };

         Exception exception;
         if (userProfile.ProfilerService.HasActiveOperation)
         {
            string callType = "ExecuteServerTask2(" + taskName + "." + methodName + ")";
            userProfile.ProfilerService.ActiveOperation.StartCollectingServerCallStatistics(callType);
         }

         try
         {
            this.CallServerMethod(true, userProfile, "ExecuteServerTask2", httpParameters, byRefParameters, out exception);
         }
         finally
         {
            if (userProfile.ProfilerService.HasActiveOperation)
            {
               userProfile.ProfilerService.ActiveOperation.StopCollectingServerCallStatistics(null);
            }
         }

         // Exception occurred? If so, re-throw it now.
         if (httpParameters[1] == null && exception != null)
         {
            throw exception;
         }

         // Reply layout: a hasException bool, followed by the serialized exception when it is
         // true. Otherwise an isNull bool comes next, then the result unless it is null, then for
         // each by-ref parameter in order an isNull bool and the value unless null. Reads must
         // follow the server's writes exactly.
         using (MemoryStream paramBuffer = new MemoryStream(httpParameters[1] as byte[]))
         {
            bool hasException = (bool)formatter.Deserialize(paramBuffer);
            if (hasException)
            {
               // Another think about Exceptions - if the Server actually ran
               // the script, but threw an Exception, we still might need to read
               // back any ByRef values.  Throwing here makes it difficult, and
               // should not be used if you care about ByRefs that much.
               throw (Exception)formatter.Deserialize(paramBuffer);
            }
            else if (exception != null)
            {
               // A transport exception is thrown only when the reply reports no server exception,
               // so a server-side exception takes precedence when both exist.
               throw exception;
            }

            // Example: types {int, String&} with arguments {5, "a"}. After the result, a single
            // isNull/value pair is read and stored into parameters[1]; parameters[0] is left as it
            // was.
            bool isNull = (bool)formatter.Deserialize(paramBuffer);
            object result = isNull ? null : formatter.Deserialize(paramBuffer);
            for (int i = 0; i < parameterTypes.Length; ++i)
               if (parameterTypes[i].IsByRef)
               {
                  isNull = (bool)formatter.Deserialize(paramBuffer);
                  parameters[i] = isNull ? null : formatter.Deserialize(paramBuffer);
               }
            return result;
         }
      }

      /// <summary>
      /// Async form of the typed server-task call, with the same payload and reply layout;
      /// exceptions from the argument checks are delivered through the returned task.
      /// </summary>
      internal async Task<object> ExecuteServerTaskAsync(UserProfile userProfile, string taskName, string methodName,
                                        Type[] parameterTypes, object[] parameters)
      {
         if (userProfile == null)
         {
            throw new ArgumentNullException("userProfile");
         }

         if (String.IsNullOrEmpty(taskName))
         {
            throw new ArgumentNullException("taskName");
         }

         if (String.IsNullOrEmpty(methodName))
         {
            throw new ArgumentNullException("methodName");
         }

         if (parameterTypes == null)
         {
            throw new ArgumentNullException("parameterTypes");
         }

         if (parameters == null)
         {
            throw new ArgumentNullException("parameters");
         }

         if (parameterTypes.Length != parameters.Length)
         {
            throw new ArgumentException(CoreResource.ParameterCountMismatch, "parameters");
         }

         byte[] paramBytes;
         BinaryFormatter formatter = new BinaryFormatter { Binder = SafeSerializationBinder.Instance };
         using (MemoryStream paramBuffer = new MemoryStream())
         {
            formatter.Serialize(paramBuffer, taskName);
            formatter.Serialize(paramBuffer, methodName);
            formatter.Serialize(paramBuffer, parameterTypes);
            formatter.Serialize(paramBuffer, parameters);
            paramBytes = paramBuffer.ToArray();
         }

         object[] callParams = new object[] { false /* CanExecuteWithTriggers */, null /* InstanceResult */,
                                                      methodName, taskName, paramBytes };
         bool[] byRefParameters = new bool[] { true, true, false, false, false };

         (object result, Exception exception) logicalServerMethodResults;

         if (userProfile.ProfilerService.HasActiveOperation)
         {
            string callType = "ExecuteServerTask2(" + taskName + "." + methodName + ")";
            userProfile.ProfilerService.ActiveOperation.StartCollectingServerCallStatistics(callType);
         }

         try
         {
            logicalServerMethodResults = await this.CallServerMethodAsync(true, userProfile, "ExecuteServerTask2", callParams, byRefParameters).ConfigureAwait(false);
         }
         finally
         {
            if (userProfile.ProfilerService.HasActiveOperation)
            {
               userProfile.ProfilerService.ActiveOperation.StopCollectingServerCallStatistics(null);
            }
         }

         // Exception occurred? If so, re-throw it now.
         if (callParams[1] == null && logicalServerMethodResults.exception != null)
         {
            throw logicalServerMethodResults.exception;
         }

         // Decoded exactly like the synchronous typed reply, including the precedence of a server
         // exception over the transport exception.
         using (MemoryStream paramBuffer = new MemoryStream(callParams[1] as byte[]))
         {
            bool hasException = (bool)formatter.Deserialize(paramBuffer);
            if (hasException)
            {
               // Another think about Exceptions - if the Server actually ran
               // the script, but threw an Exception, we still might need to read
               // back any ByRef values.  Throwing here makes it difficult, and
               // should not be used if you care about ByRefs that much.
               throw (Exception)formatter.Deserialize(paramBuffer);
            }
            else if (logicalServerMethodResults.exception != null)
            {
               throw logicalServerMethodResults.exception;
            }

            bool isNull = (bool)formatter.Deserialize(paramBuffer);
            object result = isNull ? null : formatter.Deserialize(paramBuffer);
            for (int i = 0; i < parameterTypes.Length; ++i)
               if (parameterTypes[i].IsByRef)
               {
                  isNull = (bool)formatter.Deserialize(paramBuffer);
                  parameters[i] = isNull ? null : formatter.Deserialize(paramBuffer);
               }
            return result;
         }
      }

      /// <summary>
      /// Calls a method of a server extension class through ExecuteServerExtension2. It follows the
      /// typed task call, but serializes file name, class name, method name, types and arguments in
      /// that order and sends six slots, with the payload last.
      /// </summary>
      internal object ExecuteServerExtension(UserProfile userProfile, string fileName, string className, string methodName,
                                     Type[] parameterTypes, object[] parameters)
      {
         if (userProfile == null)
         {
            throw new ArgumentNullException("userProfile");
         }

         if (String.IsNullOrEmpty(fileName))
         {
            throw new ArgumentNullException("fileName");
         }

         if (String.IsNullOrEmpty(className))
         {
            throw new ArgumentNullException("className");
         }

         if (String.IsNullOrEmpty(methodName))
         {
            throw new ArgumentNullException("methodName");
         }

         if (parameterTypes == null)
         {
            throw new ArgumentNullException("parameterTypes");
         }

         if (parameters == null)
         {
            throw new ArgumentNullException("parameters");
         }

         if (parameterTypes.Length != parameters.Length)
         {
            throw new ArgumentException(CoreResource.ParameterCountMismatch, "parameters");
         }

         byte[] paramBytes;
         BinaryFormatter formatter = new BinaryFormatter { Binder = SafeSerializationBinder.Instance };
         using (MemoryStream paramBuffer = new MemoryStream())
         {
            formatter.Serialize(paramBuffer, fileName);
            formatter.Serialize(paramBuffer, className);
            formatter.Serialize(paramBuffer, methodName);
            formatter.Serialize(paramBuffer, parameterTypes);
            formatter.Serialize(paramBuffer, parameters);
            paramBytes = paramBuffer.ToArray();
         }

         object[] httpParameters = new object[] { false /* CanExecuteWithTriggers */, null /* InstanceResult */,
                                                      methodName, className, fileName, paramBytes };
         // Only slots 0 and 1 are by-ref, as in the typed task call.
         bool[] byRefParameters = new bool[] { true, true, false, false, false, false };

         Exception exception;
         if (userProfile.ProfilerService.HasActiveOperation)
         {
            // The label uses class and method only, for example
            // ExecuteServerExtension2(Pricing.Quote); the file name is not included.
            string callType = "ExecuteServerExtension2(" + className + "." + methodName + ")";
            userProfile.ProfilerService.ActiveOperation.StartCollectingServerCallStatistics(callType);
         }

         try
         {
            this.CallServerMethod(true, userProfile, "ExecuteServerExtension2", httpParameters, byRefParameters, out exception);
         }
         finally
         {
            if (userProfile.ProfilerService.HasActiveOperation)
            {
               userProfile.ProfilerService.ActiveOperation.StopCollectingServerCallStatistics(null);
            }
         }

         // Exception occurred? If so, re-throw it now.
         if (httpParameters[1] == null && exception != null)
         {
            throw exception;
         }

         // Decoded with the same reply layout as the typed task call.
         using (MemoryStream paramBuffer = new MemoryStream(httpParameters[1] as byte[]))
         {
            bool hasException = (bool)formatter.Deserialize(paramBuffer);
            if (hasException)
            {
               // Another think about Exceptions - if the Server actually ran
               // the script, but threw an Exception, we still might need to read
               // back any ByRef values.  Throwing here makes it difficult, and
               // should not be used if you care about ByRefs that much.
               throw (Exception)formatter.Deserialize(paramBuffer);
            }
            else if (exception != null)
            {
               throw exception;
            }

            bool isNull = (bool)formatter.Deserialize(paramBuffer);
            object result = isNull ? null : formatter.Deserialize(paramBuffer);
            for (int i = 0; i < parameterTypes.Length; ++i)
               if (parameterTypes[i].IsByRef)
               {
                  isNull = (bool)formatter.Deserialize(paramBuffer);
                  parameters[i] = isNull ? null : formatter.Deserialize(paramBuffer);
               }
            return result;
         }
      }

      /// <summary>
      /// Async form of the extension call, with the same payload, slots and reply decoding.
      /// </summary>
      internal async Task<object> ExecuteServerExtensionAsync(UserProfile userProfile, string fileName, string className, string methodName,
                                     Type[] parameterTypes, object[] parameters)
      {
         if (userProfile == null)
         {
            throw new ArgumentNullException("userProfile");
         }

         if (String.IsNullOrEmpty(fileName))
         {
            throw new ArgumentNullException("fileName");
         }

         if (String.IsNullOrEmpty(className))
         {
            throw new ArgumentNullException("className");
         }

         if (String.IsNullOrEmpty(methodName))
         {
            throw new ArgumentNullException("methodName");
         }

         if (parameterTypes == null)
         {
            throw new ArgumentNullException("parameterTypes");
         }

         if (parameters == null)
         {
            throw new ArgumentNullException("parameters");
         }

         if (parameterTypes.Length != parameters.Length)
         {
            throw new ArgumentException(CoreResource.ParameterCountMismatch, "parameters");
         }

         byte[] paramBytes;
         BinaryFormatter formatter = new BinaryFormatter { Binder = SafeSerializationBinder.Instance };
         using (MemoryStream paramBuffer = new MemoryStream())
         {
            formatter.Serialize(paramBuffer, fileName);
            formatter.Serialize(paramBuffer, className);
            formatter.Serialize(paramBuffer, methodName);
            formatter.Serialize(paramBuffer, parameterTypes);
            formatter.Serialize(paramBuffer, parameters);
            paramBytes = paramBuffer.ToArray();
         }

         object[] callParams = new object[] { false /* CanExecuteWithTriggers */, null /* InstanceResult */,
                                                      methodName, className, fileName, paramBytes };
         bool[] byRefParameters = new bool[] { true, true, false, false, false, false };

         (object result, Exception exception) logicalServerMethodResults;

         if (userProfile.ProfilerService.HasActiveOperation)
         {
            string callType = "ExecuteServerExtension2(" + className + "." + methodName + ")";
            userProfile.ProfilerService.ActiveOperation.StartCollectingServerCallStatistics(callType);
         }

         try
         {
            logicalServerMethodResults = await this.CallServerMethodAsync(true, userProfile, "ExecuteServerExtension2", callParams, byRefParameters).ConfigureAwait(false);
         }
         finally
         {
            if (userProfile.ProfilerService.HasActiveOperation)
            {
               userProfile.ProfilerService.ActiveOperation.StopCollectingServerCallStatistics(null);
            }
         }

         // Exception occurred? If so, re-throw it now.
         if (callParams[1] == null && logicalServerMethodResults.exception != null)
         {
            throw logicalServerMethodResults.exception;
         }

         using (MemoryStream paramBuffer = new MemoryStream(callParams[1] as byte[]))
         {
            bool hasException = (bool)formatter.Deserialize(paramBuffer);
            if (hasException)
            {
               // Another think about Exceptions - if the Server actually ran
               // the script, but threw an Exception, we still might need to read
               // back any ByRef values.  Throwing here makes it difficult, and
               // should not be used if you care about ByRefs that much.
               throw (Exception)formatter.Deserialize(paramBuffer);
            }
            else if (logicalServerMethodResults.exception != null)
            {
               throw logicalServerMethodResults.exception;
            }

            bool isNull = (bool)formatter.Deserialize(paramBuffer);
            object result = isNull ? null : formatter.Deserialize(paramBuffer);
            for (int i = 0; i < parameterTypes.Length; ++i)
               if (parameterTypes[i].IsByRef)
               {
                  isNull = (bool)formatter.Deserialize(paramBuffer);
                  parameters[i] = isNull ? null : formatter.Deserialize(paramBuffer);
               }
            return result;
         }
      }

      /// <summary>
      /// The full URL passed to Create, path included, unlike m_baseServerUrl.
      /// </summary>
      internal Uri ServerUrl
      {
         get
         {
            return m_serverUrl;
         }
      }

      /// <summary>
      /// Fetches the user's profile stream through the UserInfo overload and has UserProfile.Create
      /// build the profile. It passes this helper and two delegates the profile can later use to
      /// load metadata collections through GetMetadataCollection and GetMetaCollectionByMetaType.
      /// </summary>
      internal UserProfile GetUserProfile(UserInfo userInfo, ProfilerService profilerService)
      {
         if (userInfo == null)
         {
            throw new ArgumentNullException("userInfo");
         }

         if (profilerService == null)
         {
            throw new ArgumentNullException("profilerService");
         }

         using (StreamReaderHelper reader = new StreamReaderHelper(
                              (byte[])CallServerMethod(true, userInfo, "GetUserProfile", profilerService)))
         {
            return UserProfile.Create(reader, this,
                                      userInfo,
                                      new GetMetaCollectionDelegate(GetMetadataCollection),
                                      new GetMetaCollectionDelegate(GetMetaCollectionByMetaType),
                                      profilerService);
         }
      }

      /// <summary>
      /// Read from the startup stream in the constructor.
      /// </summary>
      internal SystemInformation SystemInformation
      {
         get
         {
            return m_clientSystemInformation;
         }
      }

      /// <summary>
      /// The value returned by GetServerVersion, already checked by the constructor to lie between
      /// 611 and 613.
      /// </summary>
      internal int ServerVersion
      {
         get
         {
            return m_serverVersion;
         }
      }

      /// <summary>
      /// Sends SQLSearch with three in-only arguments: the return column's Id bytes, the search
      /// value and the search column's Id bytes. It returns the server's reply unchanged. A null
      /// search value goes as DBNull.Value, an Id as its byte array, and any other value unchanged.
      /// </summary>
      internal object GetDataValue(UserProfile userProfile, Column searchColumn, object searchValue, Column returnColumn)
      {
         if (searchValue == null)
            searchValue = DBNull.Value;

         Id idSearchValue = searchValue as Id;
         object oSearchPayload = idSearchValue != null ? idSearchValue.ToByteArray() : searchValue;
         return this.CallServerMethod(true, userProfile, "SQLSearch",
               new object[] { returnColumn.Id.ToByteArray(), oSearchPayload, searchColumn.Id.ToByteArray() },
               new bool[3]);
      }

      private IMetadataCollection LoadMetaCollection(Type type, bool typeIsCollection, UserProfile userProfile)
      {
         // Sends the collection flag and the type's full name, with neither by-ref.
         object result = CallServerMethod(true, userProfile, "GetMetaCollection", new object[] { typeIsCollection, type.FullName }, new bool[2]);

         // The reply bytes are deserialized with a formatter using
         // SafeSerializationBinder.Instance and cast to IMetadataCollection.
         using (MemoryStream ms = new MemoryStream(result as byte[]))
         {
            BinaryFormatter formatter = new BinaryFormatter { Binder = SafeSerializationBinder.Instance };
            return (IMetadataCollection)formatter.Deserialize(ms);
         }
      }

      /// <summary>
      /// Finds or creates the MetadataService for this server, system, user and security-group
      /// hash, then asks it for the collection of the given type, passing LoadMetaCollection as the
      /// loader. Lookup and creation go through s_metadataServiceLock, which is static and so
      /// shared by every helper.
      /// </summary>
      private IMetadataCollection GetMetadataCollection(Type type, int loginType, UserProfile userProfile)
      {

         MetadataService metadataService;
         // Key shape: uppercase base URL, underscore, uppercase system name, underscore, user Id,
         // underscore, security-groups hash. Two users in the same groups still get separate
         // services, because the user Id is part of the key.
         string metadataServiceKey = string.Format(CultureInfo.InvariantCulture, "{0}_{1}_{2}_{3}",
               m_baseServerUrl.ToUpperInvariant(), m_systemName.ToUpperInvariant(), userProfile.UserId.ToString(), userProfile.SecurityGroupsHash);

         // Acquire a Reader lock and try to find the required MetadataService.
         using (ReadLockManager readLockObj = new ReadLockManager(s_metadataServiceLock))
         {
            readLockObj.Lock();
            if (MetadataService.TryGetMetadataService(metadataServiceKey, out metadataService) == true)
            {
               // On a hit the collection is fetched while the read lock is still held.
               return metadataService.GetMetaCollection(type, new LoadMetaCollection(LoadMetaCollection));
            }
         }

         using (UpgradeableLockManager upgradeableLockObj = new UpgradeableLockManager(s_metadataServiceLock))
         {
            // Acquire the lock. Someone else might have gotten ahead of me..
            upgradeableLockObj.Lock();
            if (MetadataService.TryGetMetadataService(metadataServiceKey, out metadataService) == true)
            {
               return metadataService.GetMetaCollection(type, new LoadMetaCollection(LoadMetaCollection));    // Someone else added it.
            }

            using (WriteLockManager writeLockObj = new WriteLockManager(s_metadataServiceLock))
            {
               // Upgrade to a Write lock
               writeLockObj.Lock();
               // The factory lambda captures the userProfile of whichever caller creates the
               // service.
               metadataService = MetadataService.CreateMetadataService(metadataServiceKey, () => userProfile);
            }
         }

         // Only the creating path fetches the collection after the locks are released; the two
         // early returns above call GetMetaCollection while still holding the read or upgradeable
         // lock.
         return metadataService.GetMetaCollection(type, new LoadMetaCollection(LoadMetaCollection));
      }

      /// <summary>
      /// Same key, lock and find-or-create sequence as GetMetadataCollection, but it asks the
      /// service for collections by meta type; both methods share the same services.
      /// </summary>
      private IMetadataCollection GetMetaCollectionByMetaType(Type type, int loginType, UserProfile userProfile)
      {
         MetadataService metadataService;
         string metadataServiceKey = string.Format(CultureInfo.InvariantCulture, "{0}_{1}_{2}_{3}",
               m_baseServerUrl.ToUpperInvariant(), m_systemName.ToUpperInvariant(), userProfile.UserId.ToString(), userProfile.SecurityGroupsHash);

         // Acquire a Reader lock and try to find the required MetadataService.
         using (ReadLockManager readLockObj = new ReadLockManager(s_metadataServiceLock))
         {
            readLockObj.Lock();
            if (MetadataService.TryGetMetadataService(metadataServiceKey, out metadataService) == true)
            {
               return metadataService.GetMetaCollectionByMetaType(type, new LoadMetaCollection(LoadMetaCollection));
            }
         }

         using (UpgradeableLockManager upgradeableLockObj = new UpgradeableLockManager(s_metadataServiceLock))
         {
            // Acquire the lock. Someone else might have gotten ahead of me..
            upgradeableLockObj.Lock();
            if (MetadataService.TryGetMetadataService(metadataServiceKey, out metadataService) == true)
            {
               return metadataService.GetMetaCollectionByMetaType(type, new LoadMetaCollection(LoadMetaCollection));    // Someone else added it.
            }

            using (WriteLockManager writeLockObj = new WriteLockManager(s_metadataServiceLock))
            {
               // Upgrade to a Write lock
               writeLockObj.Lock();
               metadataService = MetadataService.CreateMetadataService(metadataServiceKey, () => userProfile);
            }
         }

         return metadataService.GetMetaCollectionByMetaType(type, new LoadMetaCollection(LoadMetaCollection));
      }

      /// <summary>
      /// Oldest server version the constructor accepts.
      /// </summary>
      internal static short SERVER_VERSION_SP11 = 611;
      internal static short SERVER_VERSION_SP13 = 613;
      /// <summary>
      /// Newest server version the constructor accepts.
      /// </summary>
      internal static short SERVER_VERSION = SERVER_VERSION_SP13;
      private Uri m_serverUrl;
      /// <summary>
      /// Scheme, host and port of m_serverUrl; the target of every HTTPProxy call and part of every
      /// metadata key.
      /// </summary>
      private string m_baseServerUrl;
      private string m_systemName;
      private Id m_usersTableKeyId;
      private Id m_webContactsTableKeyId;
      private Id m_contactsTableKeyId;
      private int m_serverVersion;
      /// <summary>
      /// Token account of the user whose Create call built this helper; later users get the same
      /// helper but do not change this value.
      /// </summary>
      private TokenCredential m_tokenCredential = null;
      /// <summary>
      /// One helper per authority and system name, with keys compared case-insensitively; filled by
      /// Create and emptied one key at a time by RemoveHelperObject.
      /// </summary>
      private static Dictionary<string, SystemProxyHelper> s_systemProxyHelperMap =
         new Dictionary<string, SystemProxyHelper>(StringComparer.OrdinalIgnoreCase);
      private static ReaderWriterLockSlim s_systemProxyHelperMapLock = new ReaderWriterLockSlim();

      /// <summary>
      /// Static, so creation of metadata services is serialized across all helpers.
      /// </summary>
      private static ReaderWriterLockSlim s_metadataServiceLock = new ReaderWriterLockSlim();

      private ClientSystemInformation m_clientSystemInformation;             // System Information on the client side
      private DataDictionary m_dataDictionary;                               // Logical name mapping

      /// <summary>
      /// Returns the cached helper for the server's authority and system name, building it on first
      /// use. Any path in serverUrl is ignored for the key, so two URLs on the same host and port
      /// share one helper. The constructor and its two server calls run under the upgradeable lock,
      /// so concurrent first-time Creates for any key wait; if it throws, nothing is added and the
      /// next Create tries again.
      /// </summary>
      internal static SystemProxyHelper Create(Uri serverUrl, string systemName, UserInfo userInfo, ProfilerService profilerService)
      {
         if (profilerService == null)
         {
            throw new ArgumentNullException("profilerService");
         }

         SystemProxyHelper systemProxyHelper;

         // Key shape: authority, underscore, system name. RemoveHelperObject rebuilds exactly this
         // string from the stored URL.
         string key = string.Format(CultureInfo.InvariantCulture, "{0}_{1}", serverUrl.GetLeftPart(UriPartial.Authority), systemName);

         // Acquire a Reader lock and try to find the SystemProxyHelper
         using (ReadLockManager readLockObj = new ReadLockManager(s_systemProxyHelperMapLock))
         {
            readLockObj.Lock();
            if (s_systemProxyHelperMap.TryGetValue(key, out systemProxyHelper))
            {
               return systemProxyHelper;
            }
         }

         using (UpgradeableLockManager upgradeableLockObj = new UpgradeableLockManager(s_systemProxyHelperMapLock))
         {
            // Acquire the lock. Someone else might have gotten ahead of me..
            upgradeableLockObj.Lock();
            if (s_systemProxyHelperMap.TryGetValue(key, out systemProxyHelper))
            {
               return systemProxyHelper;    // Someone else added it.
            }

            // Built with the calling user's credentials, which also become this helper's
            // TokenCredential.
            systemProxyHelper = new SystemProxyHelper(serverUrl, systemName, userInfo, profilerService);

            using (WriteLockManager writeLockObj = new WriteLockManager(s_systemProxyHelperMapLock))
            {
               // Upgrade to a Write lock
               writeLockObj.Lock();
               // Add the systemProxyHelper to the Dictionary
               s_systemProxyHelperMap.Add(key, systemProxyHelper);
            }
         }
         return systemProxyHelper;
      }

      #region private helper functions

      /// <summary>
      /// EngineException InnerException is the Exception sent from Server, 
      /// serialized in a byte array. Need to deserialize it for client to have the InnerException.
      /// </summary>
      private static Exception DeserializeException(byte[] exception)
      {
         // Decoded with the same formatter and binder setup as the other reply buffers in this
         // class.
         using (MemoryStream paramBuffer = new MemoryStream(exception))
         {
            BinaryFormatter formatter = new BinaryFormatter { Binder = SafeSerializationBinder.Instance };
            return (Exception)formatter.Deserialize(paramBuffer);
         }
      }
      #endregion

      #region internal properties

      /// <summary>
      /// The token account captured when the helper was constructed.
      /// </summary>
      internal TokenCredential TokenCredential
      {
         get
         {
            return m_tokenCredential;
         }
      }

      internal DataDictionary DataDictionary
      {
         get
         {
            return m_dataDictionary;
         }
      }

      /// <summary>
      /// Set by the constructor from the startup stream, as are the two key Ids below.
      /// </summary>
      internal Id UsersTableKeyId
      {
         get
         {
            return m_usersTableKeyId;
         }
      }

      internal Id WebContactsTableKeyId
      {
         get
         {
            return m_webContactsTableKeyId;
         }
      }

      internal Id ContactsTableKeyId
      {
         get
         {
            return m_contactsTableKeyId;
         }
      }

      #endregion
   }
}
