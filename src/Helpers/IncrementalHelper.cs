using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarbeRen.Models;
using RocksDbSharp;

namespace GarbeRen.Helpers
{
    /// <summary>
    /// Records what one migration moved: a folder under LocalApplicationData/"NordeLix PST to Office 365 Migration Tool"
    /// holding info.json and the RocksDB databases success.db, skipped.db and failed.db.
    /// The folder is named after the PST, the mailbox and the prefix, so a later run of the same migration finds what an earlier one moved.
    /// </summary>
    public sealed class IncrementalHelper : IDisposable
    {
        private const string AttachmentKey = "A|";
        private readonly RocksDb _success;
        private readonly RocksDb _skipped;
        private readonly RocksDb _failed;
        // Stop and Close dispose a tracker while a cancelled upload may still write to it: RocksDB must not be touched after Dispose.
        private readonly object _sync = new();
        private bool _disposed;

        public MigrationInfo MigrationInfo { get; }

        public IncrementalHelper(MigrationInfo info) : this(GetFolder(info), false, info)
        {
        }

        public IncrementalHelper(string dbFolderPath, bool isHistoryOnly = false) : this(dbFolderPath, isHistoryOnly, null)
        {
        }

        private IncrementalHelper(string dbFolderPath, bool isHistoryOnly, MigrationInfo? info)
        {
            Directory.CreateDirectory(dbFolderPath);
            var infoPath = Path.Combine(dbFolderPath, "info.json");
            if (info != null)
                File.WriteAllText(infoPath, JsonSerializer.Serialize(info));

            if (info == null && File.Exists(infoPath))
                info = JsonSerializer.Deserialize<MigrationInfo>(File.ReadAllText(infoPath));
            MigrationInfo = info ?? new MigrationInfo();

            _success = OpenDatabase(dbFolderPath, "success.db", isHistoryOnly);
            _skipped = OpenDatabase(dbFolderPath, "skipped.db", isHistoryOnly);
            _failed = OpenDatabase(dbFolderPath, "failed.db", isHistoryOnly);
        }

        private static RocksDb OpenDatabase(string dbFolderPath, string name, bool isHistoryOnly)
        {
            var path = Path.Combine(dbFolderPath, name);
            var options = new DbOptions().SetCreateIfMissing(true);
            if (isHistoryOnly)
                return RocksDb.OpenReadOnly(options, path, false);

            return RocksDb.Open(options, path);
        }

        private static string GetFolder(MigrationInfo info)
        {
            var key = $"{info.PstFilePath}|{info.UserEmail?.ToLowerInvariant()}|{info.Prefix}";
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16];
            var appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NordeLix PST to Office 365 Migration Tool");
            return Path.Combine(appFolder, $"{Path.GetFileNameWithoutExtension(info.PstFilePath)}_{hash}");
        }

        private static IEnumerable<(string key, string value)> Entries(RocksDb db)
        {
            using var it = db.NewIterator();
            for (it.SeekToFirst(); it.Valid(); it.Next())
            {
                yield return (it.StringKey(), it.StringValue());
            }
        }

        public int GetSuccessEntryCount()
        {
            return Entries(_success).Count();
        }

        public int GetSkippedCount()
        {
            return Entries(_skipped).Count();
        }

        public int GetFailedEntryCount()
        {
            return Entries(_failed).Count(e => !e.key.StartsWith(AttachmentKey));
        }

        public int GetFailedAttachmentCount()
        {
            return Entries(_failed).Count(e => e.key.StartsWith(AttachmentKey));
        }

        /// <summary>Failed items: entry id and "F:&lt;target folder id&gt;".</summary>
        public IEnumerable<(string entryId, string payload)> EnumerateFailedEntries()
        {
            return Entries(_failed).Where(e => !e.key.StartsWith(AttachmentKey)).ToList();
        }

        public bool HasMigrated(string entryId)
        {
            lock (_sync)
            {
                return !_disposed && _success.Get(entryId) != null;
            }
        }

        /// <summary>
        /// On an incremental run, an item an earlier run moved is marked skipped ("K") and, if a log is given, logged with <paramref name="logMessage"/>.
        /// Returns true if the item is to be skipped.
        /// </summary>
        public bool SkipIfMigrated(bool isIncremental, string entryId, Action<string>? log = null, string? logMessage = null)
        {
            if (!isIncremental || entryId == null || !HasMigrated(entryId))
                return false;

            MarkAsProcessed(entryId, "K");
            log?.Invoke(logMessage);
            return true;
        }

        /// <summary>Status "S" moved, "F" failed (with the target folder id), "K"/"T" skipped because an earlier run moved it.</summary>
        public void MarkAsProcessed(string entryId, string status, string? folderId = null)
        {
            lock (_sync)
            {
                if (_disposed)
                    return;

                switch (status)
                {
                    case "S":
                        _success.Put(entryId, status);
                        _failed.Remove(entryId);
                        break;
                    case "F":
                        _failed.Put(entryId, $"{status}:{folderId}");
                        break;
                    default:
                        _skipped.Put(entryId, status);
                        break;
                }
            }
        }

        public void MarkAttachmentAsFailed(string messageEntryId, string graphMessageId, string attachmentNumber)
        {
            lock (_sync)
            {
                if (!_disposed)
                    _failed.Put($"{AttachmentKey}{messageEntryId}|{attachmentNumber}", graphMessageId ?? "");
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed)
                    return;

                _disposed = true;
            }
            _success?.Dispose();
            _skipped?.Dispose();
            _failed?.Dispose();
        }
    }
}
