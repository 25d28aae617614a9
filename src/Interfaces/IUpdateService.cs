/*
 * Contract for updates: CheckForUpdates yields items that DownloadUpdates takes with a bool
 * result, and callers can set NewVersionAvailable.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using wellevia.Data;

namespace wellevia.Interfaces
{
    interface IUpdateService
    {
        bool NewVersionAvailable { get; set; }
        void CheckNewVersion();
        Task<IEnumerable<Item>> CheckForUpdates();
        Task<bool> DownloadUpdates(IEnumerable<Item> items);
    }
}
