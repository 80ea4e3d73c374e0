// Stand-in for the sample system's own server code (SampleSystem.xml names it in Server_Tasks): a task and an extension over the sample's rows.
using System;
using System.Data;
using System.Diagnostics;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.DataServices.Server;
using DordeLix.Pivotal.Engine.Server;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Types.DataTemplates;
using DordeLix.Pivotal.Engine.Types.ServerTasks;

namespace Sample
{
    /// <summary>The Company form's task: reads and writes companies and their contacts through the server data service.</summary>
    public class CompanyTask : DataTemplateServerTask
    {
        // Every column of the table, the rows whose key column holds the id.
        internal static DataTable Load(SystemServer system, string tableName, string keyColumn, Id id, out TableDataRequest request)
        {
            Table table = system.UserProfile.GetMetaItem<Table>(tableName);
            request = new TableDataRequest(table) { Condition = new ColumnCondition(table.Columns[keyColumn], id) };
            foreach (Column column in table.Columns)
                request.ResultColumns.Add(column);
            return system.DataService.LoadData(request);
        }

        /// <summary>Named task: parameters [0] a company id and [1] its new type; [2] gives back the type it had.</summary>
        public void SetType(ParameterList parameters)
        {
            TableDataRequest request;
            DataTable company = Load(SystemServer, "Company", "Company_Id", Id.Create(parameters[0]), out request);
            if (company.Rows.Count == 0)
                throw new ArgumentException("No company " + parameters[0] + ".", nameof(parameters));
            parameters.Add(company.Rows[0]["Type"]);
            company.Rows[0]["Type"] = parameters[1];
            SystemServer.DataService.SaveData(request, company);
            SystemServer.LogEvent("Company " + parameters[0] + " is now a " + parameters[1] + ".", EventLogEntryType.Information, false);
        }

        /// <summary>Typed task: renames a company, giving back its former name; returns how many contacts it has.</summary>
        public int Rename(Id companyId, string name, ref string formerName)
        {
            TableDataRequest request;
            DataTable company = Load(SystemServer, "Company", "Company_Id", companyId, out request);
            formerName = (string)company.Rows[0]["Company_Name"];
            company.Rows[0]["Company_Name"] = name;
            SystemServer.DataService.SaveData(request, company);
            return Load(SystemServer, "Contact", "Company_Id", companyId, out request).Rows.Count;
        }

        /// <summary>The Company form with a company (calculation parameter 0) and its contacts; parameter 1 gives back the contact count.</summary>
        public DataTemplate Overview(ref object[] calculationParameters, ParameterList parameters, out DataSet data)
        {
            TableDataRequest request;
            Id companyId = Id.Create(calculationParameters[0]);
            data = new DataSet();
            data.Tables.Add(Load(SystemServer, "Company", "Company_Id", companyId, out request));
            data.Tables.Add(Load(SystemServer, "Contact", "Company_Id", companyId, out request));
            calculationParameters = new[] { calculationParameters[0], (object)data.Tables[1].Rows.Count };
            return SystemServer.GetMetaItem<DataTemplate>("Company");
        }
    }

    /// <summary>An extension of the sample system, run in a transaction.</summary>
    public class CompanyExtension : ServerExtensionBase
    {
        /// <summary>Moves a company's contacts to another company, which must exist; returns how many moved.</summary>
        [ServerExtensionMethod]
        public int MoveContacts(Id fromCompanyId, Id toCompanyId)
        {
            TableDataRequest request;
            DataTable contacts = CompanyTask.Load(SystemServer, "Contact", "Company_Id", fromCompanyId, out request);
            foreach (DataRow contact in contacts.Rows)
                contact["Company_Id"] = toCompanyId.ToByteArray();
            SystemServer.DataService.SaveData(request, contacts);
            if (CompanyTask.Load(SystemServer, "Company", "Company_Id", toCompanyId, out request).Rows.Count == 0)
                throw new ArgumentException("No company " + toCompanyId + ".", nameof(toCompanyId));
            return contacts.Rows.Count;
        }
    }
}
