/*
 * Contract for file and folder choosers, each returning a string built from a filter, title,
 * directory or file name.
 */
namespace wellevia.Interfaces
{
    interface IDialogService
    {
        string BrowseForFile(string filter, string title, string directory);
        string BrowseForFolder(string description);
        string SaveFileLocation(string filter, string title, string fileName);
    }
}
