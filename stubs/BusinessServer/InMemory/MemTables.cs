// Stand-in for the business server: tables, fields, data dictionary and choices of the in-memory system.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Types.Database;

namespace Pivotal.Interop.Com.InMemory
{
    internal sealed class MemTables : MemItems<IRTable>, IRTables
    {
        internal MemTables(IEnumerable<IRTable> items) : base(items) { }
    }

    internal sealed class MemFields : MemItems<IRField>, IRFields
    {
        internal MemFields(IEnumerable<IRField> items) : base(items) { }
    }

    internal sealed class MemTable : MemItem, IPrivate_Table
    {
        internal MemTable(MemProfile profile, DataRow row) : base(profile, row, "Tables_Id", "Table_Name") { }

        private IEnumerable<DataRow> FieldRows => Sys.Rows("Table_Fields", "Table_Id", MemId).OrderBy(r => MemSystem.Int(r, "Display_Order"));

        private IEnumerable<DataRow> Mine(string table, bool system) => P.Items(table, system).Where(r => MemSystem.Same(r, "Table_Id", MemId));

        public byte[] TableId => MemId;
        public string TableName => MemName;
        public IRFields Fields => new MemFields(FieldRows.Select(r => new MemField(P, r)));
        public IRField PrimaryKeyField => FieldRows.Where(r => MemSystem.Int(r, "Primary_Key_Ordinal") == 1).Select(r => new MemField(P, r)).FirstOrDefault();
        public bool DeleteOK => Bool("Delete_OK");
        public bool DontSync => Bool("Dont_Sync");
        public bool JournalAdd => Bool("Journal_Add");
        public bool private_DisplayInPickList => Bool("Display_In_Pick_List");
        public string private_DisplayName => Str("Display_Name") ?? MemName;
        public string private_PluralDisplayName => Str("Plural_Display_Name") ?? private_DisplayName;
        public bool private_FullTextIndexed => Bool("Full_Text_Indexed");
        public int private_TableType => (int)(TableType)Enum.Parse(typeof(TableType), Str("Table_Type") ?? "Table", true) - 1;

        public IRFields private_ForeignKeyColumns => new MemFields(FieldRows.Where(r => MemSystem.Bin(r, "Foreign_Field_Id") != null).Select(r => new MemField(P, r)));

        /// <summary>Fields of other tables whose foreign key points at this table's primary key.</summary>
        public IRFields private_ReferencingForeignKeyColumns
        {
            get
            {
                byte[] pk = PrimaryKeyField?.FieldId;
                return new MemFields(Sys.Rows("Table_Fields").Where(r => pk != null && Bytes.Equal(MemSystem.Bin(r, "Foreign_Field_Id"), pk)).Select(r => new MemField(P, r)));
            }
        }

        public IRLetterExpresses private_GetSystemMailMerges() => new MemLetterExpresses(Mine("Mail_Merges", true).Select(r => new MemLetterExpress(P, r)));
        public IRLetterExpresses private_GetUserMailMerges() => new MemLetterExpresses(Mine("Mail_Merges", false).Select(r => new MemLetterExpress(P, r)));
        public IRReportDescriptions private_GetSystemReportDescriptions(RetrievalTypeEnum retrieval) => new MemReportDescriptions(Mine("Reports", true).Select(r => new MemReport(P, r)));
        public IRReportDescriptions private_GetUserReportDescriptions(RetrievalTypeEnum retrieval) => new MemReportDescriptions(Mine("Reports", false).Select(r => new MemReport(P, r)));
        public IRSearchDescriptions private_GetSystemSearchDescriptions(RetrievalTypeEnum retrieval) => new MemSearchDescriptions(Mine("Saved_Lookups", true).Select(r => new MemSearch(P, r)));
        public IRSearchDescriptions private_GetUserSearchDescriptions(RetrievalTypeEnum retrieval) => new MemSearchDescriptions(Mine("Saved_Lookups", false).Select(r => new MemSearch(P, r)));
        public IRSearchResultsLists private_GetSystemSearchResultsLists() => new MemSearchResultsLists(Mine("Results_Lists", true).Select(r => new MemSearchResultsList(P, r)));
    }

    internal sealed class MemField : MemItem, IPrivate_Field
    {
        internal MemField(MemProfile profile, DataRow row) : base(profile, row, "Table_Fields_Id", "Field_Name") { }

        private MemField FieldAt(string column)
        {
            DataRow row = Sys.RowById("Table_Fields", Bin(column));
            return row == null ? null : new MemField(P, row);
        }

        private bool IsKeyOf(string keyTable, byte[] id)
        {
            DataRow field = Sys.RowById("Table_Fields", id);
            return field != null && Bytes.Equal(MemSystem.Bin(field, "Table_Id"), MemSystem.Bin(Sys.Info, keyTable)) && MemSystem.Int(field, "Primary_Key_Ordinal") == 1;
        }

        public byte[] FieldId => MemId;
        public string FieldName => MemName;
        public string ShortFieldName => Str("Short_Name") ?? MemName;
        public string FieldLabel => Str("Label") ?? MemName;
        public string UntranslatedFieldLabel => FieldLabel;
        public string DescriptorName => MemName + "@Rn_Descriptor";
        public string ChoiceName => MemName + "@Choice";
        public IRTable Table => new MemTable(P, Sys.RowById("Tables", Bin("Table_Id")));
        public IRDataDictionary DataDictionary => new MemDataType(Sys.RowById("Data_Dictionary", Bin("Data_Dictionary_Id")));
        public TypeEnum Type => (TypeEnum)(int)((MemDataType)DataDictionary).Type;
        public IRChoices Choices => Str("Choices") == null ? null : new MemChoices(Str("Choices"));
        public IRFormula Formula => Str("Formula") == null ? null : new MemFormula(Str("Formula"));
        public IRFormula VerificationFormula => Str("Verification_Formula") == null ? null : new MemFormula(Str("Verification_Formula"));
        public IRField ForeignField => FieldAt("Foreign_Field_Id");
        public IRField UTCLink => FieldAt("UTC_Field_Id");
        public int private_ForeignKeyDeleteAction => (int)(ForeignKeyDeleteAction)Enum.Parse(typeof(ForeignKeyDeleteAction), Str("Delete_Action") ?? "Unspecified", true);
        public bool ProhibitUserChoice => Bool("Prohibit_User_Choice");
        public int PrimaryKeyOrdinal => Int("Primary_Key_Ordinal");
        public bool SystemField => Bool("System_Field");
        public bool Findable => Bool("Findable");
        public bool FullTextIndexed => Bool("Full_Text_Indexed");
        public bool private_DisplayInPickList => Bool("Display_In_Pick_List");
        public bool private_IsContactsTableKeyId(byte[] id) => IsKeyOf("Contacts_Table_Id", id);
        public bool private_IsUsersTableKeyId(byte[] id) => IsKeyOf("Users_Table_Id", id);
        public bool private_IsWebContactsTableKeyId(byte[] id) => IsKeyOf("Web_Contacts_Table_Id", id);
    }

    internal sealed class MemDataType : IRDataDictionary
    {
        private readonly DataRow m_row;

        internal MemDataType(DataRow row)
        {
            m_row = row;
        }

        private string Str(string column) => MemSystem.Str(m_row, column);

        public byte[] Id => MemSystem.Bin(m_row, "Data_Dictionary_Id");
        public string Name => Str("Name");
        public BaseType Type => (BaseType)Enum.Parse(typeof(BaseType), Str("Base_Type"), true);
        public SubType DataAttribute => Str("Sub_Type") == null ? 0 : (SubType)Enum.Parse(typeof(SubType), Str("Sub_Type"), true);
        public int Length => MemSystem.Int(m_row, "Length");
        public int DisplayLength => MemSystem.Int(m_row, "Display_Length");
        public int LineCount => Math.Max(1, MemSystem.Int(m_row, "Line_Count"));
        public int DecimalPlaces => MemSystem.Int(m_row, "Decimal_Places");
        public string Mask => Str("Mask") ?? string.Empty;
        public Alignment Justification => Str("Alignment") == null ? Alignment.Left : (Alignment)Enum.Parse(typeof(Alignment), Str("Alignment"), true);
    }

    /// <summary>A choice list written "Base|Base=Translated|…": position-indexed translated texts.</summary>
    internal sealed class MemChoices : IRChoices
    {
        private readonly string[] m_base;
        private readonly string[] m_text;

        internal MemChoices(string choices)
        {
            string[] items = choices.Split('|');
            m_base = items.Select(c => c.Split('=')[0]).ToArray();
            m_text = items.Select(c => c.Contains("=") ? c.Substring(c.IndexOf('=') + 1) : c).ToArray();
        }

        public int Count => m_base.Length;
        public string this[int index] => index >= 0 && index < m_text.Length ? m_text[index] : null;
        public long GetIndexForBaseString(string baseString) => Array.FindIndex(m_base, b => string.Equals(b, baseString, StringComparison.Ordinal));

        public bool UnTranslate(string targetString, out string baseString)
        {
            int i = Array.FindIndex(m_text, t => string.Equals(t, targetString, StringComparison.Ordinal));
            baseString = i >= 0 ? m_base[i] : null;
            return i >= 0;
        }
    }

    internal sealed class MemFormula : IRFormula
    {
        internal MemFormula(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }
}
