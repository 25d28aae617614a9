/*
 * Lets only one copy of the application run per install folder and instance name, and forwards the
 * arguments of later copies to the first. A named semaphore marks the running copy.
 * IsFirstInstance either creates the semaphore and starts a background pipe listener, or finds it,
 * sends its own arguments over the named pipe and returns false. The first copy hands each
 * received argument string to OnArgumentsReceived.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

using wellevia.Events;
using wellevia.Interfaces;
using wellevia.Logging;

namespace wellevia.Services
{
    internal class SingleInstanceService
    {
        /// <summary>
        /// Invoked on the listener's thread-pool thread, not the UI thread, once for each received
        /// message.
        /// </summary>
        internal Action<string> OnArgumentsReceived;

        private readonly ILogger _log;
        private readonly IArgsService _argsService;
        private readonly string _pipeName;

        /// <summary>
        /// Holds the semaphore handle for the life of the process. The named object, and so the
        /// first-instance marker, exists while some handle to it is open.
        /// </summary>
        private static Semaphore _semaphore;

        internal SingleInstanceService(ILogger log, IArgsService argsService)
        {
            _log = log;
            _argsService = argsService;

            _pipeName = $"Wellevia.Run.PipeStream_{_argsService.InstanceName}";
        }

        internal bool IsFirstInstance()
        {
            try
            {
                // Hashing the base directory together with the instance name gives a fixed-length
                // name without path separators. It also lets separate installs each have their own
                // first instance.
                var name = $"Wellevia.Run.{GetSha256Hash(AppDomain.CurrentDomain.BaseDirectory + _argsService.InstanceName)}";

                if (Semaphore.TryOpenExisting(name, out _semaphore))
                {
                    SendArguments();
                    return false;
                }

                _semaphore = new Semaphore(0, 1, name);
                Task.Run(ListenForArguments);

                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied on an existing semaphore, such as one created by another user,
                // counts as another instance already running.
                return false;
            }
        }

        private void ListenForArguments()
        {
            try
            {
                // The pipe grants access only to the current user's account.
                var security = new PipeSecurity();
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    security.AddAccessRule(new PipeAccessRule(identity.User, PipeAccessRights.FullControl, AccessControlType.Allow));
                }

                using (var server = new NamedPipeServerStream(
                    _pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Message, PipeOptions.Asynchronous, 0, 0, security))
                {
                    server.WaitForConnection();

                    var bytes = new byte[1024];

                    using (var memStream = new MemoryStream())
                    {
                        // Message mode lets a payload longer than the 1024-byte buffer arrive over
                        // several reads. IsMessageComplete tells when the whole message has been
                        // copied.
                        do
                        {
                            var length = server.Read(bytes, 0, bytes.Length);
                            memStream.Write(bytes, 0, length);
                        } while (!server.IsMessageComplete);

                        var args = Encoding.UTF8.GetString(memStream.ToArray());

                        OnArgumentsReceived.Invoke(args);

                        server.Disconnect();
                    }
                }

                // Calls itself to serve the next second instance. Any exception, including one
                // from a null OnArgumentsReceived, is logged and ends listening.
                ListenForArguments();
            }
            catch (Exception ex)
            {
                _log.Error("Unexpected error while waiting for connections from a second instance.", ex);
            }
        }

        private void SendArguments()
        {
            var args = _argsService.GetArgValues();

            // With no arguments nothing is sent, and IsFirstInstance still returns false.
            if (string.IsNullOrEmpty(args))
            {
                return;
            }

            try
            {
                using (var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out, PipeOptions.None))
                {
                    // Waits up to 5000 ms for the first instance's listener. A timeout throws and
                    // is logged, and the arguments are dropped.
                    client.Connect(5000);

                    if (client.IsConnected)
                    {
                        var bytes = Encoding.UTF8.GetBytes(args);
                        client.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Unexpected error while signaling first instance.", ex);
            }
        }

        private static string GetSha256Hash(string input)
        {
            using (var sha256 = SHA256.Create())
            {
                // BitConverter renders the 32-byte digest as dash-separated pairs such as
                // "AB-01-…". Removing the dashes leaves 64 uppercase hex characters.
                return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", string.Empty);
            }
        }
    }
}
