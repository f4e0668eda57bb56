/*
 * Copies Aspose.Email PST items into an Exchange Online mailbox: mail and contacts through
 * Microsoft Graph, and calendar, task and note folders through EWS. MigrateGraphPstFolders walks
 * the folder tree and routes each folder by name, container class and the type flags in
 * MigrationInfo. For mail, MigrateFolder runs a PST-reading producer and a Graph-posting consumer
 * joined by the bounded ChannelGlobal, and failed single posts cycle back through _retryQueue.
 * Messages are created first and their attachments uploaded afterwards, inline or through upload
 * sessions. Throttling and outages are absorbed by ResilientRetryHandler in the HTTP pipeline and
 * by ExecuteWithRetryAsync around SDK calls. ChannelGlobal and _retryQueue are instance fields, so
 * one helper handles one mail folder at a time.
 */
using Avalonia.Threading;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using Azure.Core;
using Azure.Identity;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Graph.Users.Item.Messages.Item.Attachments.CreateUploadSession;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using GarbeRen.Models;
using GarbeRen.ViewModels;
using File = System.IO.File;
using Channel = System.Threading.Channels.Channel;
using ExchangeService = Microsoft.Exchange.WebServices.Data.ExchangeService;
using ExchangeVersion = Microsoft.Exchange.WebServices.Data.ExchangeVersion;
using OAuthCredentials = Microsoft.Exchange.WebServices.Data.OAuthCredentials;
using ImpersonatedUserId = Microsoft.Exchange.WebServices.Data.ImpersonatedUserId;
using ConnectingIdType = Microsoft.Exchange.WebServices.Data.ConnectingIdType;

namespace GarbeRen.Helpers;

/// <summary>
/// Dispose releases the GraphServiceClient given to the constructor along with the lazily built EWS
/// helper, so the caller hands ownership of that client to this object and must not use it after
/// disposal.
/// </summary>
public class BulkGraphOfficeHelper : IDisposable
{
    /// <summary>
    /// Supplies the client id, tenant id and secret that EnsureEWSService uses to build the EWS
    /// token manager. MigrateGraphPstFolders takes its own viewModel parameter, which shadows this
    /// field inside that method.
    /// </summary>
    BulkProgressViewModel viewModel;

    private GraphServiceClient _graphClient;
    /// <summary>
    /// Static, so every instance shares the credential from the latest CreateGraphClient call; each
    /// call replaces it.
    /// </summary>
    private static TokenCredential _credentials;
    /// <summary>
    /// Built on the first EWS folder by EnsureEWSService and reused for every later calendar, task,
    /// note or EWS contact folder handled by this instance; Dispose clears both.
    /// </summary>
    private BulkEWSOfficeHelper _ewsHelper;
    private ExchangeService _ewsService;
    /// <summary>
    /// Appends one timestamped line per call. A blank path turns logging off, and any I/O error is
    /// swallowed so that a failing log never aborts a migration. The lock is per instance, so it
    /// orders the producer and consumer threads of one helper but not separate helpers writing to
    /// the same file.
    /// </summary>
    private  void Log(string path, string message)
    {
        try
        {
            // Checked before taking the lock, so a disabled log costs no locking.
            if (string.IsNullOrWhiteSpace(path)) return;

            lock (_logSync) // Ensure only one thread writes to the file at a time
            {
                File.AppendAllText(path, $"{DateTime.Now}:: {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // ignore logging failures
        }
    }

    private readonly object _logSync = new object();
    /// <summary>
    /// Holds messages whose single post failed, each with its attempt count. The consumer in
    /// MigrateFolder enqueues them and the producer dequeues them and writes them back into
    /// ChannelGlobal; a concurrent queue is needed because the two run on separate thread-pool
    /// tasks.
    /// </summary>
    private readonly ConcurrentQueue<(MapiMessage item, int estimatedBytes, string entryId , string folderId, string folderDisplayName, int position, int attempt)> _retryQueue = new();

    /// <summary>
    /// Takes the client as given, typically one built by CreateGraphClient; nothing is validated
    /// here.
    /// </summary>
    public BulkGraphOfficeHelper(GraphServiceClient graphClient, BulkProgressViewModel vm)
    {
        _graphClient = graphClient;
        viewModel = vm;
    }

    // --- Retry utility (handles 429/503; respects Retry-After) ---
    private static async Task<T> ExecuteWithRetryAsync<T>(Func<Task<T>> action, string operation, CancellationToken token, int maxRetries = DefaultMaxRetries)
    {
        // Before each attempt the token is checked and the call waits while offline. A
        // ServiceException that IsRetryable accepts, or any HttpRequestException, leads to a
        // backoff and another try, up to maxRetries retries; with the default of 6 the action runs
        // at most seven times. The seventh failure, any other exception and cancellation all
        // propagate to the caller. Every attempt here may itself contain resends made by
        // ResilientRetryHandler underneath.
        int attempt = 0;
        while (true)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                await ConnectivityHelper.WaitIfOfflineAsync(token).ConfigureAwait(false);
                return await action().ConfigureAwait(false);
            }

            catch (ServiceException ex) when (IsRetryable<T>(ex) && attempt < maxRetries)
            {
                // GetDelay honours a numeric Retry-After capped at 120 seconds and otherwise
                // doubles from 2 seconds: attempts 0 to 5 wait 2, 4, 8, 16, 32 and then 60
                // seconds, the last being 64 capped.
                var delay = GetDelay<T>(ex, attempt);
                // When offline, the backoff races the connectivity wait, so whichever finishes
                // first ends the pause. Task.WhenAny does not throw if the delay is cancelled; the
                // cancel is then raised by ThrowIfCancellationRequested at the top of the next
                // pass.
                if (!ConnectivityHelper.IsOnline)
                    await Task.WhenAny(Task.Delay(delay, token), ConnectivityHelper.WaitIfOfflineAsync(token)).ConfigureAwait(false);
                else
                    await Task.Delay(delay, token).ConfigureAwait(false);
                attempt++;
            }
            catch (HttpRequestException) when (attempt < maxRetries)
            {
                // network blips during long uploads → wait for next-online event instead of sleeping blindly
                var delay = TimeSpan.FromSeconds(Math.Min(60, Math.Pow(2, attempt)));
                // Network errors back off 1, 2, 4, 8, 16 and 32 seconds for attempts 0 to 5, with
                // the same race against reconnection when offline.
                if (!ConnectivityHelper.IsOnline)
                    await Task.WhenAny(Task.Delay(delay, token), ConnectivityHelper.WaitIfOfflineAsync(token)).ConfigureAwait(false);
                else
                    await Task.Delay(delay, token).ConfigureAwait(false);
                attempt++;
            }
        }
    }

    /// <summary>
    /// Decides from the status code and the message text. Matching is a case-insensitive substring
    /// search over the whole message, so any error whose text contains one of the markers is
    /// retried whatever its status; a 403 without such a marker is retried only when the text names
    /// applicationThrottled.
    /// </summary>
    private static bool IsRetryable<T>(ServiceException ex)
    {
        int status = ex.ResponseStatusCode;
        var msg = ex.Message ?? string.Empty;

        // Common retryables
        switch (status)
        {
            case 429: // Too Many Requests
            case 503: // Service Unavailable
            case 504: // Gateway Timeout
                return true;
        }

        // Some tenants surface (Retry-After / Throttled) as 403 with applicationThrottled
        if (status == 403 && msg.Contains("applicationThrottled", StringComparison.OrdinalIgnoreCase))
            return true;

        // Retried whatever the status, on the message text alone.
        if (msg.Contains("IncomingBytes limit", StringComparison.OrdinalIgnoreCase))
            return true;

        // Also retry some message markers
        if (msg.Contains("TooManyRequests", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("Throttled", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("temporarily unavailable", StringComparison.OrdinalIgnoreCase))
            return true;

        // Anything else, such as 400, 404 or 412, reaches the caller on the first failure; the
        // attachment uploaders handle 412 themselves.
        return false;
    }

    /// <summary>
    /// Reads only a numeric Retry-After: a value of 300 yields 120 seconds, while an HTTP-date or
    /// unparsable value falls through to the exponential backoff below.
    /// </summary>
    private static TimeSpan GetDelay<T>(ServiceException ex, int attempt)
    {
        // Prefer Retry-After header when provided
        if (ex.ResponseHeaders != null && ex.ResponseHeaders.TryGetValues("Retry-After", out var values) && values != null)
        {
            // A negative or non-numeric first value is ignored and the exponential backoff is
            // used.
            if (int.TryParse(values.FirstOrDefault(), out var seconds) && seconds >= 0)
                return TimeSpan.FromSeconds(Math.Min(120, seconds));
        }

        // Exponential backoff
        return TimeSpan.FromSeconds(Math.Min(60, Math.Pow(2, attempt + 1)));
    }

    /// <summary>
    /// Backoff used by UploadLargeAttachmentAsync between ServiceException attempts. A numeric
    /// Retry-After is capped at 120 seconds, and an HTTP-date gives the time left until it with no
    /// cap; any parse trouble falls through to the formula below.
    /// </summary>
    private static TimeSpan GetRetryDelay(ServiceException ex, int attempt)
    {
        try
        {
            // Prefer Retry-After header when provided
            if (ex.ResponseHeaders != null && ex.ResponseHeaders.TryGetValues("Retry-After", out var values))
            {
                // Only the first Retry-After value is read.
                var first = values.FirstOrDefault();
                if (int.TryParse(first, out var seconds) && seconds >= 0)
                    return TimeSpan.FromSeconds(Math.Min(120, seconds));

                // value may be an HTTP-date
                if (DateTimeOffset.TryParse(first, out var dt))
                {
                    var delta = dt - DateTimeOffset.UtcNow;
                    // A date already past gives a zero or negative span and falls through to the
                    // backoff.
                    if (delta > TimeSpan.Zero) return delta;
                }
            }
        }
        catch
        {
            // fall back to backoff
        }

        // Exponential backoff with light jitter
        var jitter = new Random().Next(100, 400); // ms
        // 250 ms doubled per attempt, with the exponent capped at 10 and the total at 30000 ms,
        // then 100 to 399 ms of jitter added after the cap. The large uploader passes attempts 1
        // to 6, giving 500, 1000, 2000, 4000, 8000 and 16000 ms plus jitter.
        var backoff = Math.Min(30000, (int)(Math.Pow(2, Math.Min(10, attempt)) * 250.0)) + jitter;
        return TimeSpan.FromMilliseconds(backoff);
    }
    
    /// <summary>
    /// Builds an app-only client: a client-secret credential requests tokens, and requests travel
    /// through ResilientRetryHandler into an HttpClientHandler that decompresses gzip and deflate
    /// responses. The credential is also stored in the static _credentials.
    /// </summary>
    public static GraphServiceClient CreateGraphClient(string clientId, string tenantId, string clientSecret)
    {
        // The .default scope requests the application permissions already granted to the app
        // registration.
        string[] scopes = new[] { "https://graph.microsoft.com/.default" };
        _credentials = new ClientSecretCredential(tenantId, clientId, clientSecret);

         // With a 2 second base and a 60 second ceiling, the handler's own backoff is about 2, 4,
         // 8, 16, 32 and then 60 seconds, each plus 50 to 249 ms of jitter.
         var handler = new ResilientRetryHandler(
                maxRetries: DefaultMaxRetries,
                baseDelay: TimeSpan.FromSeconds(2),
                maxDelay: TimeSpan.FromSeconds(60))
            {
                // Wrap the real network handler with compression support.
                InnerHandler = new HttpClientHandler
                {
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                }
            };

            // HttpClient.Timeout covers the whole send through the handler chain, so the 30
            // minutes bound each request together with every resend and wait that
            // ResilientRetryHandler spends on it.
            var httpClient = new HttpClient(handler)
            {
                // Large attachment uploads can legitimately exceed the default 100 seconds.
                Timeout = TimeSpan.FromMinutes(30)
            };

            // Keep requests small and predictable
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            return new GraphServiceClient(httpClient, _credentials, scopes);
    }

    /// <summary>
    /// Shared retry budget: the retry count of both retry layers, the attempt limit of both
    /// attachment uploaders, and the attempt count at which ProduceMessagesAsync drops a re-queued
    /// message.
    /// </summary>
    private const int DefaultMaxRetries = 6;
    /// <summary>
    /// 3 MiB, 3,145,728 bytes. Message attachments above it go through an upload session; contact
    /// attachments above it are skipped.
    /// </summary>
    private const int SimpleAttachmentMaxBytes = 3 * 1024 * 1024;
    /// <summary>
    /// Slice size, 10,485,760 bytes, for LargeFileUploadTask; a 25 MiB attachment goes up as slices
    /// of 10, 10 and 5 MiB.
    /// </summary>
    private const int LargeUploadChunkBytes = 10 * 1024 * 1024;
    /// <summary>
    /// These four set the batch limits used by MigrateFolder, MigrateBatch and
    /// MigrateContactsBatch: at most 20 requests, an estimated 4,194,304 − 131,072 = 4,063,232
    /// bytes per batch, and a single-request ceiling of 2,097,152 − 65,536 = 2,031,616 bytes, above
    /// which an item is posted alone.
    /// </summary>
    private const int GraphBatchMaxRequests = 20;
    private const int GraphBatchMaxBytes = 4 * 1024 * 1024;
    private const int GraphSingleMaxBytesInBatch = 2 * 1024 * 1024;
    private const int BatchSafetyHeadroomBytes = 128 * 1024;

    /// <summary>
    /// Retry layer inside the HTTP pipeline, below the Graph SDK. It resends on 429, 503 and 504,
    /// on a 403 that carries Retry-After, on HttpRequestException, and on a TaskCanceledException
    /// while the caller's token is not cancelled, up to _maxRetries resends. Between tries it waits
    /// for the backoff or for connectivity to return, whichever comes first.
    /// </summary>
    private sealed class ResilientRetryHandler : DelegatingHandler
    {
        private readonly int _maxRetries;
        private readonly TimeSpan _baseDelay;
        private readonly TimeSpan _maxDelay;

        public ResilientRetryHandler(int maxRetries, TimeSpan baseDelay, TimeSpan maxDelay)
        {
            // A negative count is treated as zero, which means a single send with no resends.
            _maxRetries = Math.Max(0, maxRetries);
            _baseDelay = baseDelay;
            _maxDelay = maxDelay;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            int attempt = 0;
            while (true)
            {
                HttpResponseMessage response = null;
                try
                {
                    // Back off when network drops; waiting here protects us from hammering a dead connection.
                    await ConnectivityHelper.WaitIfOfflineAsync(cancellationToken).ConfigureAwait(false);
                    // base.SendAsync passes the request to the inner HttpClientHandler set up in
                    // CreateGraphClient.
                    response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                    // Once the budget is spent ShouldRetry returns false, so the last throttled
                    // response is handed back to the caller as received.
                    if (!ShouldRetry(response, attempt))
                        return response;

                    var delay = GetDelay(response, attempt);
                    // The rejected response is disposed before waiting, so its connection and
                    // buffers are released during the backoff.
                    response.Dispose();
                    // The race here uses WaitForNextOnlineAsync rather than WaitIfOfflineAsync; a
                    // cancelled delay does not make WhenAny itself throw.
                    await Task.WhenAny(Task.Delay(delay, cancellationToken), ConnectivityHelper.WaitForNextOnlineAsync(cancellationToken)).ConfigureAwait(false);
                    attempt++;
                    continue;
                }
                catch (HttpRequestException) when (attempt < _maxRetries)
                {
                    // A transport error before any response is retried after GetBackoffDelay; once
                    // _maxRetries such errors have occurred the exception propagates.
                    await Task.WhenAny(Task.Delay(GetBackoffDelay(attempt), cancellationToken), ConnectivityHelper.WaitForNextOnlineAsync(cancellationToken)).ConfigureAwait(false);
                    attempt++;
                    continue;
                }
                catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested && attempt < _maxRetries)
                {
                    // Large upload streams can time out while still alive; don't fail the attachment until
                    // this transport-owned retry budget has been exhausted.
                    await Task.WhenAny(Task.Delay(GetBackoffDelay(attempt), cancellationToken), ConnectivityHelper.WaitForNextOnlineAsync(cancellationToken)).ConfigureAwait(false);
                    attempt++;
                    continue;
                }
            }
        }

        /// <summary>
        /// The attempt check comes first, so with 6 retries the seventh response is returned
        /// whatever its status.
        /// </summary>
        private bool ShouldRetry(HttpResponseMessage response, int attempt)
        {
            if (attempt >= _maxRetries)
                return false;

            var status = (int)response.StatusCode;
            switch (status)
            {
                case 429:
                case 503:
                case 504:
                    return true;
            }

            // SharePoint/ODSP can return 403 with Retry-After during large upload retries.
            if (status == 403 && response.Headers.Contains("Retry-After"))
                return true;

            // Any other status, success included, is returned on the first try.
            return false;
        }

        /// <summary>
        /// A numeric Retry-After is used as is, with no cap, so 90 means 90 seconds. An HTTP-date
        /// is used only when it lies in the future and less than _maxDelay ahead; a date five
        /// minutes out, or any other value, falls back to GetBackoffDelay.
        /// </summary>
        private TimeSpan GetDelay(HttpResponseMessage response, int attempt)
        {
            if (response.Headers.TryGetValues("Retry-After", out var values))
            {
                var first = values.FirstOrDefault();
                if (int.TryParse(first, out var seconds) && seconds >= 0)
                    return TimeSpan.FromSeconds(seconds);

                if (DateTimeOffset.TryParse(first, out var dt))
                {
                    var delta = dt - DateTimeOffset.UtcNow;
                    if (delta > TimeSpan.Zero && delta < _maxDelay)
                        return delta;
                }
            }

            return GetBackoffDelay(attempt);
        }

        /// <summary>
        /// Base delay doubled per attempt plus 50 to 249 ms of jitter, capped at _maxDelay after
        /// the jitter is added: with 2 s and 60 s, attempt 3 gives 16 s plus jitter and attempt 5
        /// gives exactly 60 s.
        /// </summary>
        private TimeSpan GetBackoffDelay(int attempt)
        {
            var jitter = new Random().Next(50, 250);
            return TimeSpan.FromMilliseconds(Math.Min(
                _maxDelay.TotalMilliseconds,
                _baseDelay.TotalMilliseconds * Math.Pow(2, attempt) + jitter));
        }
    }
    /// <summary>
    /// Recreated by each MigrateFolder call and read through this field by its producer and
    /// consumer local functions, so only one folder may be in flight per instance.
    /// </summary>
    private Channel<(MapiMessage message, int estimatedBytes, string entryId, string folderId, string folderDisplayName, int position, int attempt)> ChannelGlobal;

    /// <summary>
    /// Confirms that the app credential can read the given user: a returned user gives true and an
    /// ODataError gives false, while any other exception reaches the caller.
    /// </summary>
    public static async Task<bool> ValidateCredentialsAsync(GraphServiceClient graphClient, string userEmail)
    {
        try
        {
            var user = await ExecuteWithRetryAsync(
                () => graphClient.Users[userEmail].GetAsync(),
                "ValidateCredentials",
                CancellationToken.None).ConfigureAwait(false);
            return user != null;
        }
        catch (ODataError)
        {
            return false;
        }
    }
    /// <summary>
    /// Returns true when at least one group has this mail address. Single quotes are doubled so the
    /// value stays inside the OData string literal, and the lookup is not wrapped in
    /// ExecuteWithRetryAsync.
    /// </summary>
    public static async Task<bool> IsGroupAddressValid(GraphServiceClient graphClient, string groupEmail)
    {
        // Escape for OData: double any single quotes in the address
        var escaped = groupEmail?.Replace("'", "''");

        var groups = await graphClient.Groups
            .GetAsync(config =>
            {
                config.QueryParameters.Filter = $"mail eq '{escaped}'";
                config.QueryParameters.Select = new[] { "id" };
            });

        // A null response or a null list counts as false.
        return groups?.Value?.Count > 0;
    }
    /// <summary>
    /// Creates a folder at the mailbox's top level and returns its id; GetOrCreateO365Folder calls
    /// it only after a name lookup finds nothing.
    /// </summary>
    public async Task<string> CreateCustomFolder(string folderName, string userName)
    {
        var requestBody = new MailFolder { DisplayName = folderName };
        var response = await ExecuteWithRetryAsync(
            () => _graphClient.Users[userName].MailFolders.PostAsync(requestBody),
            "CreateCustomFolder",
            CancellationToken.None).ConfigureAwait(false);

        return response.Id;
    }

    /// <summary>
    /// Same request as the three-argument CreateCustomFolder: posts a child folder under
    /// parentFolderId and returns its id.
    /// </summary>
    public async Task<string> CreateSubFolder(string folderName, string parentFolderId, string userName)
    {
        var folder = new MailFolder { DisplayName = folderName };
        var response = await ExecuteWithRetryAsync(
            () => _graphClient.Users[userName].MailFolders[parentFolderId].ChildFolders.PostAsync(folder),
            "CreateSubFolder",
            CancellationToken.None).ConfigureAwait(false);

        return response.Id;
    }

    /// <summary>
    /// Top-level lookup by exact display name, taking the first match; only when none comes back is
    /// a new folder created. Unlike the child-folder overload, the lookup is not wrapped in
    /// ExecuteWithRetryAsync.
    /// </summary>
    public async Task<string> GetOrCreateO365Folder(string folderName, string userName)
    {
        // Escape for OData: double any single quotes in the name
        var escaped = folderName?.Replace("'", "''");

        var folders = await _graphClient.Users[userName].MailFolders
            .GetAsync(requestConfig =>
            {
                requestConfig.QueryParameters.Filter = $"displayName eq '{escaped}'";
            });

        if (folders.Value != null && folders.Value.Count > 0)
        {
            // Reusing the first match means a second top-level PST folder with the same name, or a
            // later run, puts its messages into the same Graph folder.
            return folders.Value[0].Id;
        }

        return await CreateCustomFolder(folderName, userName);
    }

    /// <summary>
    /// Child lookup under parentFolderId that asks for one row and three fields. A match with a
    /// blank id counts as no match, and a new child folder is then created under the same parent.
    /// </summary>
    public async Task<string> GetOrCreateO365Folder(string folderName, string parentFolderId, string userName)
    {
        // Defensive escape for OData: double any single quotes in the name
        var escaped = folderName.Replace("'", "''");

        var folders = await ExecuteWithRetryAsync(
            () => _graphClient.Users[userName]
                              .MailFolders[parentFolderId]
                              .ChildFolders
                              .GetAsync(req =>
                              {
                                  // Only ask for what we need + limit to 1
                                  req.QueryParameters.Select = new[] { "id", "displayName", "parentFolderId" };
                                  req.QueryParameters.Top = 1;
                                  req.QueryParameters.Filter = $"displayName eq '{escaped}'";
                              }),
            "GetMailFoldersByName",
            CancellationToken.None).ConfigureAwait(false);
        if (folders?.Value != null && folders.Value.Count > 0 && !string.IsNullOrWhiteSpace(folders.Value[0].Id))
            return folders.Value[0].Id;

        return await CreateCustomFolder(folderName, parentFolderId, userName);
    }

    public async Task<string> CreateCustomFolder(string folderName, string parentFolderId, string userName)
    {
        var folder = new MailFolder { DisplayName = folderName };
        var response = await ExecuteWithRetryAsync(
            () => _graphClient.Users[userName].MailFolders[parentFolderId].ChildFolders.PostAsync(folder),
            "CreateCustomFolder",
            CancellationToken.None).ConfigureAwait(false);

        return response.Id;
    }

    /// <summary>
    /// Builds the EWS connection once per helper, on the first folder that needs it; later calls
    /// return at once. The impersonated mailbox and the access token come from the QueueItem passed
    /// on that first call and are reused for every later EWS folder on this instance.
    /// </summary>
    private async Task EnsureEWSService(QueueItem file, CancellationToken token)
    {
        if (_ewsHelper != null && _ewsService != null)
            return;

        // The token manager is built from the credentials held by the view model field, not from
        // the Graph credential.
        var tokenManager = BulkEWSOfficeHelper.CreateTokenManager(
            viewModel.Credentials.ClientId,
            viewModel.Credentials.TenantId,
            viewModel.Credentials.ClientSecret);

        _ewsHelper = new BulkEWSOfficeHelper(tokenManager, viewModel);
        var accessToken = await _ewsHelper.GetTokenAsync(file.PstFileInfo.LogPath);

        // Targets the Exchange Online EWS endpoint and acts as file.MigrationInfo.UserName through
        // SMTP-address impersonation, authenticated with the access token fetched above.
        _ewsService = new ExchangeService(ExchangeVersion.Exchange2013_SP1)
        {
            Url = new Uri("https://outlook.office365.com/EWS/Exchange.asmx"),
            Credentials = new OAuthCredentials(accessToken),
            ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, file.MigrationInfo.UserName)
        };
    }
    /// <summary>
    /// Visits the direct subfolders of rootFolder in order. System folders are skipped, special
    /// folders go to the calendar, contact, task or note migrator when that type is selected, and
    /// regular folders are migrated as mail and recursed into with their new Graph id as parent.
    /// Failures are logged per folder and the loop goes on; only cancellation escapes.
    /// </summary>
    public async Task MigrateGraphPstFolders(FolderInfo rootFolder, PersonalStorage pst, QueueItem file, BulkGraphOfficeHelper graphHelper, BulkProgressViewModel viewModel, IncrementalHelper tracker, CancellationToken token, string parentFolderId = null)
    {
        var pstFileName = Path.GetFileNameWithoutExtension(file.MigrationInfo.PstFilePath);
        foreach (var folder in rootFolder.GetSubFolders())
        {
            try
            {
                token.ThrowIfCancellationRequested();

                // Lowercasing does not change the tests below, which all compare ignoring case.
                var folderDisplayName = folder.DisplayName.ToLower();

                // Handle system and special system folders
                if (IsSystemFolder(folderDisplayName))
                {
                    Log(file.PstFileInfo.LogPath, $"Skipping system folder: {folder.DisplayName}");
                    continue;
                }

                // IsSpecialSystemFolder matches only the exact names Calendar, Contacts, Tasks,
                // Notes and Journal, so the container-class checks below apply only to folders
                // with one of those names; a calendar folder under any other name takes the mail
                // path.
                if (IsSpecialSystemFolder(folderDisplayName))
                {
                    // Because && binds tighter than ||, each name-or-class test pairs with its own
                    // type flag. A Journal folder, or a special folder whose type is not selected,
                    // fails every pair and is logged as skipped below.
                    if ((folderDisplayName.Contains("calendar", StringComparison.OrdinalIgnoreCase)
                        || folder.ContainerClass == "IPF.Appointment")
                        && file.MigrationInfo.IsCalendar
                        || (folderDisplayName.Contains("contacts", StringComparison.OrdinalIgnoreCase)
                        || folder.ContainerClass == "IPF.Contact") && file.MigrationInfo.IsContact
                        || (folderDisplayName.Contains("tasks", StringComparison.OrdinalIgnoreCase)
                        || folder.ContainerClass == "IPF.Task") && file.MigrationInfo.IsTask
                        || (folderDisplayName.Contains("notes", StringComparison.OrdinalIgnoreCase)
                        || folder.ContainerClass == "IPF.StickyNote") && file.MigrationInfo.IsNote)
                    {
                        if ((folderDisplayName.Contains("calendar", StringComparison.OrdinalIgnoreCase) 
                            || folder.ContainerClass == "IPF.Appointment")
                            && file.MigrationInfo.IsCalendar)
                        {
                             await MigrateCalendarsUsingEws(folder, pst , file, tracker, token);
                        }
                        else if ((folderDisplayName.Contains("contacts", StringComparison.OrdinalIgnoreCase) 
                            || folder.ContainerClass == "IPF.Contact")
                            && file.MigrationInfo.IsContact)
                        {
                            // Contacts go through Graph batches in MigrateContacts, while the
                            // other three types go through EWS.
                            await MigrateContacts(folder, pst, file, tracker, token);
                            
                        }
                        else if ((folderDisplayName.Contains("tasks", StringComparison.OrdinalIgnoreCase) 
                            || folder.ContainerClass == "IPF.Task")
                            && file.MigrationInfo.IsTask)
                        {
                            await MigrateTasksUsingEws(folder, pst, file, tracker, token);
                            
                        }
                        else if ((folderDisplayName.Contains("notes", StringComparison.OrdinalIgnoreCase) 
                            || folder.ContainerClass == "IPF.StickyNote") && file.MigrationInfo.IsNote)
                        {
                            await MigrateNotesUsingEws(folder, pst, file, tracker, token);
                        }
                        // Subfolders of special folders are not visited.
                        continue;
                    }
                    Log(file.PstFileInfo.LogPath, $"Skipping special system folder: {folder.DisplayName} because of unchecked type");
                    continue;
                }
                // With mail unchecked, regular folders and everything beneath them are passed
                // over, so special folders nested inside a mail folder are not reached.
                if(file.MigrationInfo.IsMail)
                {
					// Handle regular Mail folders
					var targetFolderId = await MigrateFolder(folder, pst, file, graphHelper, tracker, token, parentFolderId);

					// Recursively migrate subfolders
					if (folder.HasSubFolders)
                    {
                        // MigrateFolder returns an empty id when the target folder cannot be found
                        // or created; an empty parent id then makes the child folders be created
                        // at the mailbox top level.
                        await MigrateGraphPstFolders(folder, pst, file, graphHelper, viewModel, tracker,token, targetFolderId);
                    }
				}
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves the whole walk; any other error abandons only this folder
                // and its subfolders.
                throw;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the subfolders of this folder are not
                // attempted.
                Log(file.PstFileInfo.LogPath, $"Error migrating folder '{folder.DisplayName}': {ex.Message}");
            }
        }
    }
  
    /// <summary>
    /// Finds or creates the Graph folder for one PST folder, then runs two local functions at once:
    /// ProduceMessagesAsync extracts, filters and sizes messages and writes them to ChannelGlobal,
    /// and ProcessGraphAsync reads them and posts them in batches or singly. The counters are
    /// locals shared by both through the closure; writes that can race use Interlocked and
    /// cross-thread reads use Volatile.Read. Returns the Graph folder id so subfolders can be
    /// created beneath it.
    /// </summary>
    private async Task<string> MigrateFolder(FolderInfo folder, PersonalStorage pst, QueueItem file, BulkGraphOfficeHelper graphHelper, IncrementalHelper tracker,CancellationToken token , string parentFolderId)
    {
        string targetFolderId;

        // Get or create target folder
        if (!string.IsNullOrEmpty(parentFolderId))
        {
            // Use hierarchy-aware creation that checks for existing folders
            targetFolderId = await GetOrCreateO365Folder(folder.DisplayName, parentFolderId, file.MigrationInfo.UserName);
        }
        else
        {
            // Root-level folder creation
            targetFolderId = await GetOrCreateO365Folder(folder.DisplayName, file.MigrationInfo.UserName);
        }


        // With no target, no message is read and the caller gets the empty id.
        if (string.IsNullOrEmpty(targetFolderId))
            return string.Empty;

        // Counters for the closing log line; success and failed are updated from both tasks.
        int success = 0;
        int failed = 0;
        int alreadyMigrated = 0;
        int skipped = 0;

        // ✅ Configuration
        int maxRequests = GraphBatchMaxRequests; // Maximum allowed by Microsoft Graph
        // Pause in milliseconds after each posted batch, applied inside PostBatchAsync.
        int batchDelay = 200;

        // ✅ Limit per batch
        int maxBatchBytes = GraphBatchMaxBytes - BatchSafetyHeadroomBytes; // Near Graph’s 4 MB batch limit
        // Worked out from the constants: 4,063,232 estimated bytes per batch and 2,031,616 bytes
        // per request; anything larger is posted on its own.
        int maxSingleBytes = GraphSingleMaxBytesInBatch - BatchSafetyHeadroomBytes / 2; // 2 MB per request (safe ceiling)



        // ✅ Channel Setup — Base capacity off total batch limit, not per-request count
        // Bounded wait mode: when ProcessGraphAsync stops draining (token cancelled / connection
        // lost / sustained throttling), PST enumeration parks instead of accumulating millions
        // of messages in memory before the eventual failed first batch post.
        int channelCapacity = Math.Clamp(maxRequests * 2, 20, 50);
        // The single-reader and single-writer hints hold because only ProduceMessagesAsync writes
        // and only ProcessGraphAsync reads.
        ChannelGlobal = Channel.CreateBounded<(MapiMessage message, int estimatedBytes, string entryId, string folderId, string folderDisplayName, int position, int attempt)>(
            new BoundedChannelOptions(channelCapacity)
            {
                SingleReader = true,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.Wait
            });

        // ✅ Start background tasks
        var consumerTask = Task.Run(ProcessGraphAsync, token);
        // Both run on the thread pool; the token given to Task.Run only stops a task that has not
        // yet started, while the running code checks the token itself.
        var producerTask = Task.Run(ProduceMessagesAsync, token);

        // A fault or cancellation in either task is rethrown here, and the leftover count and
        // summary below are then skipped.
        await Task.WhenAll(producerTask, consumerTask);

        // A retry queued after the producer closed the channel is posted no more: count it as failed.
        while (_retryQueue.TryDequeue(out var retryItem))
        {
            failed++;
            tracker.MarkAsProcessed(retryItem.entryId, "F", retryItem.folderId);
            Log(file.PstFileInfo.LogPath, $"[RETRY-LIMIT] Dropping message after {retryItem.attempt} attempts: Entry Id: {retryItem.entryId}, Folder Id: {retryItem.folderId}, Index: {retryItem.position} in folder '{retryItem.folderDisplayName}'");
        }
        // skipped and alreadyMigrated come only from the producer; success and failed combine both
        // sides.
        Log(file.PstFileInfo.LogPath, $"Folder '{folder.DisplayName}' completed: success: {success}, failed: {failed} , skipped: {skipped} , already migrated: {alreadyMigrated}");

		return targetFolderId;

        // Consumer. Each item is either posted alone, when its estimate exceeds 2,031,616 bytes or
        // it has reached attempt 3, or added to batchList. The batch is flushed when the next item
        // would pass 20 requests or 4,063,232 bytes, and also whenever the channel is momentarily
        // empty, so batches are often smaller than 20 when extraction is slower than posting.
        async Task ProcessGraphAsync()
        {
            var batchList = new List<(MapiMessage message, int estimatedBytes, string entryId, string folderId, string folderDisplayName, int position, int attempt)>();
            int currentRequests = 0;
            int currentBytes = 0;

            
            // Hands the pending items to graphHelper.MigrateBatch and adds its counts with
            // Interlocked, since the producer reads success concurrently. Items that fail inside a
            // batch are marked F there and never re-queued; only the single-post path below feeds
            // _retryQueue. An exception from MigrateBatch still runs the finally and then ends the
            // consumer.
            async Task PostBatchAsync()
            {
                // An empty list returns before the try, so no pause is applied.
                if (batchList.Count == 0) return;


                try
                {
                    // Only the message, entry id, folder id and display name are passed;
                    // MigrateBatch recomputes each size itself.
                    var batchResult = await graphHelper.MigrateBatch(batchList.Select(x => (x.message, x.entryId, x.folderId, x.folderDisplayName)).ToList(), file, tracker, token);
                    Interlocked.Add(ref success, batchResult.success);
                    Interlocked.Add(ref failed, batchResult.failed);

                }
                finally
                {
                    // Always release batch references so Gen2 can reclaim each MapiMessage's native
                    // attachment buffers even when MigrateBatch throws — otherwise a cancel/disconnect
                    // mid-batch leaves the whole list rooted and the process balloons into GBs.
                    batchList.Clear();
                    batchList.TrimExcess();
                    batchList = new List<(MapiMessage message, int estimatedBytes, string entryId, string folderId, string folderDisplayName, int position, int attempt)>();
                    currentRequests = 0;
                    currentBytes = 0;
                }

                // Throttling delay
                if (batchDelay > 0)
                    await Task.Delay(batchDelay, token);
            }

            // ✅ Producer/Consumer Loop
            while (await ChannelGlobal.Reader.WaitToReadAsync(token))
            {
                // TryRead takes everything currently buffered. When the buffer is empty the batch
                // is flushed and WaitToReadAsync waits for more, returning false once the producer
                // has completed the writer and every item is read, which ends the consumer.
                while (ChannelGlobal.Reader.TryRead(out var item))
                {
                    token.ThrowIfCancellationRequested();

                    // In demo mode the cap is 20 successes, counting items still waiting in
                    // batchList, or 20 already-migrated skips. The break leaves only the inner
                    // loop after the item was read, so each item read past the cap is dropped
                    // unposted while the outer loop flushes and waits again.
                    if (App.IsDemo && (Volatile.Read(ref success) + batchList.Count >= 20 || Volatile.Read(ref alreadyMigrated) >= 20))
                    {
                        break;

                    }

                    // An estimate of 2,500,000 bytes is posted alone below, and so is any item at
                    // attempt 3 or more. Items enter _retryQueue only from that single-post
                    // branch, so a re-queued item always comes back to it.
                    var size = item.estimatedBytes;

                    // ✅ If message too large → post immediately on its own
                    // Large attachments can have MIME estimates above the Graph-safe batch threshold.
                    // Post them immediately as a single request instead of recording a false failure.
                    if (size > maxSingleBytes || item.attempt >= 3)
                    {
                        try
                        {
                            var graphMessage = graphHelper.BuildGraphMessage(item.message, item.folderDisplayName, file.MigrationInfo.UserName);
                            // The PST entry id is sent as the Idempotency-Key header on every
                            // attempt of this post.
                            var resp = await ExecuteWithRetryAsync(
                                () => _graphClient.Users[file.MigrationInfo.UserName].MailFolders[item.folderId].Messages.PostAsync(graphMessage, cfg =>
                                {
                                    cfg.Headers.Add("Idempotency-Key", item.entryId);
                                }, token),
                                "PostMessageSingle",
                                token).ConfigureAwait(false);

                            // A null result counts as a failed attempt and re-queues the message
                            // with its attempt count raised by one.
                            if (resp is not null)
                            {
                                // Attachments go up only after the message exists, because they
                                // are posted against its new Graph id; their failures are recorded
                                // by the upload methods and do not change this message's success.
                                if (item.message.Attachments.Count > 0)
                                {
                                    await UploadMessageAttachmentsAsync(resp.Id, item.message, item.folderDisplayName, item.entryId, 0, tracker, file, token).ConfigureAwait(false);
                                }
                                // Success is marked without a folder id, while failures here and
                                // in MigrateBatch pass the target folder id.
                                tracker.MarkAsProcessed(item.entryId, "S");
                                // Progress is then incremented on the Avalonia UI thread at
                                // background priority, awaited with the token.
                                Interlocked.Increment(ref success);

                                // ✅ progress only on success
                                await Dispatcher.UIThread.InvokeAsync(() => file.PstFileInfo.ProcessedItems++, DispatcherPriority.Background, token);
                            }
                            else
                            {
                                // Re-queued with attempt + 1; the producer writes it back into the
                                // channel or drops it once it reaches 6.
                                _retryQueue.Enqueue((item.message, item.estimatedBytes, item.entryId, item.folderId, item.folderDisplayName, item.position, item.attempt + 1));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Every exception, cancellation included, re-queues the message; a
                            // cancel then surfaces at the next token check or WaitToReadAsync
                            // call.
                            _retryQueue.Enqueue((item.message, item.estimatedBytes, item.entryId, item.folderId, item.folderDisplayName, item.position, item.attempt + 1));
                            var svcEx = ex as ServiceException;
                            // The status code and raw body appear only when the exception is a
                            // ServiceException; otherwise both are blank.
                            Log(file.PstFileInfo.LogPath, $"[ERROR] Single message post failed for '{item.message.Subject ?? "No Subject"}' in folder '{item.folderDisplayName}': {ex.Message} : [{svcEx?.ResponseStatusCode}]{svcEx?.RawResponseBody}");
                           
                        }

                        continue;
                    }

                    // Checked before adding: with 19 items totalling 3,900,000 bytes and a next
                    // item of 200,000, the sum 4,100,000 exceeds 4,063,232, so the 19 are posted
                    // and the new item starts the next batch.
                    var isFull =
                        currentRequests >= maxRequests ||
                        currentBytes + size > maxBatchBytes;

                    if (isFull)
                    {
                        await PostBatchAsync();
                    }

                    // ✅ Add item to batch
                    batchList.Add(item);
                    currentRequests++;
                    currentBytes += size;
                }

                // Reached when no item is immediately available; posting now keeps extracted
                // messages from waiting on a slow producer.
                await PostBatchAsync();
            }
        }

        // Producer. Before each PST message it drains _retryQueue back into the channel, then
        // skips already migrated or out-of-range messages and writes the rest with their size
        // estimate and a position. After the folder is exhausted it keeps draining retries until
        // two polls 150 ms apart find none, and finally completes the writer.
        async Task ProduceMessagesAsync()
        {
            

            try
            {
                // position numbers only messages written to the channel, starting at 1; retries
                // keep the number they were given.
                int position = 0;
                foreach (var info in folder.EnumerateMessages())
                {

                    // ✅ Cooperative cancellation / token check
                    token.ThrowIfCancellationRequested();

                    // Retries are written ahead of new messages. One whose attempt has reached 6
                    // (DefaultMaxRetries) is dropped as failed instead, so a message gets at most
                    // six single-post rounds, each with its own ExecuteWithRetryAsync retries.
                    while (_retryQueue.TryDequeue(out var retryItem))
                    {
                        if (retryItem.attempt >= DefaultMaxRetries)
                        {
                            Interlocked.Increment(ref failed);
                            tracker.MarkAsProcessed(retryItem.entryId, "F",retryItem.folderId);
                            Log(file.PstFileInfo.LogPath, $"[RETRY-LIMIT] Dropping message after {retryItem.attempt} attempts: Entry Id: {retryItem.entryId}, Folder Id: {retryItem.folderId}, Index: {retryItem.position} in folder '{retryItem.folderDisplayName}'");

                            continue;
                        }
                        // WriteAsync waits while the channel already holds 40 items, which holds
                        // the PST reading back behind posting.
                        await ChannelGlobal.Writer.WriteAsync(retryItem, token);
                    }

                    if (App.IsDemo && (Volatile.Read(ref success) >= 20 || Volatile.Read(ref alreadyMigrated) >= 20))
                    {
                        break;
                    }

                    var entryId = info.EntryIdString;

                    // ✅ Skip if already migrated (incremental migration)
                    if (file.MigrationInfo.IsIncrementalChecked && tracker.HasMigrated(entryId))
                    {
                        // The entry is re-marked K and not posted again. alreadyMigrated is
                        // changed only here on the producer thread, so a plain increment is enough
                        // while the consumer reads it with Volatile.Read.
                        tracker.MarkAsProcessed(entryId,"K");
                        alreadyMigrated++;
                        continue;
                    }

                    // ✅ Extract safely
                    MapiMessage msg;
                    try
                    {
                        // A failed extraction counts as failed but writes no tracker entry.
                        msg = pst.ExtractMessage(info);
                    }
                    catch (Exception ex)
                    {
                        Interlocked.Increment(ref failed);
                        Log(file.PstFileInfo.LogPath, $"Failed to extract message: {ex.Message}");
                        continue;
                    }

					// Bounds are inclusive and compare DeliveryTime directly, so an EndDate at
					// midnight excludes later times on that day. Filtered messages are counted as
					// skipped and not recorded in the tracker.
					if (file.MigrationInfo.IsDateFilterChecked)
					{
						var msgDate = msg.DeliveryTime;
						
						if (msgDate < file.MigrationInfo.StartDate || msgDate > file.MigrationInfo.EndDate)
						{
							skipped++;
							continue;
						}
					}


					// ✅ Increment index only for valid messages
					int estimatedBytes = EstimateMessageRequestSize(msg);
                   
                    // The estimate is computed once and travels with the item through any retries;
                    // position is incremented only for messages that get this far, and attempt
                    // starts at 0.
                    await ChannelGlobal.Writer.WriteAsync((msg, estimatedBytes, entryId, targetFolderId, folder.DisplayName, ++position, 0), token);
                }

                // Two consecutive empty polls, at least about 300 ms of quiet, end the wait; a
                // single post still running on the consumer can outlast this window.
                int consecutiveEmptyPolls = 0;
                while (consecutiveEmptyPolls < 2)
                {
                    int drained = 0;
                    // Same drop-or-rewrite rule as in the main loop.
                    while (_retryQueue.TryDequeue(out var retryItem))
                    {
                        if (retryItem.attempt >= DefaultMaxRetries)
                        {
                            Interlocked.Increment(ref failed);
                            tracker.MarkAsProcessed(retryItem.entryId, "F", retryItem.folderId);
                            Log(file.PstFileInfo.LogPath, $"[RETRY-LIMIT] Dropping message after {retryItem.attempt} attempts: Entry Id: {retryItem.entryId}, Folder Id: {retryItem.folderId}, Index: {retryItem.position} in folder '{retryItem.folderDisplayName}'");
                            continue;
                        }

                        await ChannelGlobal.Writer.WriteAsync(retryItem, token);
                        drained++;
                    }

                    if (drained == 0)
                    {
                        consecutiveEmptyPolls++;
                    }
                    else
                    {
                        // Any retry written resets the count, so the producer stays open while
                        // failures keep coming back.
                        consecutiveEmptyPolls = 0;
                    }

                    // The pause gives the consumer time to finish posts in flight and re-queue
                    // failures between polls.
                    await Task.Delay(150, token);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown after the finally below completes the writer, which
                // lets WaitToReadAsync return false so the consumer is not left waiting;
                // TryComplete returns false rather than throwing if the writer is already
                // complete.
                throw;
            }
            finally
            {
                // ✅ Close channel
                ChannelGlobal.Writer.TryComplete();
            }
        }




    }

    /// <summary>
    /// Collects IPM.Appointment items in lists of 20 and hands each list to
    /// BulkEWSUploader.UploadCalendarEventAsync over the shared EWS connection, with the PST loop
    /// run inside Task.Run off the caller's thread. A thrown upload of a full list counts all its
    /// items as failed. The final partial list is sent outside that guard, so its failure ends in
    /// the outer catch, which logs it and skips the summary line.
    /// </summary>
    public async Task MigrateCalendarsUsingEws(FolderInfo calendarFolder, PersonalStorage pst, QueueItem file, IncrementalHelper tracker, CancellationToken token)
    {
        var success = 0;
        var failed = 0;
        int processedCount = 0;
        int alreadyMigrated = 0;
        try
        {
            // Lazy-init EWS service
            await EnsureEWSService(file, token);

            var calendarList = new List<(MapiMessage message, string entryId)>();
            await Task.Run(async () =>
                    {
                        foreach (var info in calendarFolder.EnumerateMessages())
                        {

                            // ✅ Cooperative cancellation / token check
                            token.ThrowIfCancellationRequested();

                            try
                            {
                                // Both counters change only when a list of 20 is sent, so in demo
                                // mode the first full list stops the loop.
                                if (App.IsDemo && (success >= 20 || processedCount >= 20))
                                {
                                    break;
                                }

                                // ✅ Extract safely
                                var msg = pst.ExtractMessage(info);
                                var entryId = info.EntryIdString;

                                // ✅ Skip if already migrated (incremental migration)
                                if (file.MigrationInfo.IsIncrementalChecked && tracker.HasMigrated(entryId))
                                {
                                    tracker.MarkAsProcessed(entryId,"K");
                                    alreadyMigrated++;
                                    continue;
                                }

                                // Only the exact class IPM.Appointment is collected; other items
                                // in the folder are passed over without being counted.
                                if (msg.MessageClass == "IPM.Appointment" && file.MigrationInfo.IsCalendar)
                                {
                                    calendarList.Add((msg, entryId));
                                }

                                // The check runs after every item, so the list never holds more
                                // than 20.
                                if (calendarList.Count == 20)
                                {
                                    try
                                    {
                                        var (ewsSuccess, ewsFail) = await BulkEWSUploader.UploadCalendarEventAsync(
                                                                    calendarList,
                                                                    _ewsService,
                                                                    _ewsHelper,
                                                                    file,
                                                                    calendarFolder.DisplayName,
                                                                    tracker,
                                                                    token
                                                                    );

                                        success += ewsSuccess;
                                        failed += ewsFail;
                                    }
                                    catch (Exception ex) when (ex is not OperationCanceledException)
                                    {
                                        // A thrown upload counts every item in the list as failed;
                                        // processedCount below includes such failures.
                                        failed += calendarList.Count;
                                        Log(file.PstFileInfo.LogPath, $"[EWS ERROR] Failed to upload calendar items: {ex.Message}");
                                    }
                                    processedCount += calendarList.Count;

                                    calendarList.Clear();
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // An extraction or incremental-check error counts one failure and
                                // the loop goes on.
                                failed++;
                                Log(file.PstFileInfo.LogPath, $"[EWS ERROR] Failed to extract message: {ex.Message}");
                                continue;
                            }

                        }

                        // ✅ Final Flush
                        if (calendarList.Count > 0)
                        {
                            var (ewsSuccess, ewsFail) = await BulkEWSUploader.UploadCalendarEventAsync(
                                                                calendarList,
                                                                _ewsService,
                                                                _ewsHelper,
                                                                file,
                                                                calendarFolder.DisplayName,
                                                                tracker,
                                                                token
                                                                );

                            success += ewsSuccess;
                            failed += ewsFail;
                            processedCount += calendarList.Count;

                            calendarList.Clear();
                        }
                        Log(file.PstFileInfo.LogPath, $"Calendar migration completed. Success: {success}, Failed: {failed}, Already migrated: {alreadyMigrated} from folder: {calendarFolder.DisplayName}");
            });
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates; any other error is logged below and the method returns
            // normally, so the folder walk continues.
            throw;
        }
        catch (Exception ex)
        {
            Log(file.PstFileInfo.LogPath, $"Error migrating calendar folder: {ex.Message}");
        }
    }

    /// <summary>
    /// Same flow as MigrateCalendarsUsingEws for IPM.Contact items through
    /// BulkEWSUploader.UploadContactAsync, except that incremental skips are neither marked in the
    /// tracker nor counted.
    /// </summary>
    public async Task MigrateContactsUsingEws(FolderInfo contactsFolder, PersonalStorage pst, QueueItem file, IncrementalHelper tracker, CancellationToken token)
    {
        var success = 0;
        var failed = 0;
        int processedCount = 0;

        try
        {
            // Lazy-init EWS service
            await EnsureEWSService(file, token);

            var contactList = new List<(MapiMessage message, string entryId)>();
            await Task.Run(async () =>
            {
                foreach (var info in contactsFolder.EnumerateMessages())
                {

                    // ✅ Cooperative cancellation / token check
                    token.ThrowIfCancellationRequested();

                    try
                    {
                        // As in the calendar path, the first full list of 20 satisfies the demo
                        // cap.
                        if (App.IsDemo && (success >= 20 || processedCount >= 20))
                        {
                            break;
                        }

                        // ✅ Extract safely
                        var msg = pst.ExtractMessage(info);
                        var entryId = info.EntryIdString;

                        // ✅ Skip if already migrated (incremental migration)
                        if (file.MigrationInfo.IsIncrementalChecked && tracker.HasMigrated(entryId))
                            continue;

                        if (msg.MessageClass == "IPM.Contact")
                        {
                            contactList.Add((msg, entryId));
                        }

                        if (contactList.Count == 20)
                        {
                            try
                            {
                                var (ewsSuccess, ewsFail) = await BulkEWSUploader.UploadContactAsync(
                                                                   contactList,
                                                                   _ewsService,
                                                                   _ewsHelper,
                                                                   file,
                                                                   contactsFolder.DisplayName,
                                                                   tracker,
                                                                   token
                                                                   );

                                success += ewsSuccess;
                                failed += ewsFail;
                            }
                            catch (Exception ex) when (ex is not OperationCanceledException)
                            {
                                failed += contactList.Count;
                                Log(file.PstFileInfo.LogPath, $"[EWS ERROR] Failed to upload contacts: {ex.Message}");
                            }
                            processedCount += contactList.Count;

                            contactList.Clear();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        Log(file.PstFileInfo.LogPath, $"[EWS ERROR] Failed to extract contact: {ex.Message}");
                        continue;
                    }

                }

                // ✅ Final Flush
                if (contactList.Count > 0)
                {
                    var (ewsSuccess, ewsFail) = await BulkEWSUploader.UploadContactAsync(
                                                               contactList,
                                                               _ewsService,
                                                               _ewsHelper,
                                                               file,
                                                               contactsFolder.DisplayName,
                                                               tracker,
                                                               token
                                                               );

                    success += ewsSuccess;
                    failed += ewsFail;
                    processedCount += contactList.Count;

                    contactList.Clear();
                }
                Log(file.PstFileInfo.LogPath, $"Contact migration completed. Success: {success}, Failed: {failed} from folder: {contactsFolder.DisplayName}");
            });
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log(file.PstFileInfo.LogPath, $"Error migrating contact folder: {ex.Message}");
        }
    }

    /// <summary>
    /// Same flow as MigrateCalendarsUsingEws for IPM.Task items through
    /// BulkEWSUploader.UploadTaskAsync; incremental skips are marked K and counted.
    /// </summary>
    public async Task MigrateTasksUsingEws(FolderInfo tasksFolder, PersonalStorage pst, QueueItem file, IncrementalHelper tracker, CancellationToken token)
    {
        var success = 0;
        var failed = 0;
        int processedCount = 0;
        int alreadyMigrated = 0;
        try
        {
            // Lazy-init EWS service
            await EnsureEWSService(file, token);

            var taskList = new List<(MapiMessage message, string entryId)>();
            await Task.Run(async () =>
            {
                foreach (var info in tasksFolder.EnumerateMessages())
                {

                    // ✅ Cooperative cancellation / token check
                    token.ThrowIfCancellationRequested();

                    try
                    {
                        if (App.IsDemo && (success >= 20 || processedCount >= 20))
                        {
                            break;
                        }

                        // ✅ Extract safely
                        var msg = pst.ExtractMessage(info);
                        var entryId = info.EntryIdString;

                        // ✅ Skip if already migrated (incremental migration)
                        if (file.MigrationInfo.IsIncrementalChecked && tracker.HasMigrated(entryId))
                        {
                            tracker.MarkAsProcessed(entryId, "K");
                            alreadyMigrated++;
                            continue;
                        }

                        if (msg.MessageClass == "IPM.Task")
                        {
                            taskList.Add((msg, entryId));
                        }

                        if (taskList.Count == 20)
                        {
                            try
                            {
                                var (ewsSuccess, ewsFail) = await BulkEWSUploader.UploadTaskAsync(
                                                                     taskList,
                                                                     _ewsService,
                                                                     _ewsHelper,
                                                                     file,
                                                                     tasksFolder.DisplayName,
                                                                     tracker,
                                                                     token
                                                                     );

                                success += ewsSuccess;
                                failed += ewsFail;
                            }
                            catch (Exception ex) when (ex is not OperationCanceledException)
                            {
                                failed += taskList.Count;
                                Log(file.PstFileInfo.LogPath, $"[EWS ERROR] Failed to upload tasks: {ex.Message}");
                            }
                            processedCount += taskList.Count;

                            taskList.Clear();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        Log(file.PstFileInfo.LogPath, $"[EWS ERROR] Failed to extract task: {ex.Message}");
                        continue;
                    }

                }

                // ✅ Final Flush
                if (taskList.Count > 0)
                {
                    // The final partial list has no upload guard of its own; its failure ends in
                    // the outer catch below.
                    var (ewsSuccess, ewsFail) = await BulkEWSUploader.UploadTaskAsync(
                                                                 taskList,
                                                                 _ewsService,
                                                                 _ewsHelper,
                                                                 file,
                                                                 tasksFolder.DisplayName,
                                                                 tracker,
                                                                 token
                                                                 );

                    success += ewsSuccess;
                    failed += ewsFail;
                    processedCount += taskList.Count;

                    taskList.Clear();
                }
                Log(file.PstFileInfo.LogPath, $"Tasks migration completed. Success: {success}, Failed: {failed}, Already migrated: {alreadyMigrated} from folder: {tasksFolder.DisplayName}");
            });
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log(file.PstFileInfo.LogPath, $"Error migrating tasks folder: {ex.Message}");
        }
    }

    /// <summary>
    /// Same flow as MigrateCalendarsUsingEws for IPM.StickyNote items through
    /// BulkEWSUploader.UploadNoteAsync, with incremental skips marked K and counted.
    /// </summary>
    public async Task MigrateNotesUsingEws(FolderInfo notesFolder, PersonalStorage pst, QueueItem file, IncrementalHelper tracker, CancellationToken token)
    {
        var success = 0;
        var failed = 0;
        int processedCount = 0;
        int alreadyMigrated = 0;
        try
        {
            // Lazy-init EWS service
            await EnsureEWSService(file, token);

            var noteList = new List<(MapiMessage message, string entryId)>();
            await Task.Run(async () =>
            {
                foreach (var info in notesFolder.EnumerateMessages())
                {

                    // ✅ Cooperative cancellation / token check
                    token.ThrowIfCancellationRequested();

                    try
                    {
                        if (App.IsDemo && (success >= 20 || processedCount >= 20))
                        {
                            break;
                        }

                        // ✅ Extract safely
                        var msg = pst.ExtractMessage(info);
                        var entryId = info.EntryIdString;

                        if (file.MigrationInfo.IsIncrementalChecked && tracker.HasMigrated(entryId))
                        {
                            tracker.MarkAsProcessed(entryId, "K");
                            alreadyMigrated++;
                            continue;
                        }

                        if (msg.MessageClass == "IPM.StickyNote")
                        {
                            noteList.Add((msg, entryId));
                        }

                        if (noteList.Count == 20)
                        {
                            try
                            {
                                var (ewsSuccess, ewsFail) = await BulkEWSUploader.UploadNoteAsync(
                                                                    noteList,
                                                                    _ewsService,
                                                                    _ewsHelper,
                                                                    file,
                                                                    notesFolder.DisplayName,
                                                                    tracker,
                                                                    token
                                                                    );

                                success += ewsSuccess;
                                failed += ewsFail;
                            }
                            catch (Exception ex) when (ex is not OperationCanceledException)
                            {
                                failed += noteList.Count;
                                Log(file.PstFileInfo.LogPath, $"[EWS ERROR] Failed to upload notes: {ex.Message}");
                            }
                            processedCount += noteList.Count;

                            noteList.Clear();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        Log(file.PstFileInfo.LogPath, $"[EWS ERROR] Failed to extract note: {ex.Message}");
                        continue;
                    }
                }

                // ✅ Final Flush
                if (noteList.Count > 0)
                {
                    var (ewsSuccess, ewsFail) = await BulkEWSUploader.UploadNoteAsync(
                                                                noteList,
                                                                _ewsService,
                                                                _ewsHelper,
                                                                file,
                                                                notesFolder.DisplayName,
                                                                tracker,
                                                                token
                                                                );

                    success += ewsSuccess;
                    failed += ewsFail;
                    processedCount += noteList.Count;

                    noteList.Clear();
                }
                Log(file.PstFileInfo.LogPath, $"Notes migration completed. Success: {success}, Failed: {failed}, Already migrated: {alreadyMigrated} from folder: {notesFolder.DisplayName}");
            });
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log(file.PstFileInfo.LogPath, $"Error migrating notes folder: {ex.Message}");
        }
    }

    /// <summary>
    /// Moves the IPM.Contact items of a PST folder into the mailbox's default contacts through
    /// Graph, in lists of 20 passed to MigrateContactsBatch. The target is Users[user].Contacts
    /// rather than a folder matching the PST folder, whose name is used only in logs.
    /// </summary>
    public async Task MigrateContacts(FolderInfo folderInfo, PersonalStorage pst, QueueItem file, IncrementalHelper tracker, CancellationToken token, string? parentFolderId = null)
    {
        var folderName = folderInfo.DisplayName.ToLowerInvariant();

        // Skip system folders except contact folder
        if (IsSpecialSystemFolder(folderName) && !folderName.Contains("contacts", StringComparison.OrdinalIgnoreCase))
        {
            // A special folder whose name does not contain contacts returns without reading
            // anything.
            Log(file.PstFileInfo.LogPath, $"Skipping non-contact special system folder in MigrateContacts: {folderInfo.DisplayName}");
            return;
        }

        try
        {
            token.ThrowIfCancellationRequested();

            // --- Local variables for batching ---
            var validContacts = new List<(MapiMessage message, string entryId, string folderDisplayName)>();
            int success = 0;
            int failed = 0;
            int alreadyMigrated = 0;
            int skipped = 0;

            foreach (var info in folderInfo.EnumerateMessages())
            {
                try
                {
                    token.ThrowIfCancellationRequested();

                    var entryId = info.EntryIdString;

                    // Skip already migrated (incremental migration)
                    if (file.MigrationInfo.IsIncrementalChecked && tracker.HasMigrated(entryId))
                    {
                        // The incremental check comes before extraction, so already migrated
                        // contacts are never extracted.
                        alreadyMigrated++;
                        tracker.MarkAsProcessed(entryId, "K");
                        continue;
                    }

                    var msg = pst.ExtractMessage(info);

                    // Only process contact items
                    if (msg.MessageClass != "IPM.Contact")
                    {
                        // Items of any other class are counted as skipped and not recorded in the
                        // tracker.
                        skipped++;
                        continue;
                    }

                    // success changes only when a batch is sent, so in demo mode the loop stops
                    // only after the first batch of 20 has been posted.
                    if (App.IsDemo && (success >= 20 || alreadyMigrated >= 20))
                    {
                        break;
                    }

                    // Add to local batch
                    validContacts.Add((msg, entryId, folderInfo.DisplayName));

                    // Flush batch if limit reached
                    if (validContacts.Count >= 20)
                    {
                        // MigrateContactsBatch empties the list it is given; a fresh list replaces
                        // it below.
                        var batchResult = await MigrateContactsBatch(validContacts, file, tracker, token);
                        success += batchResult.success;
                        failed += batchResult.failed;
                        validContacts.Clear();
                        validContacts.TrimExcess();
                        validContacts = null;
                        validContacts = new List<(MapiMessage message, string entryId, string folderDisplayName)>();
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Extraction and batch errors count as failed here without a tracker entry.
                    failed++;
                    Log(file.PstFileInfo.LogPath, $"Failed to extract contact: {ex.Message}");
                }
            }

            // Flush any remaining contacts
            if (validContacts != null && validContacts.Any())
            {
                // The last partial batch is sent outside the per-item guard, so an exception from
                // it leaves this method and is logged per folder by MigrateGraphPstFolders.
                var batchResult = await MigrateContactsBatch(validContacts, file, tracker, token);
                success += batchResult.success;
                failed += batchResult.failed;
                validContacts.Clear();
                validContacts.TrimExcess();
                validContacts = null;
            }

            Log(file.PstFileInfo.LogPath, $"Contacts folder '{folderInfo.DisplayName}' completed: success: {success}, failed: {failed} , skipped: {skipped} , already migrated: {alreadyMigrated}");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
    }

    /// <summary>
    /// Posts contacts as Graph JSON batches. Each round fills a BatchRequestContentCollection with
    /// up to 20 contacts and 4,063,232 estimated bytes, posting any contact estimated above
    /// 2,031,616 bytes on its own, then reads each step's response by request id and uploads
    /// attachments for the contacts created. Each contact ends as S or F in the tracker, except
    /// items that do not convert to MapiContact.
    /// </summary>
    private async Task<(int success, int failed)> MigrateContactsBatch(List<(MapiMessage message, string entryId, string folderDisplayName)> contactBatch, QueueItem file, IncrementalHelper tracker, CancellationToken token)
    {
        int success = 0;
        int failed = 0;
        if (contactBatch == null || contactBatch.Count == 0)
        {
            return (success, failed);
        }
        var folderDisplayName = contactBatch[0].folderDisplayName;
        var queue = new Queue<(MapiMessage message, string entryId)>();
        // Declared outside the try so the outer catch can fail the contacts of the round in
        // flight.
        var requestIdToEntryId = new Dictionary<string, string>();

        try
        {
            int maxRequests = Math.Min(GraphBatchMaxRequests, 20);
            int batchDelay = 200;
            int maxBatchBytes = GraphBatchMaxBytes - BatchSafetyHeadroomBytes;
            int maxSingleBytes = GraphSingleMaxBytesInBatch - BatchSafetyHeadroomBytes / 2;

            foreach (var (message, entryId, _) in contactBatch)
                queue.Enqueue((message, entryId));
            // The caller's list is emptied here; setting the parameter to null affects only this
            // method's reference.
            contactBatch.Clear();
            contactBatch.TrimExcess();
            contactBatch = null;

            while (queue.Count > 0)
            {
                // A new collection each round, sized for at most 20 steps.
                var batchRequestContentCollection = new BatchRequestContentCollection(_graphClient.RequestAdapter, GraphBatchMaxRequests);
                requestIdToEntryId = new Dictionary<string, string>();
                var requestIdToMapi = new Dictionary<string, MapiContact>();
                int currentRequests = 0;
                int currentBytes = 0;

                // Items are peeked and dequeued only once handled, so one that would overflow the
                // byte budget stays at the head for the next round.
                while (queue.Count > 0 && currentRequests < maxRequests)
                {
                    token.ThrowIfCancellationRequested();
                    var item = queue.Peek();
                    var mapiMessage = item.message;
                    var entryId = item.entryId;
                    // Items that do not convert to MapiContact are dequeued with no counter or
                    // tracker change.
                    if (mapiMessage.ToMapiMessageItem() is not MapiContact mapiContact)
                    {
                        queue.Dequeue();
                        continue;
                    }

                    int estimatedBytes = EstimateContactRequestSize(mapiContact);
                    // An oversized contact is posted alone, retried by ExecuteWithRetryAsync and
                    // keyed by its entry id; its attachments follow once the contact exists.
                    if (estimatedBytes > maxSingleBytes)
                    {
                        queue.Dequeue();
                        try
                        {
                            var singleGraphContact = BuildGraphContact(mapiContact);
                            var singleResult = await ExecuteWithRetryAsync(
                                () => _graphClient.Users[file.MigrationInfo.UserName].Contacts.PostAsync(singleGraphContact, cfg =>
                                {
                                    cfg.Headers.Add("Idempotency-Key", entryId);
                                }, token),
                                "PostContactSingle",
                                token).ConfigureAwait(false);

                            if (singleResult is not null)
                            {
                                tracker.MarkAsProcessed(entryId, "S");
                                success++;

                                if (mapiContact.Attachments != null && mapiContact.Attachments.Count > 0)
                                {
                                    await UploadContactAttachmentsAsync(singleResult.Id, mapiContact, folderDisplayName, file, token).ConfigureAwait(false);
                                }
                                // ✅ progress only on success
                                await Dispatcher.UIThread.InvokeAsync(() => file.PstFileInfo.ProcessedItems++, DispatcherPriority.Background, token);
                            }
                            else
                            {
                                tracker.MarkAsProcessed(entryId, "F");
                                failed++;
                            }
                        }
                        catch (Exception ex)
                        {
                            tracker.MarkAsProcessed(entryId, "F");
                            failed++;
                            Log(file.PstFileInfo.LogPath, $"[ERROR] Single contact post failed for '{mapiContact.Subject ?? "No Subject"}': {ex.Message}");
                        }

                        continue;
                    }

                    // The next round starts from zero bytes, and every item reaching this point is
                    // at most 2,031,616 bytes, below the 4,063,232 budget, so the held item fits
                    // then and the loop keeps making progress.
                    if (currentBytes + estimatedBytes > maxBatchBytes)
                        break;

                    var graphContact = BuildGraphContact(mapiContact);
                    var requestInfo = _graphClient.Users[file.MigrationInfo.UserName].Contacts.ToPostRequestInformation(graphContact);
                    requestInfo.Headers.Add("Idempotency-Key", entryId);
                    // The returned step id maps each response back to its entry id and source
                    // contact.
                    var requestId = await batchRequestContentCollection.AddBatchRequestStepAsync(requestInfo);
                    requestIdToEntryId[requestId] = entryId;
                    requestIdToMapi[requestId] = mapiContact;

                    currentRequests++;
                    currentBytes += estimatedBytes;
                    queue.Dequeue();
                }

                // A round with no batched steps happens when every item taken was posted alone or
                // dropped; after a short pause the loop ends if the queue is empty.
                if (requestIdToEntryId.Count == 0)
                {
                    await Task.Delay(batchDelay, token);
                    continue;
                }

                BatchResponseContentCollection batchResponse;
                try
                {
                    batchResponse = await ExecuteWithRetryAsync(
                        () => _graphClient.Batch.PostAsync(batchRequestContentCollection, token),
                        "PostContactsBatch",
                        token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // When the batch post fails after all retries, every contact in it is marked
                    // F.
                    foreach (var requestId in requestIdToEntryId.Keys)
                    {
                        failed++;
                        tracker.MarkAsProcessed(requestIdToEntryId[requestId], "F");
                    }
                    Log(file.PstFileInfo.LogPath, $"[ERROR] Contact batch post failed for {requestIdToEntryId.Count} contacts in folder '{folderDisplayName}': {ex.Message}");
                    continue;
                }

                token.ThrowIfCancellationRequested();
                foreach (var requestId in requestIdToEntryId.Keys.ToList())
                {
                    try
                    {
                        // Both a null step result and a thrown exception count as that contact's
                        // failure, leaving the rest of the batch unaffected.
                        var contactResponse = await ExecuteWithRetryAsync(
                            () => batchResponse.GetResponseByIdAsync<Contact>(requestId),
                            "GetContactsBatchItem",
                            token).ConfigureAwait(false);

                        if (contactResponse == null)
                        {
                            failed++;
                            tracker.MarkAsProcessed(requestIdToEntryId[requestId], "F");
                            Log(file.PstFileInfo.LogPath, $"[ERROR] Failed to migrate contact '{requestIdToMapi[requestId].Subject ?? "No Subject"}' in folder '{folderDisplayName}' with requestId: {requestId}");
                           
                        }
                        else
                        {
                            tracker.MarkAsProcessed(requestIdToEntryId[requestId], "S");
                            success++;
                            var mapiContact = requestIdToMapi[requestId];
                            if (mapiContact.Attachments != null && mapiContact.Attachments.Count > 0)
                            {
                                await UploadContactAttachmentsAsync(contactResponse.Id, mapiContact, folderDisplayName, file, token).ConfigureAwait(false);
                            }

                            // ✅ progress only on success
                            await Dispatcher.UIThread.InvokeAsync(() => file.PstFileInfo.ProcessedItems++, DispatcherPriority.Background, token);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        tracker.MarkAsProcessed(requestIdToEntryId[requestId], "F");
                        Log(file.PstFileInfo.LogPath, $"Failed to process message '{requestIdToMapi[requestId].Subject ?? "No Subject"}' in folder '{folderDisplayName}': {ex.Message}");
                        continue;
                    }
                }

                requestIdToEntryId.Clear();
                requestIdToMapi.Clear();
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The contacts not yet posted fail with the batch.
            foreach (var entryId in requestIdToEntryId.Values.Concat(queue.Select(item => item.entryId)))
            {
                failed++;
                tracker.MarkAsProcessed(entryId, "F");
            }
            Log(file.PstFileInfo.LogPath, $"Contact batch: {ex.Message}");
        }

        return (success, failed);
    }

    // Upload contact attachments using the underlying RequestAdapter
    private async Task UploadContactAttachmentsAsync(string contactId, MapiContact mapi, string folderDisplayName, QueueItem file, CancellationToken token)
    {
        // Posts each attachment of a created contact as a fileAttachment to a hand-built
        // attachments URL through the client's request adapter. Empty attachments and those over
        // 3,145,728 bytes are skipped; there is no retry wrapper, and a failure is logged and the
        // next attachment tried, with no tracker entry.
        if (mapi.Attachments == null || mapi.Attachments.Count == 0)
            return;

        var url = $"https://graph.microsoft.com/v1.0/users/{file.MigrationInfo.UserName}/contacts/{contactId}/attachments";

        foreach (var attachment in mapi.Attachments)
        {
            try
            {
                if (attachment?.BinaryData == null || attachment.BinaryData.Length == 0)
                    continue;

                // NOTE: upload-session attachment flows documented for messages; contacts rely on inline attachment POST with 3MB per-attachment limit. Larger attachments will be rejected.
                if (attachment.BinaryData.Length > SimpleAttachmentMaxBytes)
                {
                    Log(file.PstFileInfo.LogPath, $"[WARNING] Skipped large contact attachment (>3MB, upload sessions not supported for contacts): {attachment.DisplayName ?? attachment.LongFileName ?? "attachment"}");
                    continue;
                }

                var attachmentObj = new Microsoft.Graph.Models.FileAttachment
                {
                    Name = attachment.DisplayName ?? attachment.LongFileName ?? "attachment",
                    ContentBytes = attachment.BinaryData,
                    ContentType = attachment.MimeTag ?? "application/octet-stream",
                    AdditionalData = new Dictionary<string, object>()
                    {
                        {"@odata.type", "#microsoft.graph.fileAttachment"}
                    }
                };

                var requestInfo = new Microsoft.Kiota.Abstractions.RequestInformation
                {
                    HttpMethod = Microsoft.Kiota.Abstractions.Method.POST,
                    UrlTemplate = url
                };

                requestInfo.Headers.Add("Accept", "application/json");
                // Serializes the attachment, including its @odata.type, as the JSON body.
                requestInfo.SetContentFromParsable(_graphClient.RequestAdapter, "application/json", attachmentObj);

                // No body is read back; an error status ends in the catch below.
                await _graphClient.RequestAdapter.SendNoContentAsync(requestInfo, null, token);
            }
            catch (Exception attEx)
            {
                Log(file.PstFileInfo.LogPath, $"Failed to upload contact attachment '{attachment.DisplayName ?? attachment.LongFileName ?? "attachment"}' for '{mapi.Subject ?? "No Subject"}' in folder '{folderDisplayName}': {attEx.Message}");

            }
        }
    }
    /// <summary>
    /// Keeps recipients of one type that have an address; a missing display name falls back to the
    /// address.
    /// </summary>
    private List<EmailAddress> GetRecipients(MapiMessage message, MapiRecipientType type)
    {
        return message.Recipients
            .Where(r => r.RecipientType == type && !string.IsNullOrEmpty(r.EmailAddress))
            .Select(r => new EmailAddress
            {
                Address = r.EmailAddress,
                Name = r.DisplayName ?? r.EmailAddress
            }).ToList();
    }

    /// <summary>
    /// A missing sender address falls back to the migrated user's address, and a missing name to
    /// the sender address and then to that user.
    /// </summary>
    private EmailAddress GetSender(MapiMessage message, string userEmail)
    {
        return new EmailAddress
        {
            Address = message.SenderEmailAddress ?? userEmail,
            // If SenderName missing, fallback to email
            Name = message.SenderName ?? message.SenderEmailAddress ?? userEmail
        };
    }



    /// <summary>
    /// Posts a list of messages as Graph JSON batches and returns success and failure counts. Each
    /// round takes up to 20 messages within 4,063,232 estimated bytes and posts alone any estimated
    /// above 2,031,616; the batch post itself is not wrapped in ExecuteWithRetryAsync, and each
    /// step response is read by request id. Failures are marked F with their folder id and are not
    /// re-queued.
    /// </summary>
    public async Task<(int success, int failed)> MigrateBatch(List<(MapiMessage message, string entryId, string folderId, string folderDisplayName)> messageBatch, QueueItem file, IncrementalHelper tracker, CancellationToken token)
    {
        var success = 0;
        var failed = 0;

        if (!messageBatch.Any())
        {
            return (success, failed);
        }

        var folderDisplayName = messageBatch[0].folderDisplayName;
      
        try
        {
            // Math.Min keeps the step count at 20 per Graph batch.
            int maxRequests = Math.Min(GraphBatchMaxRequests, 20); // Limit Graph API chunk size
            int maxBatchBytes = GraphBatchMaxBytes - BatchSafetyHeadroomBytes;
            int maxSingleBytes = GraphSingleMaxBytesInBatch - BatchSafetyHeadroomBytes / 2;

            var queue = new Queue<(MapiMessage message, string entryId, string folderId, string folderDisplayName)>();
            foreach (var item in messageBatch)
                queue.Enqueue(item);
            // The caller's list is emptied; ProcessGraphAsync also resets its own list after the
            // call.
            messageBatch.Clear();

            // 👇 Keep processing until queue empty
            while (queue.Count > 0)
            {
                var batchRequestContentCollection = new BatchRequestContentCollection(_graphClient.RequestAdapter, GraphBatchMaxRequests);
                var requestIdToEntryId = new Dictionary<string, string>();
                var requestIdToMapi = new Dictionary<string, MapiMessage>();
                var requestIdToFolderId = new Dictionary<string, string>();
                int currentRequests = 0;
                int currentBytes = 0;

                while (queue.Count > 0 && currentRequests < maxRequests)
                {
                    token.ThrowIfCancellationRequested();

                    var item = queue.Peek();
                    var mapiMessage = item.message;
                    var entryId = item.entryId;

                    int estimatedBytes = EstimateMessageRequestSize(mapiMessage);

                    // 🔹 Handle oversized message individually
                    // Large attachments remain valid even when their MIME estimate crosses 2 MB.
                    // Convert them into standalone Graph message requests to preserve success/failure accounting.
                    if (estimatedBytes > maxSingleBytes)
                    {
                        // ProcessGraphAsync sizes items with the same estimator and posts those
                        // above this ceiling itself, so items it passes do not take this branch.
                        queue.Dequeue();
                        try
                        {
                            var graphMessage = BuildGraphMessage(mapiMessage, item.folderDisplayName, file.MigrationInfo.UserName);
                            var single = await ExecuteWithRetryAsync(
                                () => _graphClient.Users[file.MigrationInfo.UserName].MailFolders[item.folderId].Messages.PostAsync(graphMessage, cfg =>
                                {
                                    cfg.Headers.Add("Idempotency-Key", item.entryId);
                                }, token),
                                "PostMessageSingle",
                                token).ConfigureAwait(false);

                            if (single is not null)
                            {
                                if (mapiMessage.Attachments.Count > 0)
                                {
                                    await UploadMessageAttachmentsAsync(single.Id, mapiMessage, folderDisplayName, item.entryId, 0, tracker, file, token).ConfigureAwait(false);
                                }
                                tracker.MarkAsProcessed(item.entryId, "S");
                                success++;

                                await Dispatcher.UIThread.InvokeAsync(() => file.PstFileInfo.ProcessedItems++, DispatcherPriority.Background, token);
                            }
                            else
                            {
                                tracker.MarkAsProcessed(item.entryId, "F", item.folderId);
                                failed++;
                            }
                        }
                        catch (Exception ex)
                        {
                            failed++;
                            tracker.MarkAsProcessed(item.entryId, "F", item.folderId);
                            var svcEx = ex as ServiceException;
                            Log(file.PstFileInfo.LogPath, $"[ERROR] Single message post failed for '{mapiMessage.Subject ?? "No Subject"}' in folder '{folderDisplayName}': {ex.Message} : [{svcEx?.ResponseStatusCode}]{svcEx?.RawResponseBody}");

                           
                        }

                        continue;
                    }

                    // 🔹 Don’t overflow Graph’s per-batch byte limit
                    if (currentBytes + estimatedBytes > maxBatchBytes)
                        break;

                    // ✅ Add to batch
                    var batchGraphMessage = BuildGraphMessage(mapiMessage, item.folderDisplayName, file.MigrationInfo.UserName);
                    var requestInfo = _graphClient.Users[file.MigrationInfo.UserName].MailFolders[item.folderId].Messages.ToPostRequestInformation(batchGraphMessage, cfg =>
                    {
                        cfg.Headers.Add("Idempotency-Key", item.entryId);
                    });
                    // The step id returned here keys the three maps that match each response with
                    // its entry id, source message and folder id. A message held back by the byte
                    // check above starts the next round, where it fits because it is below
                    // 2,031,616 bytes.
                    var requestId = await batchRequestContentCollection.AddBatchRequestStepAsync(requestInfo);

                    requestIdToEntryId[requestId] = entryId;
                    requestIdToMapi[requestId] = mapiMessage;
                    requestIdToFolderId[requestId] = item.folderId;
                    currentRequests++;
                    currentBytes += estimatedBytes;
                    queue.Dequeue();
                }

                // 🔸 No new valid batches — all oversized or skipped
                if (requestIdToEntryId.Count == 0)
                {
                    // Reached only when every message taken this round was posted alone; the loop
                    // then ends if nothing is queued.
                    await Task.Delay(200, token);
                    continue;
                }

                // ✅ Execute the batch
                BatchResponseContentCollection batchResponse;
                try
                {
                    // Only ResilientRetryHandler resends this post; a failure after that marks the
                    // whole batch failed below.
                    batchResponse = await _graphClient.Batch.PostAsync(batchRequestContentCollection, token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed batch post marks every message in it F; they are not retried.
                    foreach (var requestId in requestIdToEntryId.Keys)
                    {
                        failed++;
                        tracker.MarkAsProcessed(requestIdToEntryId[requestId], "F", requestIdToFolderId[requestId]);
                    }
                    Log(file.PstFileInfo.LogPath, $"[ERROR] Batch post failed for {requestIdToEntryId.Count} messages in folder '{folderDisplayName}': {ex.Message}");
                    continue;
                }

                token.ThrowIfCancellationRequested();

                foreach (var requestId in requestIdToEntryId.Keys.ToList())
                {
                    try
                    {
                        var messageResponse = await batchResponse
                       .GetResponseByIdAsync<Message>(requestId);

                        if (messageResponse == null)
                        {
                            failed++;
                            tracker.MarkAsProcessed(requestIdToEntryId[requestId], "F", requestIdToFolderId[requestId]);
                            Log(file.PstFileInfo.LogPath, $"Failed to get message response for requestId: {requestId}, in folder '{folderDisplayName}'");
                            continue;
                        }

                        // The message counts as migrated as soon as Graph returns it; attachment
                        // failures are recorded separately by the upload methods.
                        tracker.MarkAsProcessed(requestIdToEntryId[requestId], "S");
                        success++;

                        var mapiMessage = requestIdToMapi[requestId];

                        // Attachments
                        if (mapiMessage.Attachments.Count > 0 && messageResponse != null)
                        {
                            await UploadMessageAttachmentsAsync(messageResponse.Id, mapiMessage, folderDisplayName, requestIdToEntryId[requestId], 0, tracker, file, token).ConfigureAwait(false);
                        }

                        // ✅ progress only on success
                        await Dispatcher.UIThread.InvokeAsync(() => file.PstFileInfo.ProcessedItems++, DispatcherPriority.Background, token);
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        tracker.MarkAsProcessed(requestIdToEntryId[requestId], "F", requestIdToFolderId[requestId]);
                        Log(file.PstFileInfo.LogPath, $"Failed to process message '{requestIdToMapi[requestId].Subject ?? "No Subject"}' in folder '{folderDisplayName}': {ex.Message}");
                        
                    }
                }
            }
             
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Other errors are logged and the counts gathered so far are returned.
            Log(file.PstFileInfo.LogPath, $"Message: {ex.Message}");
        }

        return (success, failed);
    }

    /// <summary>
    /// Uploads the attachments of a message already created in Graph. Empty and inline attachments
    /// are skipped, anything above 3,145,728 bytes goes through UploadLargeAttachmentAsync and the
    /// rest through UploadSmallAsync. Each attachment is handled on its own, so one failure is
    /// logged and the rest still go up; index is used only in log lines.
    /// </summary>
    private async Task UploadMessageAttachmentsAsync(string messageId, MapiMessage mapi, string folderDisplayName, string entryId, int index, IncrementalHelper tracker, QueueItem file, CancellationToken token)
    {
    
            if (mapi.Attachments == null || mapi.Attachments.Count == 0)
                return;

            foreach (var attachment in mapi.Attachments)
            {
                if (attachment?.BinaryData == null || attachment.BinaryData.Length == 0) continue;
                // Skip inline images (signatures, CID)
                if (attachment.IsInline)
                    continue;


                try
                {
                    // A 3,000,000-byte file is posted inline and a 4,000,000-byte file goes
                    // through an upload session.
                    if (attachment.BinaryData.Length > SimpleAttachmentMaxBytes)
                    {
                        await UploadLargeAttachmentAsync(file.MigrationInfo.UserName, messageId, entryId, attachment, tracker, file, token).ConfigureAwait(false);
                        continue;
                    }

                    await UploadSmallAsync(attachment, messageId, entryId, tracker, file, token).ConfigureAwait(false);
                }
                // Retry wrapper inside upload methods themselves
                catch (ServiceException gex)
                {
                    Log(file.PstFileInfo.LogPath, $"Failed to upload attachment '{attachment.DisplayName ?? attachment.LongFileName ?? "attachment"}' for message '{mapi.Subject ?? "No Subject"}', Entry Id: {entryId}, Index: {index} in folder '{folderDisplayName}': {gex.ResponseStatusCode} {gex.Message}");
                }
                catch (Exception ex)
                {
                    Log(file.PstFileInfo.LogPath, $"Failed to upload attachment '{attachment.DisplayName ?? attachment.LongFileName ?? "attachment"}' for message '{mapi.Subject ?? "No Subject"}', Entry Id: {entryId}, Index: {index} in folder '{folderDisplayName}': {ex.Message}");

                }
            }
    }

    /// <summary>
    /// Posts one attachment inline. Throttling is retried inside ExecuteWithRetryAsync; the outer
    /// loop of up to six attempts continues only after a 412, when it re-reads the message's id and
    /// change key, waits 500 ms and tries again. Any other error ends the loop at once. On failure
    /// the attachment's PR_ATTACH_NUM is recorded with MarkAttachmentAsFailed and false is
    /// returned.
    /// </summary>
    private async Task<bool> UploadSmallAsync(
    MapiAttachment att,
    string messageId,
    string messageEntryId,
    IncrementalHelper tracker,
    QueueItem file,
    CancellationToken token)
    {
        var name = att.DisplayName ?? att.LongFileName ?? "attachment";
        var maxRetries = DefaultMaxRetries;
        int attempt = 0;
        ServiceException lastSvc = null;
        Exception lastEx = null;

        // attempt is raised at the top of each pass, so log lines read 1/6 to 6/6.
        while (attempt < maxRetries)
        {
            attempt++;
            token.ThrowIfCancellationRequested();

            try
            {
                // The attachment object is rebuilt on each attempt.
                var fileAttachment = new Microsoft.Graph.Models.FileAttachment
                {
                    Name = name,
                    ContentBytes = att.BinaryData,
                    ContentType = att.MimeTag ?? "application/octet-stream",
                    AdditionalData = new Dictionary<string, object>()
                    {
                        {"@odata.type", "#microsoft.graph.fileAttachment"}
                    }
                };

                await ExecuteWithRetryAsync(
                    () => _graphClient.Users[file.MigrationInfo.UserName].Messages[messageId].Attachments.PostAsync(fileAttachment, cancellationToken: token),
                    "UploadSmallAttachment",
                    token).ConfigureAwait(false);

                return true;
            }
            // 🔄 Refresh message if 412 Precondition Failed
            catch (ServiceException gex)
            {
                lastSvc = gex;

                // A 412 leads to re-reading the message's id and change key before the next
                // attempt.
                if (gex.ResponseStatusCode == 412)
                {
                    Log(file.PstFileInfo.LogPath, $"[412][Small][ATTEMPT {attempt}/{maxRetries}] Conflict uploading '{name}' for messageId:{messageId}. Raw:{gex.RawResponseBody}");

                    try
                    {
                        var refreshed = await ExecuteWithRetryAsync(
                            () => _graphClient.Users[file.MigrationInfo.UserName].Messages[messageId].GetAsync(requestConfig =>
                            {
                                requestConfig.QueryParameters.Select = new[] { "id", "changeKey" };
                            }),
                            "RefreshMessageAfter412_Small",
                            token).ConfigureAwait(false);

                        // The refreshed id is kept for later attempts; if the lookup returns
                        // nothing the old id stays.
                        messageId = refreshed?.Id ?? messageId;
                        await Task.Delay(500, token).ConfigureAwait(false);
                        continue;
                    }
                    catch (Exception refreshEx)
                    {
                        // A failed refresh falls through to the general log and ends the loop.
                        Log(file.PstFileInfo.LogPath, $"[412][Small] Refresh failed for messageId:{messageId}: {refreshEx.Message}");
                    }
                }

                // Any status other than 412, or a 412 whose refresh failed, is logged and ends the
                // attempts.
                Log(file.PstFileInfo.LogPath, $"[Small][ATTEMPT {attempt}/{maxRetries}] Error uploading '{name}' for messageId:{messageId}: {gex.ResponseStatusCode} {gex.Message}. Raw:{gex.RawResponseBody}");
                break;
            }
            catch (Exception ex)
            {
                lastEx = ex;
                Log(file.PstFileInfo.LogPath, $"[Small][ATTEMPT {attempt}/{maxRetries}] Error uploading '{name}' for messageId:{messageId}: {ex.Message}");
                break;
            }
        }

        // ❌ Final failure
        if (lastSvc != null)
        {
            // Reached after an error break, or after six 412s in a row, both of which leave
            // lastSvc set.
            var attNumFail = att.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
            Log(file.PstFileInfo.LogPath, $"[FAIL][Small] '{name}' upload failed for messageId:{messageId} after {maxRetries} attempts: {lastSvc.ResponseStatusCode} {lastSvc.Message}. Raw:{lastSvc.RawResponseBody}");
            tracker.MarkAttachmentAsFailed(messageEntryId, messageId, attNumFail);
        }
        else if (lastEx != null)
        {
            var attNumFail = att.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
            Log(file.PstFileInfo.LogPath, $"[FAIL][Small] '{name}' upload failed for messageId:{messageId} after {maxRetries} attempts: {lastEx.Message}");
            tracker.MarkAttachmentAsFailed(messageEntryId, messageId, attNumFail);
        }

        return false;
    }

    /// <summary>
    /// Uploads an attachment above 3 MiB through a Graph upload session. Each of up to six attempts
    /// creates a fresh session and runs LargeFileUploadTask in 10 MiB slices, first with
    /// UploadAsync and, if that does not finish, ResumeAsync; success returns true at once. A 412
    /// refreshes the message and moves on, other ServiceExceptions wait GetRetryDelay first, and
    /// timeouts move on directly. Exhausted attempts record the attachment's PR_ATTACH_NUM as
    /// failed.
    /// </summary>
    private async Task<bool> UploadLargeAttachmentAsync(string userEmail, string messageId, string messageEntryId, Aspose.Email.Mapi.MapiAttachment attachment, IncrementalHelper tracker, QueueItem file, CancellationToken token)
    {
        try
        {
            string? name = attachment.DisplayName ?? attachment.LongFileName ?? "attachment";
            var attachmentItem = new AttachmentItem
            {
                AttachmentType = AttachmentType.File,
                Name = name,
                Size = attachment.BinaryData.Length,
                ContentType = attachment.MimeTag ?? "application/octet-stream"
            };
            // Whole megabytes rounded down by integer division, for log lines only: 5,500,000
            // bytes shows as 5.
            long sizeMb = attachment.BinaryData.Length / (1024 * 1024);
            ServiceException? lastServiceEx = null;
            Exception? lastEx = null;

            // Each attempt begins by creating a new upload session for the same attachment
            // metadata.
            for (int attempt = 1; attempt <= DefaultMaxRetries; attempt++)
            {
                token.ThrowIfCancellationRequested();

                try
                {
                        var uploadSession = await ExecuteWithRetryAsync(
                            () => _graphClient.Users[userEmail]
                                            .Messages[messageId]
                                            .Attachments
                                            .CreateUploadSession
                                            .PostAsync(new CreateUploadSessionPostRequestBody
                                            {
                                                AttachmentItem = attachmentItem
                                            }, cancellationToken: token),
                            $"CreateAttachmentUploadSession_Attempt{attempt}",
                            token).ConfigureAwait(false);

                    // A session without an upload URL moves straight to the next attempt with no
                    // delay.
                    if (uploadSession == null || string.IsNullOrWhiteSpace(uploadSession.UploadUrl))
                    {
                        Log(file.PstFileInfo.LogPath, $"[ATTEMPT {attempt}/{DefaultMaxRetries}] Failed to create upload session for '{name}' (Size:{sizeMb}MB), messageId:{messageId}");
                        continue;
                    }

                    // The stream wraps the attachment's byte array read-only.
                    using (var stream = new MemoryStream(attachment.BinaryData, writable: false))
                    {
                        // The task cuts the stream into 10,485,760-byte ranges and sends them to
                        // the session URL through the client's request adapter.
                        var largeTask = new LargeFileUploadTask<AttachmentItem>(
                            uploadSession,
                            stream,
                            LargeUploadChunkBytes,
                            _graphClient.RequestAdapter
                        );

                        // Let the Graph SDK own request execution so its UploadBodyHandlerOption
                        // can mark upload-session traffic as interactive and adapt its HTTP timeout.
                        // Custom chunk loops/retries hide attachment progress from that telemetry and
                        // caused large Graph migrations to stall after accessToken/messageCreated.
                        var uploadResult = await ExecuteWithRetryAsync(
                            () => largeTask.UploadAsync(null, 3, token),
                            $"LargeUpload_UploadAsync_Attempt{attempt}",
                            token).ConfigureAwait(false);

                        // A result without UploadSucceeded set is followed by ResumeAsync on the
                        // same session.
                        if (uploadResult?.UploadSucceeded == true)
                            return true;

                        // If the resume does not finish either, the next attempt starts over with
                        // a new session.
                        uploadResult = await ExecuteWithRetryAsync(
                            () => largeTask.ResumeAsync(null, 3, token),
                            $"LargeUpload_ResumeAsync_Attempt{attempt}",
                            token).ConfigureAwait(false);

                        if (uploadResult?.UploadSucceeded == true)
                            return true;

                        Log(file.PstFileInfo.LogPath, $"[ATTEMPT {attempt}/{DefaultMaxRetries}] Upload did not complete for '{name}' (messageId:{messageId}). Retrying...");
                    }

                    // Reached only when the upload ran without exceptions yet did not finish; the
                    // last errors are cleared, so if every attempt ends this way the final log
                    // carries no error detail.
                    lastServiceEx = null;
                    lastEx = null;
                }
                catch (ServiceException gex)
                {
                    lastServiceEx = gex;

                    // A 412 is answered by re-reading the message's id and change key rather than
                    // by waiting.
                    if (gex.ResponseStatusCode == 412)
                    {
                        Log(file.PstFileInfo.LogPath, $"[412][ATTEMPT {attempt}/{DefaultMaxRetries}] Conflict for messageId:{messageId}. Refreshing message state. Raw:{gex.RawResponseBody}");
                        try
                        {
                            var refreshed = await ExecuteWithRetryAsync(
                                () => _graphClient.Users[userEmail].Messages[messageId].GetAsync(requestConfig =>
                                {
                                    requestConfig.QueryParameters.Select = new[] { "id", "changeKey" };
                                }),
                                "RefreshMessageAfter412",
                            token).ConfigureAwait(false);

                            messageId = refreshed?.Id ?? messageId;
                            await Task.Delay(500, token).ConfigureAwait(false);
                            // After a refresh the next attempt starts at once, with a new upload
                            // session.
                            continue;
                        }
                        catch (Exception refreshEx)
                        {
                            // Even a failed refresh moves straight on to the next attempt.
                            Log(file.PstFileInfo.LogPath, $"[412] Refresh message failed for messageId:{messageId}: {refreshEx.Message}");
                            continue;
                        }
                    }

                    Log(file.PstFileInfo.LogPath, $"[ATTEMPT {attempt}/{DefaultMaxRetries}] ServiceException during large upload for messageId:{messageId}: {gex.ResponseStatusCode} {gex.Message}. Raw:{gex.RawResponseBody}");
                    // Attempts 1 to 6 wait about 0.5, 1, 2, 4, 8 and 16 seconds plus jitter unless
                    // Retry-After says otherwise. A cancel during the wait is swallowed and then
                    // raised by the token check at the top of the next attempt.
                    var delay = GetRetryDelay(gex, attempt);
                    try { await Task.Delay(delay, token).ConfigureAwait(false); } catch { /* ignore */ }
                }
                catch (TaskCanceledException tce) when (!token.IsCancellationRequested)
                {
                    // A TaskCanceledException while the caller's token is still live is treated as
                    // a timeout and retried at once.
                    lastEx = tce;
                    Log(file.PstFileInfo.LogPath, $"[ATTEMPT {attempt}/{DefaultMaxRetries}] Upload timed out for messageId:{messageId}: {tce.Message}. Retrying...");
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    Log(file.PstFileInfo.LogPath, $"[ATTEMPT {attempt}/{DefaultMaxRetries}] Unexpected error during large upload for messageId:{messageId}: {ex.Message}. Retrying...");
                }
            }

            // Every exhausted path records the attachment as failed; the branches differ only in
            // what the log says.
            if (lastServiceEx != null)
            {
                var attNumFail = attachment.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                tracker.MarkAttachmentAsFailed(messageEntryId, messageId, attNumFail);
                Log(file.PstFileInfo.LogPath, $"[FAIL] Large attachment upload failed after {DefaultMaxRetries} attempts for messageId:{messageId}, attachment:'{name}', size:{sizeMb}MB. Last error: {lastServiceEx.ResponseStatusCode} {lastServiceEx.Message}. Raw:{lastServiceEx.RawResponseBody}");
            }
            else if (lastEx != null)
            {
                var attNumFail = attachment.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                tracker.MarkAttachmentAsFailed(messageEntryId, messageId, attNumFail);
                Log(file.PstFileInfo.LogPath, $"[FAIL] Large attachment upload failed after {DefaultMaxRetries} attempts for messageId:{messageId}, attachment:'{name}', size:{sizeMb}MB. Last error: {lastEx.Message}");
            }
            else
            {
                var attNumFail = attachment.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                tracker.MarkAttachmentAsFailed(messageEntryId, messageId, attNumFail);
                Log(file.PstFileInfo.LogPath, $"[FAIL] Large attachment upload failed after {DefaultMaxRetries} attempts for messageId:{messageId}, attachment:'{name}', size:{sizeMb}MB.");
            }

            return false;
        }
        catch (Exception ex)
        {
            // Catches set-up errors and also a cancellation raised by the token check in the loop,
            // which is logged and turned into false rather than rethrown; no tracker entry is
            // written here.
            Log(file.PstFileInfo.LogPath, $"Large attachment upload initialization error for messageId:{messageId}, attachment:'{attachment.DisplayName ?? attachment.LongFileName ?? "attachment"}': {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Whole-name match ignoring case against a fixed list built on each call; folders with these
    /// names are skipped together with all their subfolders.
    /// </summary>
    public static bool IsSystemFolder(string folderName)
    {
        var systemFolders = new[]
        {
        "RSS Feeds", "Quick Step Settings", "Suggested Contacts",
        "Conversation Action Settings", "Search Folders",
        "Sync Issues", "Local Failures", "Server Failures", "Conflicts"
    };

        return systemFolders.Contains(folderName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whole-name match ignoring case against the five names that MigrateGraphPstFolders routes
    /// away from the mail path.
    /// </summary>
    public bool IsSpecialSystemFolder(string folderName)
    {
        var exchangeFolders = new[]
        {
        "Calendar", "Contacts", "Tasks", "Notes", "Journal"
    };

        return exchangeFolders.Contains(folderName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Strips RTF to plain text in three regex passes: destination groups such as the font and
    /// colour tables, style sheet, info and {\* ...} groups are removed with up to one level of
    /// nested braces; \'hh escapes become characters; then control words with their numeric
    /// parameter and one trailing space, and all braces, are deleted. x\'41y inside {\rtf1\ansi\f0
    /// ...} comes out as xAy. Paragraph marks vanish without a line break, and any exception yields
    /// an empty string.
    /// </summary>
    private static string RtfToPlainText(string rtf)
    {
        if (string.IsNullOrEmpty(rtf)) return string.Empty;
        try
        {
            // Font and colour tables, the style sheet and {\*...} groups hold no text; \'hh is a character in hex.
            rtf = Regex.Replace(rtf, @"\{\\(\*|fonttbl|colortbl|stylesheet|info)(?:[^{}]|\{[^{}]*\})*\}", string.Empty);
            // Each hex escape becomes the char with that code, so \'41 gives A; no code page is
            // applied.
            rtf = Regex.Replace(rtf, @"\\'([0-9a-fA-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
            // Remove all RTF control codes
            return Regex.Replace(rtf, @"\\[a-zA-Z]+-?[0-9]* ?|[{}]", string.Empty).Trim();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Estimates the JSON size of a create-message request: 1024 bytes, plus the UTF-8 bytes of the
    /// subject and the body (HTML when present), plus 64 bytes and the address and name of each
    /// recipient that has an address, plus 16 bytes and the text of each category, plus 256.
    /// Attachments are not counted; they go up afterwards in separate requests. A 20-byte subject,
    /// 10,000-byte body and two recipients with 20-byte addresses and 10-byte names give 1024 + 20
    /// + 10000 + 2 × 94 + 256 = 11,488 bytes.
    /// </summary>
    private int EstimateMessageRequestSize(MapiMessage message)
    {
        // Estimate size conservatively for Graph API payload
        int baseOverhead = 1024; // headers, auth metadata, envelope, sane padding
        var subject = message.Subject ?? string.Empty;
        var body = message.BodyHtml ?? message.Body ?? string.Empty;

        baseOverhead += Encoding.UTF8.GetByteCount(subject);
        baseOverhead += Encoding.UTF8.GetByteCount(body);

        // Recipients add both inline address text and JSON overhead
        var recipients = message.Recipients ?? Enumerable.Empty<MapiRecipient>();
        foreach (var recipient in recipients)
        {
            // Recipients without an address are skipped, as GetRecipients does, so they add
            // nothing to the estimate.
            if (string.IsNullOrEmpty(recipient.EmailAddress)) continue;
            baseOverhead += 64; // JSON structure overhead
            baseOverhead += Encoding.UTF8.GetByteCount(recipient.EmailAddress);
            if (!string.IsNullOrEmpty(recipient.DisplayName))
                baseOverhead += Encoding.UTF8.GetByteCount(recipient.DisplayName);
        }

        // Categories add to request payload
        if (message.Categories != null)
        {
            foreach (var cat in message.Categories)
            {
                baseOverhead += 16;
                baseOverhead += Encoding.UTF8.GetByteCount(cat);
            }
        }

        // Extra exchange/extended properties reserve
        baseOverhead += 256;

        return baseOverhead;
    }

    /// <summary>
    /// Estimates a create-contact request: 1024 bytes, plus the UTF-8 bytes of the name, company,
    /// phone, address, e-mail, category and children fields below, plus the notes after RTF
    /// stripping, plus 512. A contact holding only the given name Ann and the surname Lee comes to
    /// 1024 + 3 + 3 + 512 = 1542 bytes.
    /// </summary>
    private int EstimateContactRequestSize(MapiContact contact)
    {
        int size = 1024; // base reserve (headers, metadata)

        void AddString(string s)
        {
            if (!string.IsNullOrEmpty(s))
            {
                size += Encoding.UTF8.GetByteCount(s);
            }
        }

        AddString(contact.NameInfo?.GivenName);
        AddString(contact.NameInfo?.Surname);
        AddString(contact.NameInfo?.DisplayName);
        AddString(contact.Subject);
        AddString(contact.ProfessionalInfo?.CompanyName);
        AddString(contact.ProfessionalInfo?.Title);
        AddString(contact.ProfessionalInfo?.DepartmentName);
        AddString(contact.ProfessionalInfo?.OfficeLocation);
        AddString(contact.Telephones?.MobileTelephoneNumber);
        AddString(contact.Telephones?.BusinessTelephoneNumber);
        AddString(contact.Telephones?.HomeTelephoneNumber);

        // Core addresses
        AddString(contact.PhysicalAddresses?.HomeAddress?.Street);
        AddString(contact.PhysicalAddresses?.HomeAddress?.City);
        AddString(contact.PhysicalAddresses?.HomeAddress?.StateOrProvince);
        AddString(contact.PhysicalAddresses?.HomeAddress?.Country);
        AddString(contact.PhysicalAddresses?.HomeAddress?.PostalCode);

        AddString(contact.PhysicalAddresses?.WorkAddress?.Street);
        AddString(contact.PhysicalAddresses?.WorkAddress?.City);
        AddString(contact.PhysicalAddresses?.WorkAddress?.StateOrProvince);
        AddString(contact.PhysicalAddresses?.WorkAddress?.Country);
        AddString(contact.PhysicalAddresses?.WorkAddress?.PostalCode);

        AddString(contact.PhysicalAddresses?.OtherAddress?.Street);
        AddString(contact.PhysicalAddresses?.OtherAddress?.City);
        AddString(contact.PhysicalAddresses?.OtherAddress?.StateOrProvince);
        AddString(contact.PhysicalAddresses?.OtherAddress?.Country);
        AddString(contact.PhysicalAddresses?.OtherAddress?.PostalCode);

        // Emails (1, 2, 3)
        AddString(contact.ElectronicAddresses?.Email1?.EmailAddress);
        AddString(contact.ElectronicAddresses?.Email2?.EmailAddress);
        AddString(contact.ElectronicAddresses?.Email3?.EmailAddress);

        // Categories, Children, Notes
        if (contact.Categories != null)
        {
            foreach (var cat in contact.Categories)
            {
                AddString(cat);
            }
        }

        if (contact.PersonalInfo?.Children != null)
        {
            foreach (var child in contact.PersonalInfo.Children)
            {
                AddString(child);
            }
        }

        if (!string.IsNullOrEmpty(contact.PersonalInfo?.Notes))
        {
            var plainText = RtfToPlainText(contact.PersonalInfo.Notes);
            size += Encoding.UTF8.GetByteCount(plainText);
        }

        size += 512; // JSON formatting overhead

        return size;
    }

    /// <summary>
    /// Maps a MAPI contact onto a Graph contact. Missing strings become empty strings and missing
    /// lists empty lists, absent addresses stay null, the work address becomes BusinessAddress, up
    /// to three e-mail addresses and one business and one home phone are added when present, and
    /// notes are stored as plain text.
    /// </summary>
    internal static Contact BuildGraphContact(MapiContact mapiContact)
    {
        var graphContact = new Contact
        {
            GivenName = mapiContact.NameInfo?.GivenName ?? string.Empty,
            Surname = mapiContact.NameInfo?.Surname ?? string.Empty,
            DisplayName = mapiContact.NameInfo?.DisplayName ?? mapiContact.Subject ?? string.Empty,
            CompanyName = mapiContact.ProfessionalInfo?.CompanyName ?? string.Empty,
            JobTitle = mapiContact.ProfessionalInfo?.Title ?? string.Empty,
            Department = mapiContact.ProfessionalInfo?.DepartmentName ?? string.Empty,
            OfficeLocation = mapiContact.ProfessionalInfo?.OfficeLocation ?? string.Empty,
            BusinessHomePage = mapiContact.PersonalInfo?.BusinessHomePage ?? string.Empty,
            SpouseName = mapiContact.PersonalInfo?.SpouseName ?? string.Empty,
            Categories = mapiContact.Categories?.ToList() ?? new List<string>(),
            Children = mapiContact.PersonalInfo?.Children?.ToList() ?? new List<string>(),
            EmailAddresses = new List<EmailAddress>(),
            BusinessPhones = new List<string>(),
            HomePhones = new List<string>(),
            MobilePhone = mapiContact.Telephones?.MobileTelephoneNumber ?? string.Empty,
            OtherAddress = mapiContact.PhysicalAddresses?.OtherAddress == null ? null : new PhysicalAddress
            {
                Street = mapiContact.PhysicalAddresses.OtherAddress.Street ?? string.Empty,
                City = mapiContact.PhysicalAddresses.OtherAddress.City ?? string.Empty,
                State = mapiContact.PhysicalAddresses.OtherAddress.StateOrProvince ?? string.Empty,
                CountryOrRegion = mapiContact.PhysicalAddresses.OtherAddress.Country ?? string.Empty,
                PostalCode = mapiContact.PhysicalAddresses.OtherAddress.PostalCode ?? string.Empty
            },
            HomeAddress = mapiContact.PhysicalAddresses?.HomeAddress == null ? null : new PhysicalAddress
            {
                Street = mapiContact.PhysicalAddresses.HomeAddress.Street ?? string.Empty,
                City = mapiContact.PhysicalAddresses.HomeAddress.City ?? string.Empty,
                State = mapiContact.PhysicalAddresses.HomeAddress.StateOrProvince ?? string.Empty,
                CountryOrRegion = mapiContact.PhysicalAddresses.HomeAddress.Country ?? string.Empty,
                PostalCode = mapiContact.PhysicalAddresses.HomeAddress.PostalCode ?? string.Empty
            },
            BusinessAddress = mapiContact.PhysicalAddresses?.WorkAddress == null ? null : new PhysicalAddress
            {
                Street = mapiContact.PhysicalAddresses.WorkAddress.Street ?? string.Empty,
                City = mapiContact.PhysicalAddresses.WorkAddress.City ?? string.Empty,
                State = mapiContact.PhysicalAddresses.WorkAddress.StateOrProvince ?? string.Empty,
                CountryOrRegion = mapiContact.PhysicalAddresses.WorkAddress.Country ?? string.Empty,
                PostalCode = mapiContact.PhysicalAddresses.WorkAddress.PostalCode ?? string.Empty
            }
        };

        // E-mail slots are added in order and only when non-empty, so a contact with only Email3
        // gets a single entry.
        if (!string.IsNullOrEmpty(mapiContact.ElectronicAddresses?.Email1?.EmailAddress))
            graphContact.EmailAddresses.Add(new EmailAddress { Address = mapiContact.ElectronicAddresses.Email1.EmailAddress });
        if (!string.IsNullOrEmpty(mapiContact.ElectronicAddresses?.Email2?.EmailAddress))
            graphContact.EmailAddresses.Add(new EmailAddress { Address = mapiContact.ElectronicAddresses.Email2.EmailAddress });
        if (!string.IsNullOrEmpty(mapiContact.ElectronicAddresses?.Email3?.EmailAddress))
            graphContact.EmailAddresses.Add(new EmailAddress { Address = mapiContact.ElectronicAddresses.Email3.EmailAddress });

        if (!string.IsNullOrEmpty(mapiContact.Telephones?.BusinessTelephoneNumber))
            graphContact.BusinessPhones.Add(mapiContact.Telephones.BusinessTelephoneNumber);
        if (!string.IsNullOrEmpty(mapiContact.Telephones?.HomeTelephoneNumber))
            graphContact.HomePhones.Add(mapiContact.Telephones.HomeTelephoneNumber);

        // Notes are treated as RTF and converted, so formatting is lost and an RTF parse error
        // leaves the notes empty.
        if (!string.IsNullOrEmpty(mapiContact.PersonalInfo?.Notes))
            graphContact.PersonalNotes = RtfToPlainText(mapiContact.PersonalInfo.Notes);

        return graphContact;
    }
    /// <summary>
    /// Maps a MAPI message onto a Graph create-message body: the subject defaults to (No Subject),
    /// the body is HTML when BodyHtml is non-empty and text otherwise, recipients and sender come
    /// from GetRecipients and GetSender, read state comes from MSGFLAG_READ, and categories are
    /// copied. Delivery and submit instants are carried as extended properties, and importance
    /// follows PR_IMPORTANCE.
    /// </summary>
    private Message BuildGraphMessage(MapiMessage message, string folderDisplayName, string userEmail)
    {
        // ToUniversalTime treats an unspecified-kind time as local; the round-trip o format keeps
        // the offset in the string.
        var deliveryUtc = message.DeliveryTime.ToUniversalTime();
        var deliveryInstant = deliveryUtc.ToString("o");
        // DateTime.MinValue stands for no submit time, in which case the delivery instant is
        // reused for both properties.
        var createInstant = message.ClientSubmitTime != DateTime.MinValue
                        ? message.ClientSubmitTime.ToUniversalTime().ToString("o")
                        : deliveryInstant;
        var msg = new Message
        {
            Subject = message.Subject ?? "(No Subject)",
            Body = new ItemBody
            {
                ContentType = !string.IsNullOrEmpty(message.BodyHtml) ? BodyType.Html : BodyType.Text,
                Content = message.BodyHtml ?? message.Body ?? ""
            },
            ToRecipients = GetRecipients(message, MapiRecipientType.TO)
                .Select(r => new Recipient { EmailAddress = r }).ToList(),
            CcRecipients = GetRecipients(message, MapiRecipientType.CC)
                .Select(r => new Recipient { EmailAddress = r }).ToList(),
            BccRecipients = GetRecipients(message, MapiRecipientType.BCC)
                .Select(r => new Recipient { EmailAddress = r }).ToList(),
            From = new Recipient { EmailAddress = GetSender(message, userEmail) },
            IsRead = message.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ),
            Importance = Microsoft.Graph.Models.Importance.Normal,
            Categories = message.Categories?.ToList() ?? new List<string>(),
            SingleValueExtendedProperties = new List<SingleValueLegacyExtendedProperty>
        {
            new SingleValueLegacyExtendedProperty
            {
                // The delivery instant goes into property 0x0E06 and the submit-or-delivery
                // instant into 0x0039.
                Id = "SystemTime 0x0E06",
                Value = deliveryInstant
            },
            new SingleValueLegacyExtendedProperty
            {
                Id = "SystemTime 0x0039",
                Value = createInstant
            },
            
        }
        };


        // Message flags: can't set 0x0E07 for draft folder messages, so skip it.
        if (!folderDisplayName.Equals("Drafts", StringComparison.OrdinalIgnoreCase))
        {
            // The check uses the PST folder's display name, so a drafts folder under another name
            // still gets the property.
            msg.SingleValueExtendedProperties.Add(
                new SingleValueLegacyExtendedProperty
                {
                    Id = "Integer 0x0E07",
                    Value = "4"
                });
        }
        // Raw PR_IMPORTANCE: 2 maps to High, 0 to Low, and any other value leaves the Normal set
        // above.
        var importanceRaw = message.GetPropertyInt32(MapiPropertyTag.PR_IMPORTANCE);

        if (importanceRaw == 2)
        {
            msg.Importance = Microsoft.Graph.Models.Importance.High;
        }
        else if (importanceRaw == 0)
        {
            msg.Importance = Microsoft.Graph.Models.Importance.Low;
        }
        return msg;
    }
    /// <summary>
    /// Parses PR_TRANSPORT_MESSAGE_HEADERS into name and value pairs. A line starting with white
    /// space is unfolded onto the previous header with one space, so Subject: Hello followed by a
    /// line holding a leading space and world gives Subject = Hello world. Other lines are split at
    /// the first colon.
    /// </summary>
    private List<InternetMessageHeader> GetInternetHeaders(MapiMessage message)
    {
        var graphHeaders = new List<InternetMessageHeader>();

        foreach (var prop in message.Properties)
        {
            if (prop.Key == MapiPropertyTag.PR_TRANSPORT_MESSAGE_HEADERS)
            {
                var propValue = prop.Value;
                if (propValue != null)
                {
                    var rawHeaders = propValue.GetString();
                    if (!string.IsNullOrEmpty(rawHeaders))
                    {
                        using var reader = new StringReader(rawHeaders);
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // a line that starts with white space continues the header above it
                            if (line.Length > 0 && char.IsWhiteSpace(line[0]) && graphHeaders.Count > 0)
                            {
                                // graphHeaders[^1] is the last header added; a continuation line
                                // before any header is instead parsed like an ordinary line.
                                graphHeaders[^1].Value += " " + line.Trim();
                                continue;
                            }
                            var colonIndex = line.IndexOf(':');
                            // colonIndex > 0 drops lines with no colon and lines that begin with
                            // one.
                            if (colonIndex > 0)
                            {
                                var name = line.Substring(0, colonIndex).Trim();
                                var value = line.Substring(colonIndex + 1).Trim();
                                graphHeaders.Add(new InternetMessageHeader { Name = name, Value = value });
                            }
                        }
                    }
                }

            }
        }

        return graphHeaders;
    }
    #region IDisposable

    /// <summary>
    /// Disposes the Graph client and the EWS helper and clears all three references;
    /// ExchangeService is only dropped. Methods that use _graphClient cannot run after this.
    /// </summary>
    public void Dispose()
    {
        _graphClient?.Dispose();
        _graphClient = null;
        _ewsHelper?.Dispose();
        _ewsHelper = null;
        _ewsService = null;

        GC.SuppressFinalize(this);
    }
    #endregion
}
