/*
 * Import and export choices; Cancel has value 0, so it is the default.
 */
namespace wellevia.Enums
{
    public enum SelectionType
    {
        Cancel,
        ImportXml,
        ImportHtml,
        ImportCfg,
        ExportXml,
        ExportHtml,
    }
}
