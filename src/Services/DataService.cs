/*
 * Keeps the program's AppData in memory, loads it from and saves it to an XML configuration file,
 * and applies the edits of the shortcut tree that arrive through the event aggregator. The
 * constructor subscribes all handlers, so Data stays an empty AppData until a LoadDataEvent
 * replaces it and publishes ReloadEvent. Most tree edits go through ListOf and Insert, which keep
 * Parent in step with the collection that holds a shortcut, and then through Changed, which asks
 * for images to reload and writes the whole file again. Import and export convert between the tree
 * and either ImpExpData XML or a Netscape bookmark HTML file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Serialization;
using IWshRuntimeLibrary;
using wellevia.Data;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Logging;

namespace wellevia.Services
{
    /// <summary>
    /// Holds the configuration data, loads and saves it, and makes every change to the shortcut tree.
    /// </summary>
    internal class DataService : IDataService
    {
        private readonly ILogger _log;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Set only by a failed load, and cleared by Save once the backup copy has been made.
        /// </summary>
        private bool _keepConfigFile;

        /// <summary>
        /// One pass matches five tag kinds, told apart by which named group succeeded: H3 with its
        /// text, A with its HREF and text, HR, DL and /DL. H3 and A both capture their text into
        /// the same group name, and Singleline lets that text span lines.
        /// </summary>
        private static readonly Regex _bookmarkTags = new Regex(
            @"<(?:(?<folder>H3)\b[^>]*>(?<name>.*?)</H3>|A\s[^>]*?HREF=""(?<href>[^""]*)""[^>]*>(?<name>.*?)</A>|(?<separator>HR)\b[^>]*>|(?<open>DL)\b[^>]*>|(?<close>/DL)>)",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        internal DataService(ILogger log, IEventAggregator eventAggregator, IArgsService argsService)
        {
            _log = log;
            _eventAggregator = eventAggregator;

            // Computed once, so the file path stays the same for the life of the service.
            ConfigFilePath = GetFilePath(argsService, ".cfg");

            _eventAggregator.Subscribe<LoadDataEvent>(OnLoadDataEvent);
            _eventAggregator.Subscribe<SaveDataEvent>(OnSaveDataEvent);
            _eventAggregator.Subscribe<ReloadIconsEvent>(OnReloadIconsEvent);
            _eventAggregator.Subscribe<DropEvent>(OnDropEvent);
            _eventAggregator.Subscribe<ShortcutAddEvent>(OnShortcutAddEvent);
            _eventAggregator.Subscribe<ShortcutRemoveEvent>(OnShortcutRemoveEvent);
            _eventAggregator.Subscribe<ShortcutMoveEvent>(OnShortcutMoveEvent);
            _eventAggregator.Subscribe<ShortcutMoveToEvent>(OnShortcutMoveToEvent);
        }

        public AppData Data { get; private set; } = new AppData();

        public string ConfigFilePath { get; }

        /// <summary>
        /// brun.EXT beside the program, or brun_NAME.EXT for the instance NAME.
        /// </summary>
        internal static string GetFilePath(IArgsService argsService, string extension)
        {
            // A blank or whitespace-only instance name counts as none, and instance work with .cfg
            // gives brun_work.cfg.
            var name = string.IsNullOrWhiteSpace(argsService.InstanceName) ? "brun" : "brun_" + argsService.InstanceName;
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + extension);
        }

        public bool ImportData(string filePath, Shortcut parent)
        {
            try
            {
                // The format is chosen by extension alone: .html or .htm in any case is parsed as
                // bookmarks, and every other extension is read as ImpExpData XML.
                var shortcuts = IsHtml(filePath)
                    ? ReadBookmarks(File.ReadAllText(filePath))
                    : ReadXml(filePath);

                foreach (var shortcut in shortcuts)
                {
                    // Each imported top-level item is appended in file order to parent's list, or
                    // to the top level when parent is null, and nothing is merged with existing
                    // items.
                    Insert(shortcut, parent, -1);
                }

                // A read failure throws before this point, so nothing is inserted or saved;
                // otherwise the result is Save's own success flag.
                return Save();
            }
            catch (Exception ex)
            {
                _log.Error("Could not import: " + filePath, ex);
                return false;
            }
        }

        public bool ExportData(string filePath, Shortcut shortcut)
        {
            try
            {
                // A null shortcut exports every top-level item; otherwise only that one item is
                // passed on.
                var shortcuts = shortcut == null ? Data.Shortcuts.ToList() : new List<Shortcut> { shortcut };

                if (IsHtml(filePath))
                {
                    var sb = new StringBuilder();
                    // The META line declares UTF-8, which is the encoding File.WriteAllText uses
                    // by default.
                    sb.AppendLine("<!DOCTYPE NETSCAPE-Bookmark-file-1>");
                    sb.AppendLine("<META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=UTF-8\">");
                    sb.AppendLine("<TITLE>Bookmarks</TITLE>");
                    sb.AppendLine("<H1>Bookmarks</H1>");
                    WriteBookmarks(sb, shortcuts, string.Empty);
                    File.WriteAllText(filePath, sb.ToString());
                }
                else
                {
                    // StreamWriter truncates an existing file, so an export replaces it.
                    using (var writer = new StreamWriter(filePath))
                    {
                        new XmlSerializer(typeof(ImpExpData)).Serialize(writer, new ImpExpData { Shortcuts = new Collection<Shortcut>(shortcuts) });
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                _log.Error("Could not export: " + filePath, ex);
                return false;
            }
        }

        private static bool IsHtml(string filePath)
        {
            // GetExtension includes the dot, and lowercasing makes .HTM match as well.
            var extension = Path.GetExtension(filePath).ToLowerInvariant();
            return extension == ".html" || extension == ".htm";
        }

        #region Load and save

        private void OnLoadDataEvent(LoadDataEvent e)
        {
            try
            {
                // A missing file is treated as a first start: Data becomes empty and nothing is
                // marked for backup.
                if (File.Exists(ConfigFilePath))
                {
                    using (var reader = new StreamReader(ConfigFilePath))
                    {
                        Data = (AppData)new XmlSerializer(typeof(AppData)).Deserialize(reader);
                    }
                }
                else
                {
                    Data = new AppData();
                }
            }
            catch (Exception ex)
            {
                // Data starts empty here, so the flag is what keeps the old file's content from
                // being lost when the next save writes over it.
                _log.Error("Could not read the configuration file: " + ConfigFilePath, ex);
                Data = new AppData();
                _keepConfigFile = true;
            }

            // Published after every load attempt, failed ones included, so listeners always
            // rebuild from the current Data.
            _eventAggregator.Publish(new ReloadEvent());
        }

        private void OnSaveDataEvent(SaveDataEvent e)
        {
            Save();
        }

        private bool Save()
        {
            try
            {
                // a configuration file that could not be read is kept as a backup before it is written over
                if (_keepConfigFile)
                {
                    // If the copy throws, the flag stays set and the write below is skipped, so
                    // the unreadable file stays untouched until a later Save manages to copy it.
                    File.Copy(ConfigFilePath, ConfigFilePath + ".bak", true);
                    _keepConfigFile = false;
                }

                // The whole Data object is serialized every time; there is no partial update.
                using (var writer = new StreamWriter(ConfigFilePath))
                {
                    new XmlSerializer(typeof(AppData)).Serialize(writer, Data);
                }
                return true;
            }
            catch (Exception ex)
            {
                _log.Error("Could not save the configuration file: " + ConfigFilePath, ex);
                return false;
            }
        }

        private void OnReloadIconsEvent(ReloadIconsEvent e)
        {
            // ToList takes a snapshot so a handler that changes the collection does not break the
            // loop. Only top-level shortcuts get an event here.
            foreach (var shortcut in Data.Shortcuts.ToList())
            {
                _eventAggregator.Publish(new LoadImageEvent(shortcut, true));
            }
        }

        #endregion

        #region Tree changes

        private void OnShortcutAddEvent(ShortcutAddEvent e)
        {
            // Index -1 appends to the end of the parent's list, and Changed then reloads the
            // images and saves.
            Insert(e.Shortcut, e.Parent, -1);
            Changed(e.Shortcut);
        }

        private void OnShortcutRemoveEvent(ShortcutRemoveEvent e)
        {
            // Remove returns false when the shortcut is not in its parent's list, and then nothing
            // is saved.
            if (e.Shortcut != null && ListOf(e.Shortcut.Parent).Remove(e.Shortcut))
            {
                Save();
            }
        }

        private void OnShortcutMoveEvent(ShortcutMoveEvent e)
        {
            Move(e.Source, e.Target, e.Index);
        }

        private void OnShortcutMoveToEvent(ShortcutMoveToEvent e)
        {
            var shortcut = e.Shortcut;
            if (shortcut == null)
            {
                return;
            }

            var list = ListOf(shortcut.Parent);
            // This is -1 when the shortcut is not in that list.
            var index = list.IndexOf(shortcut);

            switch (e.Direction)
            {
                case Direction.Up:
                case Direction.Down:
                    // The direction's numeric value is added to the index as an offset, and a move
                    // past either end of the list is ignored.
                    var newIndex = index + (int)e.Direction;
                    if (newIndex < 0 || newIndex >= list.Count)
                    {
                        return;
                    }
                    list.Move(index, newIndex);
                    break;

                // Left takes the shortcut out of its folder and places it right after that folder
                // in the folder's own list. Example: root [F, X] with F holding [S]; S leaves F, F
                // sits at 0, so S goes to 1, giving [F, S, X]. A top-level shortcut has no folder
                // and stays put.
                case Direction.Left:
                    var folder = shortcut.Parent;
                    if (folder == null)
                    {
                        return;
                    }
                    list.Remove(shortcut);
                    Insert(shortcut, folder.Parent, ListOf(folder.Parent).IndexOf(folder) + 1);
                    break;

                case Direction.Right:
                    // Right makes the shortcut the last child of the item above it and expands
                    // that item. An index below 1 means first in the list or not found, and then
                    // nothing happens.
                    if (index < 1)
                    {
                        return;
                    }
                    var previous = list[index - 1];
                    list.Remove(shortcut);
                    Insert(shortcut, previous, -1);
                    previous.IsExpanded = true;
                    break;
            }

            // Reached only when something moved; each early return skips the image reload and the
            // save.
            Changed(shortcut);
        }

        private void OnDropEvent(DropEvent e)
        {
            // A Shortcut dragged within the tree is moved, not copied.
            if (e.Data.GetDataPresent(typeof(Shortcut)))
            {
                Move((Shortcut)e.Data.GetData(typeof(Shortcut)), e.Parent, e.Index);
                return;
            }

            var shortcuts = new List<Shortcut>();

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                foreach (var path in (string[])e.Data.GetData(DataFormats.FileDrop))
                {
                    // Each path is converted on its own, so one unreadable file does not stop the
                    // others.
                    try
                    {
                        shortcuts.Add(FromPath(path));
                    }
                    catch (Exception ex)
                    {
                        _log.Warn("Could not read the dropped file: " + path, ex);
                    }
                }
            }
            else if (e.Data.GetDataPresent(DataFormats.Text))
            {
                var text = ((string)e.Data.GetData(DataFormats.Text)).Trim();
                // Text is accepted only as an absolute http or https URL, and its host becomes the
                // name.
                if (Uri.TryCreate(text, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    shortcuts.Add(new Shortcut { Name = uri.Host, Path = text });
                }
            }

            // A non-negative index advances after each insert, so several dropped files keep their
            // order. Example: index 2 with three files inserts at 2, 3 and 4. An index of -1
            // appends each one, which also keeps the order.
            var index = e.Index;
            foreach (var shortcut in shortcuts)
            {
                Insert(shortcut, e.Parent, index);
                if (index >= 0)
                {
                    index++;
                }
                Changed(shortcut);
            }
        }

        /// <summary>
        /// Moves source into target's list at index (-1 appends), never into itself or one of its descendants.
        /// </summary>
        private void Move(Shortcut source, Shortcut target, int index)
        {
            if (source == null)
            {
                return;
            }

            // Walks from target up through its ancestors, and if source is among them the move
            // would put source inside its own subtree, so it is refused. A null target, which is
            // the top level, has no ancestors and always passes.
            for (var shortcut = target; shortcut != null; shortcut = shortcut.Parent)
            {
                if (shortcut == source)
                {
                    return;
                }
            }

            var list = ListOf(source.Parent);
            var oldIndex = list.IndexOf(source);
            list.Remove(source);

            // Removing source from the same list shifts later items left by one, so an index past
            // the old position is lowered. Example: in [A, B, C, D], moving A to 3 gives [B, C, D]
            // after removal, the index drops to 2, and the result is [B, C, A, D].
            if (list == ListOf(target) && oldIndex >= 0 && oldIndex < index)
            {
                index--;
            }

            Insert(source, target, index);
            Changed(source);
        }

        private ObservableCollection<Shortcut> ListOf(Shortcut parent)
        {
            // A null parent stands for the top level, so top-level items keep Parent null.
            return parent == null ? Data.Shortcuts : parent.Shortcuts;
        }

        private void Insert(Shortcut shortcut, Shortcut parent, int index)
        {
            var list = ListOf(parent);
            // Parent is set here so it always matches the list the shortcut is placed in.
            shortcut.Parent = parent;

            // Negative or past-the-end indexes append. For a list of 3, index 5 appends, and index
            // 3 also lands last through Insert.
            if (index < 0 || index > list.Count)
            {
                list.Add(shortcut);
            }
            else
            {
                list.Insert(index, shortcut);
            }
        }

        private void Changed(Shortcut shortcut)
        {
            // Top-level shortcuts have no parent to refresh.
            if (shortcut.Parent != null)
            {
                _eventAggregator.Publish(new LoadImageEvent(shortcut.Parent));
            }

            _eventAggregator.Publish(new LoadImageEvent(shortcut, true));
            Save();
        }

        #endregion

        #region Formats

        private static Shortcut FromPath(string path)
        {
            // The trailing separator is trimmed so a folder path such as C:\Tools\ yields the name
            // Tools, and when no name results the full path is used instead.
            var name = Path.GetFileNameWithoutExtension(path.TrimEnd(Path.DirectorySeparatorChar));
            var shortcut = new Shortcut { Name = string.IsNullOrEmpty(name) ? path : name, Path = path };

            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".lnk":
                    // The shell object is created late-bound by ProgID, and CreateShortcut on an
                    // existing .lnk loads it. Its target, arguments and working folder replace the
                    // dropped path, but the name stays the .lnk file's name. COM failures
                    // propagate to the caller.
                    var shellType = Type.GetTypeFromProgID("WScript.Shell");
                    var shell = Activator.CreateInstance(shellType);
                    var link = (IWshShortcut)shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                    shortcut.Path = link.TargetPath;
                    shortcut.Parameters = link.Arguments;
                    shortcut.StartIn = link.WorkingDirectory;
                    break;

                case ".url":
                    // Only the first line starting with URL= in any case is used, and Substring(4)
                    // drops that prefix. Without such a line, Path stays the .url file itself.
                    var url = File.ReadLines(path).FirstOrDefault(x => x.StartsWith("URL=", StringComparison.OrdinalIgnoreCase));
                    if (url != null)
                    {
                        shortcut.Path = url.Substring(4).Trim();
                    }
                    break;
            }

            return shortcut;
        }

        private static List<Shortcut> ReadXml(string filePath)
        {
            using (var reader = new StreamReader(filePath))
            {
                var data = (ImpExpData)new XmlSerializer(typeof(ImpExpData)).Deserialize(reader);
                // A null Shortcuts collection gives an empty list.
                return data.Shortcuts?.ToList() ?? new List<Shortcut>();
            }
        }

        /// <summary>
        /// Reads a Netscape bookmark file: H3 opens a folder whose following DL holds its items, A is a shortcut, HR a separator.
        /// </summary>
        private static List<Shortcut> ReadBookmarks(string html)
        {
            var result = new List<Shortcut>();
            var lists = new Stack<ICollection<Shortcut>>();
            ICollection<Shortcut> current = result;
            Shortcut folder = null;

            foreach (Match match in _bookmarkTags.Matches(html))
            {
                // A DL right after an H3 descends into that folder, while a DL with no pending
                // folder keeps the current list, so the file's outer DL still maps to result.
                // Example: in <DL><H3>A</H3><DL><A>b</A></DL></DL>, the first DL pushes result and
                // stays there, A is added and becomes pending, the next DL switches to A's
                // children, b lands in A, and each /DL pops back to result.
                if (match.Groups["open"].Success)
                {
                    lists.Push(current);
                    current = folder != null ? folder.Shortcuts : current;
                    folder = null;
                }
                else if (match.Groups["close"].Success)
                {
                    // An unmatched /DL falls back to the top level instead of failing on an empty
                    // stack.
                    current = lists.Count > 0 ? lists.Pop() : result;
                }
                else if (match.Groups["separator"].Success)
                {
                    // A separator is stored as a shortcut named "-", the same form WriteBookmarks
                    // turns back into HR.
                    current.Add(new Shortcut { Name = "-" });
                }
                else
                {
                    // Entities in names and HREFs are decoded. A folder is added to the list at
                    // once and only becomes the target of the next DL.
                    var shortcut = new Shortcut { Name = WebUtility.HtmlDecode(match.Groups["name"].Value.Trim()) };

                    if (match.Groups["folder"].Success)
                    {
                        folder = shortcut;
                    }
                    else
                    {
                        shortcut.Path = WebUtility.HtmlDecode(match.Groups["href"].Value);
                    }

                    current.Add(shortcut);
                }
            }

            return result;
        }

        private static void WriteBookmarks(StringBuilder sb, IEnumerable<Shortcut> shortcuts, string indent)
        {
            // Each level gets its own DL block, indented four spaces deeper than its parent.
            sb.AppendLine(indent + "<DL><p>");

            foreach (var shortcut in shortcuts)
            {
                var name = WebUtility.HtmlEncode(shortcut.Name);

                // The checks run in order: a "-" name is a separator, anything with children is a
                // folder, and everything else is a link, so an empty folder is written as an A
                // with its Path.
                if (shortcut.Name == "-")
                {
                    sb.AppendLine(indent + "    <HR>");
                }
                else if (shortcut.Shortcuts.Any())
                {
                    sb.AppendLine(indent + "    <DT><H3>" + name + "</H3>");
                    WriteBookmarks(sb, shortcut.Shortcuts, indent + "    ");
                }
                else
                {
                    sb.AppendLine(indent + "    <DT><A HREF=\"" + WebUtility.HtmlEncode(shortcut.Path) + "\">" + name + "</A>");
                }
            }

            sb.AppendLine(indent + "</DL><p>");
        }

        #endregion
    }
}
