// Stand-in for the business server's COM coclasses (Pivotal.Interop.Com): the client's server tasks, extensions and workflow expressions.
using System;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Types.ServerTasks;
using Pivotal.Interop.ADODBLib;
using Pivotal.Interop.Com.InMemory;

namespace Pivotal.Interop.Com
{
    public partial class RSysClntClass
    {
        object IPrivate_SysClnt.private_EvaluateWorkflowExpression(byte[] expression, BaseType resultType, object[] variables) => EvaluateWorkflowExpression(m_profile, expression, resultType, variables);
        object IPrivate_SysClnt.private_ExecuteServerExtension2(byte[] payload, string fileName, string className, string methodName) => ExecuteServerExtension2(m_profile, payload, fileName, className, methodName);
        void IPrivate_SysClnt.private_ExecuteServerScript(string taskName, string methodName, ref object parameterObject, ref object exceptionObject) => ExecuteServerScript(m_profile, taskName, methodName, ref parameterObject, ref exceptionObject);
        object IPrivate_SysClnt.private_ExecuteServerTask2(byte[] payload, string taskName, string methodName) => ExecuteServerTask2(m_profile, payload, taskName, methodName);
        object IPrivate_SysClnt.private_RetrieveDataAndTemplate2(ref object irCalcParams, ref object irFormDataParameters, string taskName, string methodName, ref IRForm irFormTemplate, ref bool hasSerializedException)
            => RetrieveDataAndTemplate2(m_profile, ref irCalcParams, ref irFormDataParameters, taskName, methodName, ref irFormTemplate, ref hasSerializedException);

        // Shared with the form (IPrivate_Form.private_Execute), the server-side system object and the HTTP stand-in.
        internal static object EvaluateWorkflowExpression(MemProfile profile, byte[] expression, BaseType resultType, object[] variables) => throw new NotSupportedException();
        internal static object ExecuteServerExtension2(MemProfile profile, byte[] payload, string fileName, string className, string methodName) => throw new NotSupportedException();
        internal static void ExecuteServerScript(MemProfile profile, string taskName, string methodName, ref object parameterObject, ref object exceptionObject) => throw new NotSupportedException();
        internal static object ExecuteServerTask2(MemProfile profile, byte[] payload, string taskName, string methodName) => throw new NotSupportedException();
        internal static object RetrieveDataAndTemplate2(MemProfile profile, ref object calcParams, ref object formDataParameters, string taskName, string methodName, ref IRForm form, ref bool hasSerializedException) => throw new NotSupportedException();
        internal static void ExecuteFormTask(MemProfile profile, IRForm form, string methodName, ref object parameterObject, ref object exceptionObject) => throw new NotSupportedException();

        /// <summary>The form's data-template server task, its system set to the server-side system of the user; null when the form names none.</summary>
        internal static DataTemplateServerTask FormTask(MemProfile profile, IRForm form) => null;
    }
}
