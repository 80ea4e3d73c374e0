// Stands in for the smart-client shell's framework: client logging, service interfaces, internal services and client types.
using System;
using System.Collections.Generic;
using System.Data;
using DordeLix.Iaf.DomainObjects;
using DordeLix.Iaf.DomainObjects.Metadata;
using DordeLix.Iaf.Query;
using DordeLix.Pivotal.Engine.ServerProxy;
using DordeLix.Pivotal.Engine.Types;
using DordeLix.Pivotal.Engine.Types.ServerTasks;

namespace DordeLix.Pivotal.Engine.Client.Logging
{
    public static class PivotalLogManager
    {
        public static log4net.ILog GetLogger(Type type) => log4net.LogManager.GetLogger(type);
    }
}

namespace DordeLix.Pivotal.Engine.Client.Services.Interfaces
{
    public enum ActionContent { PivotalObject, Search, Instance, Report, DocServerTask, StaticList }

    public enum ActionCommand { Show, Run, New, Edit, Close, Execute, Import, Export, Delete, EditOrCreate, Create, Find }

    public enum ActionTargetWindow { Content, NewWindow, Modal, Form }

    public enum MetaQueryTarget { Actions, Workflows, Filters, LetterExpress, Reports }

    public enum MetaQueryAdditionalFilter { AllActionObjects, MyRecentlyModifiedActionObjects, AllRecentlyUsedActionObjects }

    public interface IAction
    {
        ActionContent ContentType { get; }
        object Target { get; }
        ActionCommand Command { get; }
        ActionTargetWindow TargetWindow { get; set; }
        object ModalReturnValue { get; set; }
        bool SaveInHistory { get; set; }
    }

    public interface IActionTarget
    {
        ActionContent ActionContentType { get; }
    }

    public interface IMetaQueryActionTarget : IActionTarget
    {
        MetaQueryTarget TargetType { get; set; }
        object Table { get; set; }
        MetaQueryAdditionalFilter AdditionalFilter { get; set; }
    }

    public interface ISearchActionTarget : IActionTarget
    {
        object Search { get; set; }
        Id Table { get; set; }
    }

    public interface IReportActionTarget : IActionTarget
    {
        Id Table { get; set; }
        Id RecordId { get; set; }
        ParameterList ParameterList { get; set; }
        string TableName { get; set; }
    }

    public interface ILetterExpressActionTarget : IActionTarget
    {
        Id Table { get; set; }
        Id RecordId { get; set; }
        ParameterList ParameterList { get; set; }
    }

    public interface IStaticListActionTarget : IActionTarget
    {
        object Table { get; set; }
        Id StaticList { get; set; }
    }

    public interface IMetaQueryView { }

    public interface IActionService
    {
        T CreateActionTarget<T>() where T : class, IActionTarget;
        IAction CreateAction(string name, ActionCommand command, ActionContent contentType, object target);
        void ExecuteAction(IAction action);
    }

    public interface IDataAccessService
    {
        SystemClient SystemClient { get; }
    }

    public interface ILanguageDictionaryService
    {
        string GetText(string group, string key);
        string GetTextSub(string group, string key, List<string> substitutions);
    }

    public interface INotificationService
    {
        void FireNotification(string name, string tableName, string recordId, object[] args);
    }

    public interface IConversionService
    {
        void ResynchronizeDataSetToRecordSet(DataSet dataSet);
        object DataSetToRecordSets(DataSet dataSet);
        object DataTableToRecordSet(DataTable dataTable);
        DataSet RecordSetsToDataSet(Engine.Types.DataTemplates.DataTemplate dataTemplate, object recordsets);
        object ParameterListToObject(ParameterList parameterList);
        ParameterList ObjectToParameterList(object o);
        string ObjectToBinaryStringRep(object value);
        object BinaryStringRepToObject(string value);
    }
}

namespace DordeLix.Pivotal.Engine.Client.Services.InternalInterfaces
{
    using DordeLix.Pivotal.Engine.Client.Services.Interfaces;

    public interface IActionInternal
    {
        bool IsLegacyModal { get; }
    }

    public interface ISearchInternalService
    {
        MetadataCatalog CrmMetadataCatalog { get; }
        void AddParametersToNamedFilterNode(ref FilterNode filterNode, IParamCollection parameters);
        System.Windows.Forms.IDataObject CreateDropFileForSelections(IEnumerable<IDomainObject> selections, ActionContent contentType);
        bool IsSearchHasCustomSQL(Id searchId);
        bool IsSearchHasReadOnlyFields(Id searchId);
        bool IsSearchReadOnly(Id searchId);
        bool DeleteSearch(Id searchId);
    }

    public interface IStaticListInternalService
    {
        bool DeleteStaticList(Id staticListId);
    }

    public class AuthenticationUserInfo
    {
        public string UserName { get; set; }
        public bool AutoLogin { get; set; }
    }

    public interface IAuthenticationServiceInternal
    {
        AuthenticationUserInfo LoggedInUser { get; }
        AuthenticationUserInfo ArchivedUser { get; }
        void UpdateUserInfo();
    }

    // Duplicates and renames action objects for the action-object dialogs.
    public interface IActionObjectInternalService
    {
        string GetName(MetaQueryTarget target, Id id, out string description);
        bool Duplicate(MetaQueryTarget target, Id id, string newName, string description);
        bool SaveProperties(MetaQueryTarget target, Id id, string name, string description);
    }
}

namespace DordeLix.Pivotal.Engine.Client.Services.Localization
{
    public class LanguageDictionaryLookupText { }
}

namespace DordeLix.Pivotal.Engine.Client.Types
{
    // A task pad definition from the client metadata.
    public class TaskPad : IMetadataItem
    {
        public const string DefaultName = "Default";
        public TaskPad(string name, Id id) { Name = name; Id = id; }
        public string Name { get; }
        public Id Id { get; }
    }
}
