/*
 * Contract exposing folder, file, product, product code, version and instance strings, an
 * HttpClient, a restart taking a timeout and parameter, and execution of a URL.
 */
using System.Net.Http;

namespace wellevia.Interfaces
{
    interface IUtilsService
    {
        string CurrentFolder { get; }
        string CurrentFile { get; }
        string CurrentProduct { get; }
        string CurrentProductCode { get; }
        string CurrentVersion { get; }
        string CurrentInstance { get; }
        HttpClient HttpClient { get; }
        void Restart(int timeout, string parameter);
        void Execute(string url);
    }
}
