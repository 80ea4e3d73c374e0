// Stand-in for the business server's COM coclasses (Pivotal.Interop.Com): the client's server tasks, extensions and workflow expressions.
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Server;
using DordeLix.Pivotal.Engine.Types.DataTemplates;
using DordeLix.Pivotal.Engine.Types.ServerTasks;
using Pivotal.Interop.ADODBLib;
using Pivotal.Interop.Com.InMemory;
using Pivotal.Private.Common;
using Pivotal.Private.Server;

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
        // Each call runs on the user's server-side system (MemServer), as the business server runs it for the client.
        internal static object EvaluateWorkflowExpression(MemProfile profile, byte[] expression, BaseType resultType, object[] variables)
            => new MemServer(profile).private_EvaluateWorkflowExpression(expression, resultType, variables);

        /// <summary>A named task's method taking the ParameterList; a failure comes back serialized in the exception object.</summary>
        internal static void ExecuteServerScript(MemProfile profile, string taskName, string methodName, ref object parameterObject, ref object exceptionObject)
        {
            var parameters = new ParameterList(parameterObject);
            object returnValue;
            Exception failure = SystemServer.Create(new MemServer(profile)).ExecuteServerTask(taskName, methodName, new[] { typeof(ParameterList) }, new object[] { parameters }, out returnValue);
            if (failure != null)
                exceptionObject = Serialize(failure);
            else
                parameterObject = parameters.ParameterListObject;
        }

        /// <summary>The payload is task, method, Type[] and object[]; the reply is the failure, or the return value and the by-ref values.</summary>
        internal static object ExecuteServerTask2(MemProfile profile, byte[] payload, string taskName, string methodName)
        {
            var formatter = new BinaryFormatter();
            Type[] types;
            object[] parameters;
            using (var buffer = new MemoryStream(payload))
            {
                taskName = (string)formatter.Deserialize(buffer);
                methodName = (string)formatter.Deserialize(buffer);
                types = (Type[])formatter.Deserialize(buffer);
                parameters = (object[])formatter.Deserialize(buffer);
            }
            object returnValue;
            Exception failure = SystemServer.Create(new MemServer(profile)).ExecuteServerTask(taskName, methodName, types, parameters, out returnValue);
            return Reply(failure, returnValue, types, parameters);
        }

        /// <summary>
        /// The payload is file, class, method, Type[] and object[]: a method marked [ServerExtensionMethod] of the class
        /// (a ServerExtensionBase) in the assembly named by the file, run in a transaction scope when it requires one.
        /// </summary>
        internal static object ExecuteServerExtension2(MemProfile profile, byte[] payload, string fileName, string className, string methodName)
        {
            var formatter = new BinaryFormatter();
            Type[] types;
            object[] parameters;
            using (var buffer = new MemoryStream(payload))
            {
                fileName = (string)formatter.Deserialize(buffer);
                className = (string)formatter.Deserialize(buffer);
                methodName = (string)formatter.Deserialize(buffer);
                types = (Type[])formatter.Deserialize(buffer);
                parameters = (object[])formatter.Deserialize(buffer);
            }
            var server = new MemServer(profile);
            object returnValue = null;
            Exception failure = null;
            try
            {
                Type type = Assembly.Load(Path.GetFileNameWithoutExtension(fileName)).GetType(className, true);
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public, null, types, null);
                var marked = method?.GetCustomAttribute<ServerExtensionMethodAttribute>();
                if (marked == null)
                    throw new MissingMethodException(className, methodName);
                using (var extension = (ServerExtensionBase)Activator.CreateInstance(type))
                {
                    extension.SetSystem(SystemServer.Create(server));
                    if (!marked.RequiresTransaction)
                        returnValue = method.Invoke(extension, parameters);
                    else
                        using (var transaction = new TransactionContext(server))
                        {
                            returnValue = method.Invoke(extension, parameters);
                            transaction.SetComplete();
                        }
                }
            }
            catch (TargetInvocationException e)
            {
                failure = e.InnerException is COMException c ? COMExceptionConverter.Convert(c) : e.InnerException;
            }
            catch (COMException e)
            {
                failure = COMExceptionConverter.Convert(e);
            }
            catch (Exception e)
            {
                failure = e;
            }
            return Reply(failure, returnValue, types, parameters);
        }

        /// <summary>
        /// The calculation parameters come as task, method and object[]; the task's method gives the template and the data,
        /// which go back as the template's form and its recordsets. A failure replaces the calculation parameters.
        /// </summary>
        internal static object RetrieveDataAndTemplate2(MemProfile profile, ref object calcParams, ref object formDataParameters, string taskName, string methodName, ref IRForm form, ref bool hasSerializedException)
        {
            var formatter = new BinaryFormatter();
            object[] calculationParameters;
            using (var buffer = new MemoryStream((byte[])calcParams))
            {
                taskName = (string)formatter.Deserialize(buffer);
                methodName = (string)formatter.Deserialize(buffer);
                calculationParameters = (object[])formatter.Deserialize(buffer);
            }
            var templateParameters = new ParameterList(formDataParameters);
            try
            {
                DataTemplate template;
                DataSet data = SystemServer.Create(new MemServer(profile)).DataService.RetrieveDataAndTemplate(taskName, methodName, ref calculationParameters, templateParameters, out template);
                calcParams = Serialize(calculationParameters);
                formDataParameters = templateParameters.ParameterListObject;
                form = template.IRForm;
                return (data?.Tables.Cast<DataTable>() ?? Enumerable.Empty<DataTable>()).Select(t => (object)((t as CoreDataTable)?.Recordset ?? new Recordset(t))).ToArray();
            }
            catch (Exception e)
            {
                hasSerializedException = true;
                calcParams = Serialize(e is COMException c ? COMExceptionConverter.Convert(c) : e);
                return null;
            }
        }

        /// <summary>The form's task (its ServerScript) runs the method as a named task does.</summary>
        internal static void ExecuteFormTask(MemProfile profile, IRForm form, string methodName, ref object parameterObject, ref object exceptionObject)
        {
            IRServerScript script = ((IPrivate_Form)form).ServerScript ?? throw new COMException("The form " + ((IPrivate_Form)form).FormName + " has no server task.", MemSystem.E_INVALIDARG);
            ExecuteServerScript(profile, ((IPrivate_ServerScript)script).ServerScriptName, methodName, ref parameterObject, ref exceptionObject);
        }

        /// <summary>The form's data-template server task, its system set to the server-side system of the user; null when the form names none.</summary>
        internal static DataTemplateServerTask FormTask(MemProfile profile, IRForm form)
        {
            byte[] taskId = (((IPrivate_Form)form).ServerScript as IPrivate_ServerScript)?.ServerScriptId;
            if (taskId == null)
                return null;
            ServerTask task = SystemServer.Create(new MemServer(profile)).GetMetaItem<ServerTask>(Id.Create(taskId));
            return task.CreateInstance() as DataTemplateServerTask;
        }

        private static byte[] Serialize(object value)
        {
            using (var buffer = new MemoryStream())
            {
                new BinaryFormatter().Serialize(buffer, value);
                return buffer.ToArray();
            }
        }

        // The reply of a typed call: has-failure (and the failure), else is-null (and the value), then the same for each by-ref parameter.
        private static byte[] Reply(Exception failure, object returnValue, Type[] types, object[] parameters)
        {
            var formatter = new BinaryFormatter();
            using (var buffer = new MemoryStream())
            {
                formatter.Serialize(buffer, failure != null);
                if (failure != null)
                {
                    formatter.Serialize(buffer, failure);
                    return buffer.ToArray();
                }
                formatter.Serialize(buffer, returnValue == null);
                if (returnValue != null)
                    formatter.Serialize(buffer, returnValue);
                for (int i = 0; i < types.Length; i++)
                {
                    if (!types[i].IsByRef)
                        continue;
                    formatter.Serialize(buffer, parameters[i] == null);
                    if (parameters[i] != null)
                        formatter.Serialize(buffer, parameters[i]);
                }
                return buffer.ToArray();
            }
        }
    }
}
