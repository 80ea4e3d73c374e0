/*
 * Carries a business-server error and stores its numeric code as the exception's HResult, so
 * ErrorCode reads it back, while the inner COMException, when given, keeps the original COM error.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace DordeLix.Pivotal.Engine
{
    /// <summary>An error reported by the business server, with its error code (an HRESULT).</summary>
    [Serializable]
    public class EngineException : Exception
    {
        public EngineException(string message, int errorCode)
            : this(message, errorCode, null)
        {
        }

        public EngineException(string message, int errorCode, COMException innerException)
            : base(message, innerException)
        {
            HResult = errorCode;
        }

        protected EngineException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public int ErrorCode => HResult;
    }
}
