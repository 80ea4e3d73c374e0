// Stands in for the business server's HTTP endpoint: each method of rmtre.dll dispatched to the in-memory system's member that does the work.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DordeLix.Pivotal.Engine;
using Pivotal.Interop.ADODBLib;
using Pivotal.Interop.Com;
using Pivotal.Interop.Com.InMemory;
using Pivotal.Private.Core;

namespace Pivotal.ProxyServer
{
    /// <summary>
    /// Arguments arrive in wire order (the reverse of the matching COM method's), the connection info last; a by-ref
    /// argument is answered by writing its slot, the slots go back as they stand.
    /// </summary>
    internal static class ProxyCalls
    {
        private const string Direct = "DIRECT";

        internal static object Call(MemProfile user, string method, object[] args)
        {
            switch (method)
            {
                case "GetServerVersion":
                    return MemSystem.Int(user.System.Info, "Server_Version");
                case "GetProxyStartupInfo":
                    return ProxyStreams.StartupInfo(user);
                case "GetUserProfile":
                    return ProxyStreams.UserProfile(user);
                case "GetTable":
                    return ProxyStreams.Table((MemTable)((MemTables)user.Tables)[args[0]]);
                case "GetForm":
                    return ProxyStreams.Form(Form(user, args[0]));
                case "GetSecurityGroups":
                    return ProxyStreams.SecurityGroups(((MemGroups)user.SecurityGroups).Items.Cast<MemGroup>());
                case "GetClientFile":
                    return user.private_GetClientFile((byte[])args[0]);
                case "DeleteSearch":
                    user.private_DeleteSearch((byte[])args[0]);
                    return null;
                case "DeleteUserMailMerge":
                    user.private_DeleteUserMailMerge((byte[])args[0]);
                    return null;
                case "DeleteListView":
                    user.private_DeleteUserSearchResultsList((byte[])args[0]);
                    return null;
                case "DeleteStaticLists":
                    foreach (byte[] id in (object[])args[0])
                        user.private_DeleteStaticList(id);
                    return null;

                case "GetMetaCollection":
                    // (typeIsCollection, type.FullName): the COM client sends "{FullName} {ModuleVersionId}".
                    return RSysClntClass.GetMetaCollection(user, args[1] + " " + ModuleVersionId((string)args[1]), (bool)args[0]);
                case "LoadDescriptors":
                    // (params, searchId, succeeding, sortDir, maxCount, prefix, priorId, tableId)
                    return ProxyStreams.Descriptors(RSysClntClass.LoadDescriptors(user, (byte[])args[7], args[6], (string)args[5], (int)args[4],
                        (SortDirectionEnum)(int)args[3], (bool)args[2], args[1], args[0] as object[]));

                case "Execute2":
                    // (*exception, *parameters, method, templateId)
                    RSysClntClass.ExecuteFormTask(user, Form(user, args[3]), (string)args[2], ref args[1], ref args[0]);
                    return null;
                case "ExecuteServerScript2":
                    // (*exception, *parameters, method, task)
                    RSysClntClass.ExecuteServerScript(user, (string)args[3], (string)args[2], ref args[1], ref args[0]);
                    return null;
                case "ExecuteServerTask2":
                    // (*canExecuteWithTriggers, *instanceResult, method, task, payload)
                    args[1] = RSysClntClass.ExecuteServerTask2(user, (byte[])args[4], (string)args[3], (string)args[2]);
                    return null;
                case "ExecuteServerExtension2":
                    // (*, *instanceResult, method, class, file, payload)
                    args[1] = RSysClntClass.ExecuteServerExtension2(user, (byte[])args[5], (string)args[4], (string)args[3], (string)args[2]);
                    return null;
                case "RetrieveDataAndTemplate2":
                    // (*hasException, *templateId, method, task, *formParameters, *calculationParameters)
                    {
                        IRForm form = null;
                        bool hasException = false;
                        object recordsets = RSysClntClass.RetrieveDataAndTemplate2(user, ref args[5], ref args[4], (string)args[3], (string)args[2], ref form, ref hasException);
                        args[0] = hasException;
                        args[1] = ((MemForm)form)?.FormId;
                        return hasException ? null : Recordsets((MemForm)form, recordsets);
                    }

                case "NewFormData2":
                    // (*direct/exception, *parameters, templateId)
                    {
                        MemForm form = Form(user, args[2]);
                        return Recordsets(form, FormCall(args, 0, (ref object p, ref object e) => form.private_NewData(ref p, ref e)));
                    }
                case "LoadFormData2":
                    // (*direct/exception, *parameters, rowId, templateId): the record read through the form's sections.
                    return ProxyStreams.FormData(Form(user, args[3]), (byte[])args[2]);
                case "DeleteFormData2":
                    {
                        MemForm form = Form(user, args[3]);
                        FormCall(args, 0, (ref object p, ref object e) => { form.private_DeleteData((byte[])args[2], ref p, ref e); return null; });
                        return null;
                    }
                case "NewSecondaryData2":
                    // (*direct/exception, *parameters, secondaryName, templateId) → the new rows of the secondary.
                    {
                        MemForm form = Form(user, args[3]);
                        MemSegment segment = ((MemSegments)form.private_SecondarySections).Items.Cast<MemSegment>().First(s => s.SegmentName == (string)args[2]);
                        DataTable table = ProxyStreams.EmptySection(segment);
                        FormCall(args, 0, (ref object p, ref object e) => { form.private_NewSecondaryData((string)args[2], ref p, new Recordset(table), ref e); return null; });
                        return table;
                    }
                case "AddFormData2":
                    // SP13: (isLegacyDataSet, *direct, *parameters, tables, templateId) → the new record's id.
                    {
                        MemForm form = Form(user, args[4]);
                        object recordsets = ProxyStreams.ToRecordsets(form, (object[])args[3], null);
                        return FormCall(args, 1, (ref object p, ref object e) => form.private_AddData(recordsets, ref p, ref e));
                    }
                case "SaveFormData2":
                    // SP13: (isLegacyDataSet, *direct, *parameters, deletedSecondaryIds, tables, templateId)
                    {
                        MemForm form = Form(user, args[5]);
                        object recordsets = ProxyStreams.ToRecordsets(form, (object[])args[4], (byte[])args[3]);
                        FormCall(args, 1, (ref object p, ref object e) => { form.private_SaveData(recordsets, ref p, ref e); return null; });
                        return null;
                    }
                case "BuildLERecordset":
                    // (params, rowId, filterType, mailMergeId)
                    return ProxyStreams.ToTable(LetterExpress(user, args[3]).BuildRecordset(args[2], args[1] as byte[], args[0]), "Data");
                case "GetConfigurationVersion":
                    return ProxyStreams.ConfigurationVersion(user.System);
                case "GetDelegatedSecurityData":
                    return ProxySecurity.Load(user.System, (string)args[0]);
                case "SaveDelegatedSecurityData":
                    ProxySecurity.Save(user.System, (string)args[1], (object[])args[0]);
                    return null;
                case "AddUserToGroup":
                    ProxySecurity.SetMember(user.System, (string)args[2], (string)args[1], (string)args[0], true);
                    return null;
                case "RemoveUserFromGroup":
                    ProxySecurity.SetMember(user.System, (string)args[2], (string)args[1], (string)args[0], false);
                    return null;
                case "IsUserInGroup":
                    return ProxySecurity.IsMember(user.System, (string)args[2], (string)args[1], (string)args[0]);
            }
            throw new NotSupportedException("The stand-in server does not serve " + method + ".");
        }

        private static MemForm Form(MemProfile user, object idOrName) => (MemForm)((MemForms)user.Forms)[idOrName];

        private static MemLetterExpress LetterExpress(MemProfile user, object id)
        {
            return ((MemLetterExpresses)user.private_SystemMailMerges).Find(id) as MemLetterExpress ?? (MemLetterExpress)((MemLetterExpresses)user.private_UserMailMerges)[id];
        }

        private delegate object FormMethod(ref object parameters, ref object exception);

        /// <summary>
        /// A form call with its slots: "DIRECT" in the first asks for the form without its server task (the stand-in's
        /// form has one path); the task's serialized exception comes back in that slot, the parameters in the next.
        /// </summary>
        private static object FormCall(object[] args, int slot, FormMethod method)
        {
            object exception = null;
            object result = method(ref args[slot + 1], ref exception);
            if (exception != null)
                args[slot] = exception;
            return result;
        }

        private static object Recordsets(MemForm form, object recordsets)
        {
            var w = new StreamWriterHelper();
            foreach (object recordset in (object[])recordsets)
                w.WriteAsVariant(ProxyStreams.ToTable((Recordset)recordset, null), false);
            using (w)
                return w.ToArray(false);
        }

        private static Guid ModuleVersionId(string typeName)
        {
            Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);
            return type == null ? Guid.Empty : type.Module.ModuleVersionId;
        }
    }
}
