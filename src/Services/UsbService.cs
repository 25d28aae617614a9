using wellevia.Events;
using wellevia.Interfaces;
using System;
using System.Windows.Forms;

namespace wellevia.Services
{
    /// <summary>
    /// Processes WM_DEVICECHANGE messages sent by the system and triggers an event. 
    /// </summary>
    public class UsbService : NativeWindow, IUsbService, IDisposable
    {
        /// <summary>
        /// Used to ignore dispose calls on an object that is already disposed.
        /// </summary>
        private bool _isDisposed;

        private IEventAggregator _eventAggregator;

        internal UsbService(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            // default window creation parameters
            CreateParams cp = new CreateParams();
            // Create the window handle.
            CreateHandle(cp);
            _isDisposed = false;
        }

        protected override void WndProc(ref Message msg)
        {
            // The default processing runs first, and the message is only observed here, never
            // consumed.
            base.WndProc(ref msg);
            // WM_DEVICECHANGE
            if (msg.Msg == 0x0219)
            {
                // Only device arrival and removal trigger an icon reload, and all other wParam
                // values are ignored.
                int iWParam = msg.WParam.ToInt32();
                // device change events : DBT_DEVICEARRIVAL / DBT_DEVICEREMOVECOMPLETE
                if (iWParam == 0x8000 || iWParam == 0x8004)
                {
                    _eventAggregator.Publish(new ReloadIconsEvent());
                }
            }
        }

        /// <summary>
        /// Handle the dispose call
        /// </summary>
        public void Dispose()
        {
            // The flag makes repeated Dispose calls harmless, so the handle is destroyed only
            // once.
            if (!_isDisposed)
            {
                DestroyHandle();
                _isDisposed = true;
                GC.SuppressFinalize(this);
            }
        }
    }
}
