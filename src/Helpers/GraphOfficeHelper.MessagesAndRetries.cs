/*
 * Uploads MAPI attachments to existing Microsoft Graph messages through upload sessions, turns
 * MAPI messages into Graph Message objects, parses their transport headers and strips RTF to plain
 * text, and supplies retry policy helpers. Both upload methods run the same loop: create an upload
 * session, stream the attachment bytes through LargeFileUploadTask, try a resume, and then retry.
 * On a 412 the loop refreshes the message id before the next attempt, and other ServiceExceptions
 * back off by GetGraphRetryAfter. After six failed attempts the attachment is recorded in the
 * IncrementalHelper tracker. IsRetryable and the two Retry-After readers turn Graph errors into
 * retry decisions and waits, while ResilientRetryHandler retries at the HTTP level, pausing for a
 * delay or for reconnection.
 */
using Aspose.Email.Mapi;
using CommunityToolkit.Mvvm.ComponentModel;
using GarbeRen.Models;
using GarbeRen.ViewModels;
using GarbeRen.Views;
using Meziantou.Framework.Win32;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GarbeRen.Helpers
{
    public partial class GraphOfficeHelper : IDisposable
    {
        /// <summary>
        /// Minimal, resilient Graph attachment upload for large files.
        /// - Uses Graph SDK large-file attachment upload session
        /// - Retries on 412 + throttling (honors Retry-After)
        /// - Refreshes draft state after 412
        /// </summary>
        private async Task<bool> UploadLargeAttachmentAsync(
            string userEmail,
            string messageId,
            string entryId,
            MapiAttachment attachment,
            IncrementalHelper tracker,
            CancellationToken token)
        {
            // Reading attachment properties and the cancellation check inside the loop both sit in
            // this try, so failure is reported as false and no exception, not even an
            // OperationCanceledException, reaches the caller.
            try
            {
                // DisplayName wins over LongFileName; with neither, the literal "attachment" names
                // both the Graph item and the log lines.
                var name = attachment.DisplayName ?? attachment.LongFileName ?? "attachment";
                // Integer division truncates, so this is only for log text: 5,500,000 bytes gives
                // 5,371 KB and then 5 MB, and anything under 1 MB logs as 0.
                var sizeMb = attachment.BinaryData.Length / 1024 / 1024;

                // Size is the full length of BinaryData, the same bytes streamed below; a missing
                // MIME tag falls back to application/octet-stream.
                var attachmentItem = new AttachmentItem
                {
                    AttachmentType = AttachmentType.File,
                    Name = name,
                    Size = attachment.BinaryData.Length,
                    ContentType = attachment.MimeTag ?? "application/octet-stream"
                };

                // Six outer attempts, and every path through the loop body uses one of them:
                // session failures, 412 refreshes, incomplete uploads and exceptions alike.
                const int maxAttempts = 6;

                // These choose the failure message after the loop: a ServiceException seen in any
                // attempt wins over a general exception, and an incomplete upload clears both, so
                // only failures after the last incomplete upload are reported.
                ServiceException lastServiceEx = null;
                Exception lastEx = null;

                for (int attempt = 1; attempt <= maxAttempts; attempt++)
                {
                    // Checked once per attempt; after cancellation this throws into the outer
                    // catch, which is how a cancelled upload ends with false.
                    token.ThrowIfCancellationRequested();

                    // The session request gets the token directly, but here ExecuteWithRetryAsync
                    // receives only an operation name, unlike the later calls that also pass token
                    // and maxAttempts.
                    try
                    {
                        // 1) Create upload session
                        var uploadSession = await ExecuteWithRetryAsync(
                            () => _graphClient.Users[userEmail]
                                .Messages[messageId]
                                .Attachments
                                .CreateUploadSession
                                .PostAsync(
                                    new Microsoft.Graph.Users.Item.Messages.Item.Attachments.CreateUploadSession.CreateUploadSessionPostRequestBody
                                    {
                                        AttachmentItem = attachmentItem
                                    },
                                    cancellationToken: token
                                ),
                            $"CreateAttachmentUploadSession_Attempt{attempt}"
                        ).ConfigureAwait(false);

                        // If upload session creation failed (non-exception path), retry
                        if (uploadSession == null || string.IsNullOrWhiteSpace(uploadSession.UploadUrl))
                        {
                            // A null session or blank upload URL raises no exception, so neither
                            // last-error field changes and the attempt is spent with no backoff
                            // delay.
                            Log($"[ATTEMPT {attempt}/{maxAttempts}] Failed to create upload session for '{name}' (Size:{sizeMb}MB), messageId:{messageId}");
                            continue;
                        }

                        // 2) Upload content using Graph helper task with chunk size
                        using (var stream = new MemoryStream(attachment.BinaryData, writable: false))
                        {
                            // A fresh read-only stream and upload task are built on each attempt,
                            // so a later attempt starts a new session from byte zero, while
                            // ResumeAsync below continues this attempt's session; chunk size comes
                            // from LargeUploadChunkBytes.
                            var largeTask = new LargeFileUploadTask<AttachmentItem>(
                                uploadSession,
                                stream,
                                LargeUploadChunkBytes,
                                _graphClient.RequestAdapter
                            );

                            // UploadAsync sends the stream to the session URL in chunks; only a
                            // result with UploadSucceeded true counts, and a null result is
                            // treated like an incomplete one.
                            var result = await ExecuteWithRetryAsync(
                                () => largeTask.UploadAsync(),
                                $"LargeUpload_UploadAsync_Attempt{attempt}",
                                token,
                                maxAttempts
                            ).ConfigureAwait(false);

                            if (result?.UploadSucceeded == true)
                                return true;

                            // Try resuming explicitly (optional) - still within attempt loop
                            result = await ExecuteWithRetryAsync(
                                () => largeTask.ResumeAsync(),
                                $"LargeUpload_ResumeAsync_Attempt{attempt}",
                                token,
                                maxAttempts
                            ).ConfigureAwait(false);

                            if (result?.UploadSucceeded == true)
                                return true;

                            // When neither upload nor resume succeeds and nothing threw, both
                            // error fields are reset, so a final attempt ending here logs the
                            // failure with no error text.
                            Log($"[ATTEMPT {attempt}/{maxAttempts}] Upload did not complete for '{name}' (messageId:{messageId}). Retrying...");
                            // Treat as retryable
                            lastServiceEx = null;
                            lastEx = null;
                            continue;
                        }
                    }
                    catch (ServiceException ex)
                    {
                        // Stored before the 412 check, so a conflict on the last attempt also
                        // appears in the final log with its status and raw body.
                        lastServiceEx = ex;

                        // 412 handling (ETag conflicts / stale draft state)
                        if (ex.ResponseStatusCode == 412)
                        {
                            // A 412 means the message no longer matches what the session request
                            // expected; instead of backing off, the message is fetched again and
                            // the loop moves to the next attempt.
                            Log($"[412][ATTEMPT {attempt}/{maxAttempts}] Conflict for messageId:{messageId}. Refreshing message state. Raw:{ex.RawResponseBody}");

                            try
                            {
                                var fresh = await ExecuteWithRetryAsync(
                                    () => _graphClient.Users[userEmail].Messages[messageId].GetAsync(),
                                    "RefreshMessageAfter412",
                                    token,
                                    maxAttempts
                                ).ConfigureAwait(false);

                                // The refreshed Id replaces messageId for all later attempts, the
                                // tracker entry and the logs; if the fetch returns null the old id
                                // is kept.
                                messageId = fresh?.Id ?? messageId;

                                // A tiny delay helps avoid hammering Graph right after a conflict
                                await Task.Delay(500, token).ConfigureAwait(false);
                                continue;
                            }
                            catch (Exception refreshEx)
                            {
                                // A failed refresh, including a cancellation during the 500 ms
                                // pause, is only logged; the token check at the top of the next
                                // attempt then ends the method if the token was cancelled.
                                Log($"[412] Refresh message failed for messageId:{messageId}: {refreshEx.Message}");
                                // Still attempt retry (maybe transient)
                                continue;
                            }
                        }

                        // Throttle / transient: large uploads often surface as ServiceException with 429/5xx.
                        Log($"[ATTEMPT {attempt}/{maxAttempts}] ServiceException during large upload for messageId:{messageId}: {ex.ResponseStatusCode} {ex.Message}. Raw:{ex.RawResponseBody}");

                        // Backoff (honor Retry-After if present)
                        var delay = GetGraphRetryAfter(ex, attempt);
                        // Any exception from the wait, cancellation included, is swallowed and the
                        // next token check stops the loop; on the sixth attempt this wait still
                        // runs before the failure is recorded.
                        try { await Task.Delay(delay, token).ConfigureAwait(false); } catch { }
                    }
                    catch (TaskCanceledException ex) when (!token.IsCancellationRequested)
                    {
                        // A TaskCanceledException while the caller's token is still live is
                        // treated as a timeout and retried at once, with no backoff.
                        lastEx = ex;
                        Log($"[ATTEMPT {attempt}/{maxAttempts}] Upload timed out for messageId:{messageId}: {ex.Message}. Retrying...");
                    }
                    catch (Exception ex)
                    {
                        // Also receives a TaskCanceledException raised after the token was
                        // cancelled, because the filter above is then false; the next token check
                        // ends the loop.
                        lastEx = ex;
                        Log($"[ATTEMPT {attempt}/{maxAttempts}] Unexpected error during large upload for messageId:{messageId}: {ex.Message}. Retrying...");
                    }
                }

                // If we reach here, all attempts failed
                if (lastServiceEx != null)
                {
                    // Each of the three branches records the attachment by its PR_ATTACH_NUM text,
                    // with entryId and the possibly refreshed messageId; a null tracker skips the
                    // record and only the log is written.
                    var mapiId = attachment.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                    tracker?.MarkAttachmentAsFailed(entryId, messageId, mapiId);

                    Log($"[FAIL] Large attachment upload failed after {maxAttempts} attempts for messageId:{messageId}, attachment:'{name}', size:{sizeMb}MB. " +
                        $"Last error: {lastServiceEx.ResponseStatusCode} {lastServiceEx.Message}. Raw:{lastServiceEx.RawResponseBody}");
                }
                else if (lastEx != null)
                {
                    var mapiId = attachment.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                    tracker?.MarkAttachmentAsFailed(entryId, messageId, mapiId);

                    Log($"[FAIL] Large attachment upload failed after {maxAttempts} attempts for messageId:{messageId}, attachment:'{name}', size:{sizeMb}MB. Last error: {lastEx.Message}");
                }
                else
                {
                    var mapiId = attachment.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                    tracker?.MarkAttachmentAsFailed(entryId, messageId, mapiId);

                    Log($"[FAIL] Large attachment upload failed after {maxAttempts} attempts for messageId:{messageId}, attachment:'{name}', size:{sizeMb}MB.");
                }

                return false;
            }
            catch (Exception ex)
            {
                // The name fallback is recomputed because name is scoped to the try block.
                Log($"Large attachment upload initialization error for messageId:{messageId}, attachment:'{attachment.DisplayName ?? attachment.LongFileName ?? "attachment"}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Repeats UploadLargeAttachmentAsync step for step: session, chunked upload, resume, 412
        /// refresh, backoff, and a tracker record after six failed attempts. The shown body differs
        /// only in using tracker without a null check, so a caller must supply one.
        /// </summary>
        private async Task<bool> UploadFailedLargeAttachmentAsync(string userEmail, string messageId, string entryId, 
            MapiAttachment attachment, HistoryInfo history, IncrementalHelper tracker, CancellationToken token)
        {
            try
            {
                var name = attachment.DisplayName ?? attachment.LongFileName ?? "attachment";
                // Truncated to whole megabytes for log lines only.
                var sizeMb = attachment.BinaryData.Length / 1024 / 1024;

                var attachmentItem = new AttachmentItem
                {
                    AttachmentType = AttachmentType.File,
                    Name = name,
                    Size = attachment.BinaryData.Length,
                    ContentType = attachment.MimeTag ?? "application/octet-stream"
                };

                const int maxAttempts = 6;

                ServiceException lastServiceEx = null;
                Exception lastEx = null;

                for (int attempt = 1; attempt <= maxAttempts; attempt++)
                {
                    // A cancelled token throws here into the outer catch, which turns it into a
                    // false result.
                    token.ThrowIfCancellationRequested();

                    try
                    {
                        // 1) Create upload session
                        var uploadSession = await ExecuteWithRetryAsync(
                            () => _graphClient.Users[userEmail]
                                .Messages[messageId]
                                .Attachments
                                .CreateUploadSession
                                .PostAsync(
                                    new Microsoft.Graph.Users.Item.Messages.Item.Attachments.CreateUploadSession.CreateUploadSessionPostRequestBody
                                    {
                                        AttachmentItem = attachmentItem
                                    },
                                    cancellationToken: token
                                ),
                            $"CreateAttachmentUploadSession_Attempt{attempt}"
                        ).ConfigureAwait(false);

                        // If upload session creation failed (non-exception path), retry
                        if (uploadSession == null || string.IsNullOrWhiteSpace(uploadSession.UploadUrl))
                        {
                            // A session failure without an exception spends the attempt at once,
                            // with no delay and no change to the recorded errors.
                            Log($"[ATTEMPT {attempt}/{maxAttempts}] Failed to create upload session for '{name}' (Size:{sizeMb}MB), messageId:{messageId}");
                            continue;
                        }

                        // 2) Upload content using Graph helper task with chunk size
                        using (var stream = new MemoryStream(attachment.BinaryData, writable: false))
                        {
                            // Each attempt builds its own stream, session and upload task, and the
                            // resume call below reuses this task's session.
                            var largeTask = new LargeFileUploadTask<AttachmentItem>(
                                uploadSession,
                                stream,
                                LargeUploadChunkBytes,
                                _graphClient.RequestAdapter
                            );

                            var result = await ExecuteWithRetryAsync(
                                () => largeTask.UploadAsync(),
                                $"LargeUpload_UploadAsync_Attempt{attempt}",
                                token,
                                maxAttempts
                            ).ConfigureAwait(false);

                            if (result?.UploadSucceeded == true)
                                return true;

                            // Try resuming explicitly (optional) - still within attempt loop
                            result = await ExecuteWithRetryAsync(
                                () => largeTask.ResumeAsync(),
                                $"LargeUpload_ResumeAsync_Attempt{attempt}",
                                token,
                                maxAttempts
                            ).ConfigureAwait(false);

                            if (result?.UploadSucceeded == true)
                                return true;

                            // Clearing both errors means that if the final attempt ends here, the
                            // failure is logged without an error text.
                            Log($"[ATTEMPT {attempt}/{maxAttempts}] Upload did not complete for '{name}' (messageId:{messageId}). Retrying...");
                            // Treat as retryable
                            lastServiceEx = null;
                            lastEx = null;
                            continue;
                        }
                    }
                    catch (ServiceException ex)
                    {
                        // Set even for 412, so a conflict on the last attempt is the error
                        // reported after the loop.
                        lastServiceEx = ex;

                        // 412 handling (ETag conflicts / stale draft state)
                        if (ex.ResponseStatusCode == 412)
                        {
                            Log($"[412][ATTEMPT {attempt}/{maxAttempts}] Conflict for messageId:{messageId}. Refreshing message state. Raw:{ex.RawResponseBody}");

                            try
                            {
                                var fresh = await ExecuteWithRetryAsync(
                                    () => _graphClient.Users[userEmail].Messages[messageId].GetAsync(),
                                    "RefreshMessageAfter412",
                                    token,
                                    maxAttempts
                                ).ConfigureAwait(false);

                                // Later attempts, the tracker entry and the logs use the id the
                                // refresh returned, or the old id if the result was null.
                                messageId = fresh?.Id ?? messageId;

                                // A tiny delay helps avoid hammering Graph right after a conflict
                                await Task.Delay(500, token).ConfigureAwait(false);
                                continue;
                            }
                            catch (Exception refreshEx)
                            {
                                Log($"[412] Refresh message failed for messageId:{messageId}: {refreshEx.Message}");
                                // Still attempt retry (maybe transient)
                                continue;
                            }
                        }

                        Log($"[ATTEMPT {attempt}/{maxAttempts}] ServiceException during large upload for messageId:{messageId}: {ex.ResponseStatusCode} {ex.Message}. Raw:{ex.RawResponseBody}");

                        // Backoff (honor Retry-After if present)
                        var delay = GetGraphRetryAfter(ex, attempt);
                        // The backoff wait swallows cancellation; the token check on the next pass
                        // ends the loop.
                        try { await Task.Delay(delay, token).ConfigureAwait(false); } catch { }
                    }
                    catch (TaskCanceledException ex) when (!token.IsCancellationRequested)
                    {
                        // Timeouts and other exceptions retry immediately without backoff; the
                        // general catch also receives a TaskCanceledException raised after
                        // cancellation.
                        lastEx = ex;
                        Log($"[ATTEMPT {attempt}/{maxAttempts}] Upload timed out for messageId:{messageId}: {ex.Message}. Retrying...");
                    }
                    catch (Exception ex)
                    {
                        lastEx = ex;
                        Log($"[ATTEMPT {attempt}/{maxAttempts}] Unexpected error during large upload for messageId:{messageId}: {ex.Message}. Retrying...");
                    }
                }

                // If we reach here, all attempts failed
                if (lastServiceEx != null)
                {
                    var mapiId = attachment.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                    // The attachment is keyed by its PR_ATTACH_NUM text together with entryId and
                    // the latest messageId.
                    tracker.MarkAttachmentAsFailed(entryId, messageId, mapiId);

                    Log($"[FAIL] Large attachment upload failed after {maxAttempts} attempts for messageId:{messageId}, attachment:'{name}', size:{sizeMb}MB. " +
                        $"Last error: {lastServiceEx.ResponseStatusCode} {lastServiceEx.Message}. Raw:{lastServiceEx.RawResponseBody}");
                }
                else if (lastEx != null)
                {
                    var mapiId = attachment.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                    tracker.MarkAttachmentAsFailed(entryId, messageId, mapiId);

                    Log($"[FAIL] Large attachment upload failed after {maxAttempts} attempts for messageId:{messageId}, attachment:'{name}', size:{sizeMb}MB. Last error: {lastEx.Message}");
                }
                else
                {
                    var mapiId = attachment.Properties[MapiPropertyTag.PR_ATTACH_NUM].ToString();
                    tracker.MarkAttachmentAsFailed(entryId, messageId, mapiId);

                    Log($"[FAIL] Large attachment upload failed after {maxAttempts} attempts for messageId:{messageId}, attachment:'{name}', size:{sizeMb}MB.");
                }

                return false;
            }
            catch (Exception ex)
            {
                // Any exception that escapes the loop, cancellation included, is logged with a
                // recomputed name and reported as false.
                Log($"Large attachment upload initialization error for messageId:{messageId}, attachment:'{attachment.DisplayName ?? attachment.LongFileName ?? "attachment"}': {ex.Message}");
                return false;
            }
        }

        //Building Message
        private Message BuildGraphMessage(MapiMessage message, string folderDisplayName)
        {
            // Both timestamps become ISO 8601 round-trip strings in UTC for the SystemTime
            // extended properties; a missing submit time (DateTime.MinValue) reuses the delivery
            // time, so sent equals received.
            var receivedDateTime = message.DeliveryTime.ToUniversalTime().ToString("o");
            var localSentDate = message.ClientSubmitTime == DateTime.MinValue
                ? receivedDateTime
                : message.ClientSubmitTime.ToUniversalTime().ToString("o");

            // Subject falls back to "(No Subject)". The body is typed HTML only when BodyHtml is
            // non-empty, and its content prefers BodyHtml, then Body, then an empty string.
            // MAPI_TO, MAPI_CC and MAPI_BCC recipients fill the three lists, and read state comes
            // from MSGFLAG_READ.
            var graphMessage = new Message
            {
                Subject = message.Subject ?? "(No Subject)",
                Body = new ItemBody
                {
                    ContentType = string.IsNullOrEmpty(message.BodyHtml) ? BodyType.Text : BodyType.Html,
                    Content = message.BodyHtml ?? message.Body ?? ""
                },
                ToRecipients = GetRecipients(message, MapiRecipientType.MAPI_TO)
                    .Select(r => new Recipient { EmailAddress = r }).ToList(),
                CcRecipients = GetRecipients(message, MapiRecipientType.MAPI_CC)
                    .Select(r => new Recipient { EmailAddress = r }).ToList(),
                BccRecipients = GetRecipients(message, MapiRecipientType.MAPI_BCC)
                    .Select(r => new Recipient { EmailAddress = r }).ToList(),
                From = new Recipient { EmailAddress = GetSender(message) },
                IsRead = message.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ),
                Importance = Importance.Normal,
                SingleValueExtendedProperties = new List<SingleValueLegacyExtendedProperty>()
                {
                    new SingleValueLegacyExtendedProperty { Id = "SystemTime 0x0E06", Value = receivedDateTime },
                    new SingleValueLegacyExtendedProperty { Id = "SystemTime 0x0039", Value = localSentDate },
                },
                Categories = message.Categories?.ToList() ?? new List<string>()
            };

            // Folders other than Drafts, compared case-insensitively, get an extra Integer 0x0E07
            // property set to 4, and items for Drafts are built without it; a null
            // folderDisplayName throws here.
            if (!folderDisplayName.Equals("Drafts", StringComparison.OrdinalIgnoreCase))
                graphMessage.SingleValueExtendedProperties.Add(new SingleValueLegacyExtendedProperty { Id = "Integer 0x0E07", Value = "4" });

            // PR_IMPORTANCE 2 maps to High and 0 to Low; any other value, 1 included, leaves the
            // Normal set above.
            var importance = message.GetPropertyInt32(MapiPropertyTag.PR_IMPORTANCE);

            if (importance == 2)
                graphMessage.Importance = Importance.High;
            else if (importance == 0)
                graphMessage.Importance = Importance.Low;

            return graphMessage;
        }

        //get internet headers
        private List<InternetMessageHeader> GetInternetHeaders(MapiMessage message)
        {
            // Scans every property for PR_TRANSPORT_MESSAGE_HEADERS and parses its text line by
            // line; a message without it, or with an empty value, yields an empty list, never
            // null.
            var headers = new List<InternetMessageHeader>();
            foreach (var kv in message.Properties)
            {
                if (kv.Key == MapiPropertyTag.PR_TRANSPORT_MESSAGE_HEADERS)
                {
                    var mapiprop = kv.Value;
                    if (mapiprop == null) continue;
                    var hdrs = mapiprop.GetString();
                    if (string.IsNullOrEmpty(hdrs)) continue;

                    using var sr = new StringReader(hdrs);
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // a line that starts with white space continues the header above it
                        if (line.Length > 0 && char.IsWhiteSpace(line[0]) && headers.Count > 0)
                        {
                            // Folded lines are joined with one space, so "Subject: Hello" followed
                            // by "  world" gives Subject "Hello world"; a whitespace line before
                            // any header falls through to the colon check below.
                            headers[^1].Value += " " + line.Trim();
                            continue;
                        }
                        // Splits only at the first colon, so "Received: from a:b" keeps "from a:b"
                        // as the value. Lines with no colon or a leading colon, such as blank
                        // lines, are dropped, and repeated names like Received stay as separate
                        // entries.
                        int idx = line.IndexOf(':');
                        if (idx > 0)
                        {
                            var name = line.Substring(0, idx).Trim();
                            var value = line.Substring(idx + 1).Trim();
                            headers.Add(new InternetMessageHeader { Name = name, Value = value });
                        }
                    }
                }
            }
            return headers;
        }

        private string RtfToPlainText(string rtf)
        {
            // Null or empty input returns an empty string, as does any regex failure caught below.
            if (string.IsNullOrEmpty(rtf))
                return string.Empty;

            try
            {
                // Font and colour tables, the style sheet and {\*...} groups hold no text; \'hh is a character in hex.
                rtf = Regex.Replace(rtf, @"\{\\(\*|fonttbl|colortbl|stylesheet|info)(?:[^{}]|\{[^{}]*\})*\}", string.Empty);
                // Each \'hh escape becomes the character with that byte value, so \'e9 becomes
                // U+00E9; the group removal above handles only one level of nested braces.
                rtf = Regex.Replace(rtf, @"\\'([0-9a-fA-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
                // Next, control words with an optional signed number and one trailing space are
                // removed, along with every brace: {\rtf1\ansi Hello\par} becomes "Hello".
                string plain = Regex.Replace(rtf, @"\\[a-zA-Z]+-?[0-9]* ?|[{}]", string.Empty);

                // Trim drops the whitespace left at the ends where groups and control words were
                // removed.
                return plain.Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Releases the Graph client that the upload methods call through; SuppressFinalize skips
        /// finalization for this instance.
        /// </summary>
        public void Dispose()
        {
            _graphClient?.Dispose();
            GC.SuppressFinalize(this);
        }

        // Separate filtering for creating draft and send email Graph Exceptions
        internal static bool IsRetryable<T>(ServiceException ex)
        {
            // Status 429, 503 and 504 are retryable, and 403 only when the message names
            // applicationThrottled. The text checks below apply whatever the status, so a 400
            // whose message contains "Throttled" also counts; a null message is treated as empty.
            var code = ex.ResponseStatusCode;
            var msg = ex.Message ?? string.Empty;

            // hard throttling / transient service error
            if (code == 429 || code == 503 || code == 504)
                return true;

            // 403 can be retryable in Graph in these specific cases
            if (code == 403 && msg.Contains("applicationThrottled", StringComparison.OrdinalIgnoreCase))
                return true;

            if (msg.Contains("IncomingBytes limit", StringComparison.OrdinalIgnoreCase))
                return true;

            if (msg.Contains("TooManyRequests", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("Throttled", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("temporarily unavailable", StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        internal static TimeSpan GetRetryAfterDelay<T>(ServiceException ex, int attempt)
        {
            // A Retry-After in whole seconds is used, capped at 120. A date or unparsable value
            // falls back to 2^(attempt+1) seconds capped at 60: attempt 1 waits 4 s, attempt 4
            // waits 32 s, and attempt 5 or later waits 60 s.
            if (ex.ResponseHeaders != null &&
                ex.ResponseHeaders.TryGetValues("Retry-After", out var values) &&
                values != null)
            {
                if (int.TryParse(values.FirstOrDefault(), out var sec) && sec >= 0)
                    return TimeSpan.FromSeconds(Math.Min(120, sec));
            }

            // Exponential backoff fallback
            return TimeSpan.FromSeconds(Math.Min(60, Math.Pow(2, attempt + 1)));
        }

        /// <summary>
        /// Adds the UTF-8 byte length of s to the running total, so "é" adds 2 and "a" adds 1; null
        /// or empty strings add nothing, and the ref parameter lets the caller's total accumulate.
        /// </summary>
        private static void AddSize(string s, ref VCardSize size)
        {
            if (!string.IsNullOrEmpty(s))
            {
                // Use UTF8 byte count
                size.size += Encoding.UTF8.GetByteCount(s);
            }
        }

        /// <summary>
        /// Used by both upload loops after a ServiceException other than 412. Whole seconds are
        /// capped at 120, while a future HTTP-date is returned as the remaining time with no cap; a
        /// past date falls through, and any header or parse error is swallowed.
        /// </summary>
        internal static TimeSpan GetGraphRetryAfter(ServiceException ex, int attempt)
        {
            try
            {
                if (ex.ResponseHeaders != null &&
                    ex.ResponseHeaders.TryGetValues("Retry-After", out var values))
                {
                    var raw = values.FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        // delta seconds
                        if (int.TryParse(raw, out var sec) && sec >= 0)
                            return TimeSpan.FromSeconds(Math.Min(120, sec));

                        // absolute datetime
                        if (DateTimeOffset.TryParse(raw, out var when))
                        {
                            var delta = when - DateTimeOffset.UtcNow;
                            if (delta > TimeSpan.Zero)
                                return delta;
                        }
                    }
                }
            }
            catch { }

            // Exponential backoff fallback (+jitter)
            var rnd = new Random();
            // Fallback is 250 ms doubled per attempt, with the exponent capped at 10 and the total
            // at 30 s, plus 100–399 ms of jitter: attempt 1 gives 500 ms, attempt 6 gives 16 s,
            // and attempt 7 or later gives 30 s, each plus jitter.
            int jitterMs = rnd.Next(100, 400);
            return TimeSpan.FromMilliseconds(Math.Min(30000, Math.Pow(2, Math.Min(10, attempt)) * 250) + jitterMs);
        }

        private sealed partial class ResilientRetryHandler : DelegatingHandler
        {
            /// <summary>
            /// _maxRetries counts retries after the first send, so 3 allows up to four sends;
            /// _maxDelay only bounds a date-form Retry-After in GetDelay.
            /// </summary>
            private readonly int _maxRetries;
            private readonly TimeSpan _baseDelay;
            private readonly TimeSpan _maxDelay;

            public ResilientRetryHandler(int maxRetries, TimeSpan baseDelay, TimeSpan maxDelay)
            {
                // A negative retry count becomes 0, meaning a single send with no retries.
                _maxRetries = Math.Max(0, maxRetries);
                _baseDelay = baseDelay;
                _maxDelay = maxDelay;
            }

            protected override async Task<HttpResponseMessage> SendAsync(
                HttpRequestMessage request,
                CancellationToken cancellationToken)
            {
                // attempt counts the retries already made, and ShouldRetry, GetDelay and the catch
                // filters compare it with _maxRetries.
                int attempt = 0;

                while (true)
                {
                    HttpResponseMessage response = null;

                    try
                    {
                        // Each pass first waits while ConnectivityHelper reports offline, then
                        // sends; a response ShouldRetry rejects goes back to the caller as is,
                        // including a final 429 once retries are used up.
                        await ConnectivityHelper.WaitIfOfflineAsync(cancellationToken).ConfigureAwait(false);
                        response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

                        if (!ShouldRetry(response, attempt))
                            return response;

                        var delay = GetDelay(response, attempt);
                        // The rejected response is disposed before waiting, since only a later
                        // response is returned. The wait ends after the delay or when connectivity
                        // returns, whichever comes first, and Task.WhenAny does not throw when the
                        // delay is cancelled.
                        response.Dispose();

                        await Task.WhenAny(
                            Task.Delay(delay, cancellationToken),
                            ConnectivityHelper.WaitForNextOnlineAsync(cancellationToken)).ConfigureAwait(false);
                            attempt++;
                    }
                    catch (HttpRequestException) when (attempt < _maxRetries)
                    {
                        // Network failures are retried with GetBackoffDelay until attempt reaches
                        // _maxRetries; after that the filter is false and the HttpRequestException
                        // propagates.
                        await Task.WhenAny(
                            Task.Delay(GetBackoffDelay(attempt), cancellationToken),
                            ConnectivityHelper.WaitForNextOnlineAsync(cancellationToken)).ConfigureAwait(false);
                        attempt++;
                    }
                    catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested && attempt < _maxRetries)
                    {
                        // A TaskCanceledException while the caller's token is live is taken as a
                        // timeout and retried the same way; a caller cancellation, or no retries
                        // left, lets it propagate.
                        await Task.WhenAny(
                            Task.Delay(GetBackoffDelay(attempt), cancellationToken),
                            ConnectivityHelper.WaitForNextOnlineAsync(cancellationToken)).ConfigureAwait(false);
                        attempt++;
                    }
                }
            }

            private bool ShouldRetry(HttpResponseMessage response, int attempt)
            {
                // Once attempt reaches _maxRetries nothing is retried; otherwise only 429, 503,
                // 504 and a 403 carrying Retry-After are retried, and every other status goes back
                // to the caller.
                if (attempt >= _maxRetries) return false;

                var code = (int)response.StatusCode;

                // throttling & transient
                if (code == 429 || code == 503 || code == 504)
                    return true;

                // Graph sometimes uses 403 + Retry-After for throttling
                if (code == 403 && response.Headers.Contains("Retry-After"))
                    return true;

                return false;
            }

            private TimeSpan GetDelay(HttpResponseMessage response, int attempt)
            {
                // Honor Retry-After if present
                if (response.Headers.TryGetValues("Retry-After", out var values))
                {
                    // Whole seconds are used without the _maxDelay cap, and a future date only if
                    // it is shorter than _maxDelay; a past date, an unparsable value or a missing
                    // header falls back to GetBackoffDelay.
                    var raw = values.FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        if (int.TryParse(raw, out var sec) && sec >= 0)
                            return TimeSpan.FromSeconds(sec);

                        if (DateTimeOffset.TryParse(raw, out var when))
                        {
                            var delta = when - DateTimeOffset.UtcNow;
                            if (delta > TimeSpan.Zero && delta < _maxDelay)
                                return delta;
                        }
                    }
                }

                return GetBackoffDelay(attempt);
            }
        }
    }
}
