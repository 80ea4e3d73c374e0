/*
 * Checks that COM errors become ordinary .NET exceptions: each listed HRESULT maps to one
 * exception type that keeps the COM message and holds the original as its inner exception, while
 * codes inside a server range become EngineException carrying the code.
 */
using System;
using System.Runtime.InteropServices;
using Pivotal.Private.Common;
using Xunit;

namespace DordeLix.Pivotal.Engine.Tests
{
    public class COMExceptionConverterTests
    {
        [Theory]
        [InlineData(unchecked((int)0x80004001), typeof(NotImplementedException))]
        [InlineData(unchecked((int)0x8007000E), typeof(InvalidOperationException))]
        [InlineData(unchecked((int)0x80070057), typeof(ArgumentException))]
        [InlineData(unchecked((int)0x80040002), typeof(NotSupportedException))]
        [InlineData(unchecked((int)0x80004003), typeof(ArgumentNullException))]
        [InlineData(unchecked((int)0x80004004), typeof(OperationCanceledException))]
        [InlineData(unchecked((int)0x80070005), typeof(UnauthorizedAccessException))]
        [InlineData(unchecked((int)0x80131509), typeof(InvalidOperationException))]
        public void KnownCodesMapToTheirException(int code, Type expected)
        {
            // Convert is called here as an extension method and below as a static method, so both
            // call forms are covered.
            var com = new COMException("failed", code);
            Exception converted = com.Convert();
            Assert.IsType(expected, converted);
            Assert.Equal("failed", converted.Message);
            Assert.Same(com, converted.InnerException);
        }

        [Fact]
        public void ServerCodesInsideTheRangeBecomeEngineExceptions()
        {
            const int code = -2147172336;
            var converted = Assert.IsType<EngineException>(COMExceptionConverter.Convert(new COMException("no access", code)));
            Assert.Equal(code, converted.ErrorCode);
            Assert.Equal("no access", converted.Message);
        }

        /// <summary>
        /// Both bounds of the server range lie outside it and give InvalidOperationException, while
        /// -2147172336, between them, gives EngineException.
        /// </summary>
        [Theory]
        [InlineData(-2147172352)]
        [InlineData(-2147172249)]
        public void RangeBoundsAreExcluded(int code)
        {
            Assert.IsType<InvalidOperationException>(new COMException("edge", code).Convert());
        }
    }
}
