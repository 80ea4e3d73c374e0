/*
 * Three section column kinds, with None as the zero default.
 */
namespace DordeLix.Pivotal.Engine.Types.DataTemplates
{
    public enum DataSectionColumnType
    {
        None = 0,
        TableColumn = 1,
        TemplateColumn = 2
    }
}
