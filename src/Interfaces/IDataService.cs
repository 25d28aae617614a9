/*
 * Contract exposing the AppData and the config file path, plus importing and exporting shortcut
 * data through files.
 */
using wellevia.Data;

namespace wellevia.Interfaces
{
    public interface IDataService
    {
        AppData Data { get; }
        string ConfigFilePath { get; }
        bool ImportData(string filePath, Shortcut parent);
        bool ExportData(string filePath, Shortcut shortcut);
    }
}
