/*
 * Wraps a TokenCredential as a COM-visible IRTokenCredential, so COM code can fetch a current
 * access token and user name from it; both interface methods forward straight to the wrapped
 * credential.
 */
using System;
using System.Runtime.InteropServices;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.ServerProxy;
using Pivotal.Interop.Com;

namespace Pivotal.Private.Client
{
    [Guid("0F1F8676-C392-4516-B0B5-F22B85863240")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    internal class TokenCredentialWrapper : IRTokenCredential
    {
        private TokenCredential m_credential;

        private TokenCredentialWrapper(TokenCredential credential)
        {
            m_credential = credential;
        }

        internal static TokenCredentialWrapper Create(TokenCredential credential)
        {
            // No null check: a null credential is stored and fails only when an interface method
            // is called.
            return new TokenCredentialWrapper(credential);
        }

        #region IRTokenCredential

        string IRTokenCredential.private_GetValidAccessToken()
        {
            return m_credential.GetValidAccessToken(false);
        }

        string IRTokenCredential.private_GetUsername()
        {
            return m_credential.UserName;
        }

        #endregion
    }
}
