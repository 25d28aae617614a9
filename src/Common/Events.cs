/*
 * Message types with no behaviour of their own. The empty classes carry no data, so only their
 * type tells receivers what happened. The others carry a fixed payload that is set once in the
 * constructor and exposed through get-only properties. OpenContextMenuEvent is the exception: its
 * flag can be changed after construction. Nothing in these classes checks its arguments, so null
 * shortcuts, windows or strings pass through unchanged to whoever handles the message.
 */
using System;
using System.Windows;
using wellevia.Data;
using wellevia.Enums;

namespace wellevia.Events
{
    internal class ShowDesktopViewEvent { public ShowDesktopViewEvent() { } }

    internal class CloseDesktopViewEvent { public CloseDesktopViewEvent() { } }

    internal class ShowNotifyIconEvent { public ShowNotifyIconEvent() { } }

    internal class CloseNotifyIconEvent { public CloseNotifyIconEvent() { } }

    internal class UpdateNotifyIconEvent { public UpdateNotifyIconEvent() { } }

    internal class ShowConfigViewEvent { public ShowConfigViewEvent() { } }

    internal class ReloadEvent { public ReloadEvent() { } }

    /// <summary>
    /// Carries the WPF Window that is to be repositioned. The reference is held as given, not
    /// copied.
    /// </summary>
    internal class RepositionWindowEvent
    {
        internal RepositionWindowEvent(Window window)
        {
            Window = window;
        }

        internal Window Window { get; }
    }

    /// <summary>
    /// Wraps the single Shortcut that a receiver should run.
    /// </summary>
    internal class ExecuteShortcutEvent
    {
        internal ExecuteShortcutEvent(Shortcut shortcut)
        {
            Shortcut = shortcut;
        }

        internal Shortcut Shortcut { get; }
    }

    internal class UpdateJumpListEvent { public UpdateJumpListEvent() { } }

    internal class LoadDataEvent { public LoadDataEvent() { } }

    internal class SaveDataEvent { public SaveDataEvent() { } }

    /// <summary>
    /// Calling the constructor with no argument leaves Section as an empty string, not null.
    /// </summary>
    internal class OpenHelpEvent
    {
        internal OpenHelpEvent(string section = "") => Section = section;

        internal string Section { get; }
    }

    /// <summary>
    /// Bundles a WPF drag-and-drop data object with a target Shortcut and an integer index. How the
    /// index is read is left to the handler.
    /// </summary>
    internal class DropEvent
    {
        internal DropEvent(IDataObject data, Shortcut parent, int index)
        {
            Data = data;
            Parent = parent;
            Index = index;
        }

        internal IDataObject Data { get; }
        internal Shortcut Parent { get; }
        internal int Index { get; }
    }

    /// <summary>
    /// Pairs a new Shortcut with the Shortcut it is to be added under.
    /// </summary>
    internal class ShortcutAddEvent
    {
        internal ShortcutAddEvent(Shortcut shortcut, Shortcut parent)
        {
            Shortcut = shortcut;
            Parent = parent;
        }

        internal Shortcut Shortcut { get; }
        internal Shortcut Parent { get; }
    }

    /// <summary>
    /// Describes moving Source relative to Target at Index. These classes give no meaning to the
    /// index and apply no range check.
    /// </summary>
    internal class ShortcutMoveEvent
    {
        internal ShortcutMoveEvent(Shortcut source, Shortcut target, int index)
        {
            Source = source;
            Target = target;
            Index = index;
        }

        internal Shortcut Source { get; }
        internal Shortcut Target { get; }
        internal int Index { get; }
    }

    /// <summary>
    /// Names a shortcut and a Direction value to move it in.
    /// </summary>
    internal class ShortcutMoveToEvent
    {
        internal ShortcutMoveToEvent(Shortcut shortcut, Direction direction)
        {
            Shortcut = shortcut;
            Direction = direction;
        }

        internal Shortcut Shortcut { get; }
        internal Direction Direction { get; }
    }

    internal class ShortcutRemoveEvent
    {
        internal ShortcutRemoveEvent(Shortcut shortcut) => Shortcut = shortcut;

        internal Shortcut Shortcut { get; }
    }

    /// <summary>
    /// LoadSubLevels defaults to false, so by default only the given shortcut is flagged for image
    /// loading.
    /// </summary>
    internal class LoadImageEvent
    {
        internal LoadImageEvent(Shortcut shortcut, bool loadSubLevels = false)
        {
            Shortcut = shortcut;
            LoadSubLevels = loadSubLevels;
        }

        internal Shortcut Shortcut { get; }
        internal bool LoadSubLevels { get; }
    }

    internal class TabChangedEvent
    {
        internal TabChangedEvent(TabType tabType) => TabType = tabType;

        internal TabType TabType { get; }
    }

    internal class SetBusyStateEvent
    {
        internal SetBusyStateEvent(bool isBusy) => IsBusy = isBusy;

        internal bool IsBusy { get; }
    }

    /// <summary>
    /// The array reference is stored as passed, so later changes the caller makes to it are visible
    /// through Args.
    /// </summary>
    internal class ProcessArgsEvent
    {
        internal ProcessArgsEvent(string[] args) => Args = args;

        internal string[] Args { get; }
    }

    internal class ReloadIconsEvent { public ReloadIconsEvent() { } }

    /// <summary>
    /// Unlike every other payload in this file, IsRightClick has a public setter and can be changed
    /// after the event is created.
    /// </summary>
    internal class OpenContextMenuEvent
    {
        internal OpenContextMenuEvent(bool isRightClick) => IsRightClick = isRightClick;

        public bool IsRightClick { get; set; }
    }

    internal class OpenSearchEvent { public OpenSearchEvent() { } }

    internal class CloseSearchEvent { public CloseSearchEvent() { } }

    internal class SendWindowToBackgroundEvent { public SendWindowToBackgroundEvent() { } }

    /// <summary>
    /// ViewModel is typed as object, so receivers must cast or type-test it themselves.
    /// </summary>
    internal class ModalOpenEvent
    {
        public ModalOpenEvent(object viewModel) => ViewModel = viewModel;

        public object ViewModel { get; }
    }

    internal class ModalCloseEvent
    {
        /// <summary>
        /// Result defaults to false when the caller omits it.
        /// </summary>
        public ModalCloseEvent(object viewModel, bool result = false)
        {
            ViewModel = viewModel;
            Result = result;
        }

        public object ViewModel { get; }
        public bool Result { get; }
    }

    /// <summary>
    /// The colour is kept as an unvalidated string.
    /// </summary>
    internal class AccentColorChanged
    {
        internal AccentColorChanged(string hexColor) => HexColor = hexColor;

        public string HexColor { get; }
    }

    internal class ThemeChanged
    {
        internal ThemeChanged(bool isDarkMode) => IsDarkMode = isDarkMode;

        public bool IsDarkMode { get; }
    }

    internal class ShowDesktopError
    {
        internal ShowDesktopError(string error) => Error = error;

        public string Error { get; }
    }

    internal class SetRenderingModeEvent
    {
        internal SetRenderingModeEvent(bool useGpu) => UseGpu = useGpu;

        public bool UseGpu { get; }
    }
}
