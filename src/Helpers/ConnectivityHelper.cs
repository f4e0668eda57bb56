/*
 * Polls a Microsoft Graph address every ten seconds to keep an online flag, and lets callers await
 * the return of the connection. Start stores the view model and starts a single timer. Each tick's
 * CheckAsync changes IsOnline only when the result differs. Going online completes the pending
 * waiter, and going offline posts a waiting message to the view model. Both wait methods await the
 * same completion source, which is replaced each time it completes.
 */
using Avalonia.Threading;
using GarbeRen.ViewModels;

namespace GarbeRen.Helpers
{
    /// <summary>
    /// Watches whether the Microsoft 365 endpoints answer (any HTTP answer counts as online),
    /// through the same HTTP stack and proxy settings the migration uses.
    /// </summary>
    public static class ConnectivityHelper
    {
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
        private static TaskCompletionSource _nextOnline = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private static Timer _timer;
        private static ExportProgressViewModel _viewModel;

        public static bool IsOnline { get; private set; } = true;

        public static void Start(ExportProgressViewModel vm)
        {
            _viewModel = vm;
            // Only the first call creates the timer; later calls only replace the view model that
            // offline messages are posted to.
            if (_timer == null)
                _timer = new Timer(async _ => await CheckAsync(), null, TimeSpan.Zero, TimeSpan.FromSeconds(10));
        }

        private static async Task CheckAsync()
        {
            bool online;
            try
            {
                using var response = await _http.SendAsync(new HttpRequestMessage(HttpMethod.Head, "https://graph.microsoft.com/v1.0/"));
                // Any HTTP response counts as online, even an error status; only a thrown
                // exception, such as the 15-second timeout, counts as offline.
                online = true;
            }
            catch
            {
                online = false;
            }

            if (online == IsOnline)
                return;

            IsOnline = online;
            if (online)
            {
                var reached = _nextOnline;
                // The new source is installed before the old one completes, so anyone who starts
                // waiting after this point waits for the next return to online instead of passing
                // at once.
                _nextOnline = new(TaskCreationOptions.RunContinuationsAsynchronously);
                reached.TrySetResult();
            }
            else
            {
                var vm = _viewModel;
                if (vm != null)
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        vm.CurrentFolderName = "Waiting for the internet connection...";
                    });
                }
            }
        }

        public static Task WaitIfOfflineAsync(CancellationToken ct)
        {
            if (IsOnline)
                return Task.CompletedTask;

            return _nextOnline.Task.WaitAsync(ct);
        }

        public static Task WaitForNextOnlineAsync(CancellationToken ct)
        {
            return _nextOnline.Task.WaitAsync(ct);
        }
    }
}
