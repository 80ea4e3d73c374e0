// Stand-in for the business server's COM coclasses (Pivotal.Interop.Com): the client's server tasks, extensions and workflow expressions.
using System;
using DordeLix.Pivotal.Engine;
using Pivotal.Interop.ADODBLib;

namespace Pivotal.Interop.Com
{
    public partial class RSysClntClass
    {
        object IPrivate_SysClnt.private_EvaluateWorkflowExpression(byte[] expression, BaseType resultType, object[] variables) => throw new NotSupportedException();
        object IPrivate_SysClnt.private_ExecuteServerExtension2(byte[] payload, string fileName, string className, string methodName) => throw new NotSupportedException();
        void IPrivate_SysClnt.private_ExecuteServerScript(string taskName, string methodName, ref object parameterObject, ref object exceptionObject) => throw new NotSupportedException();
        object IPrivate_SysClnt.private_ExecuteServerTask2(byte[] payload, string taskName, string methodName) => throw new NotSupportedException();
        object IPrivate_SysClnt.private_RetrieveDataAndTemplate2(ref object irCalcParams, ref object irFormDataParameters, string taskName, string methodName, ref IRForm irFormTemplate, ref bool hasSerializedException) => throw new NotSupportedException();
    }
}
