/*
 * Translates a COMException raised by COM code into a managed exception that .NET callers can
 * catch by type. Codes inside one fixed numeric band become an EngineException that keeps the
 * original code. Other codes are matched against the standard HRESULT constants declared here, and
 * an unmatched code falls back to InvalidOperationException. Every result carries the original
 * message and wraps the COMException as its inner exception.
 */
using System;
using System.Runtime.InteropServices;

namespace Pivotal.Private.Common
{
  [
    ComVisible(false)
  ]
  internal static class COMExceptionConverter
  {
    /// <summary>
    /// Each hex literal is above int.MaxValue, so the unchecked cast is needed. The cast yields the
    /// negative int that COMException.ErrorCode reports.
    /// </summary>
    internal const int E_UNEXPECTED = unchecked((int)0x8000FFFF);
    internal const int E_NOTIMPL = unchecked((int)0x80004001);
    internal const int E_OUTOFMEMORY = unchecked((int)0x8007000E);
    internal const int E_INVALIDARG = unchecked((int)0x80070057);
    internal const int E_NOINTERFACE = unchecked((int)0x80040002);
    internal const int E_POINTER = unchecked((int)0x80004003);
    internal const int E_ABORT = unchecked((int)0x80004004);
    internal const int E_FAIL = unchecked((int)0x80004005);
    internal const int E_ACCESSDENIED = unchecked((int)0x80070005);

    internal const int RO_E_METADATA_NAME_NOT_FOUND = unchecked((int)0x80131509);

    internal static Exception Convert(this COMException exception)
    {
      // Both bounds are exclusive, so the two boundary values fall through to the switch. This
      // test runs before the switch, so a code inside the band never reaches the HRESULT mapping
      // below.
      if (
         exception.ErrorCode > -2147172352 &&
         exception.ErrorCode < -2147172249
        )
      {
        // An EngineException is easy to map.
        return new DordeLix.Pivotal.Engine.EngineException(
          exception.Message,
          exception.ErrorCode,
          exception);
      }

      // Map the known HRESULT values.
      switch (exception.ErrorCode)
      {
        case E_UNEXPECTED:
          return new InvalidOperationException(exception.Message, exception);
        case E_NOTIMPL:
          return new NotImplementedException(exception.Message, exception);
        case E_OUTOFMEMORY:
          return new InvalidOperationException(exception.Message, exception);
        case E_INVALIDARG:
          return new ArgumentException(exception.Message, exception);
        case E_NOINTERFACE:
          return new NotSupportedException(exception.Message, exception);
        case E_POINTER:
          return new ArgumentNullException(exception.Message, exception);
        case E_ABORT:
          return new OperationCanceledException(exception.Message, exception);
        case E_FAIL:
          return new InvalidOperationException(exception.Message, exception);
        case E_ACCESSDENIED:
          return new UnauthorizedAccessException(exception.Message, exception);
        default:
          return new InvalidOperationException(exception.Message, exception);
      }
    } // Convert
  } // COMExceptionConverter
}
