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
        private readonly RocksDb _success, _skipped, _failed;
        // Stop and Close dispose a tracker while a cancelled upload may still write to it: RocksDB must not be touched after Dispose.
        private readonly object _sync = new();
        private bool _disposed;

        public MigrationInfo MigrationInfo { get; }

        public IncrementalHelper(MigrationInfo info) : this(GetFolder(info), false, info) { }

        public IncrementalHelper(string dbFolderPath, bool isHistoryOnly = false) : this(dbFolderPath, isHistoryOnly, null) { }

        private IncrementalHelper(string dbFolderPath, bool isHistoryOnly, MigrationInfo? info)
        {
            Directory.CreateDirectory(dbFolderPath);
            var infoPath = Path.Combine(dbFolderPath, "info.json");
            if (info != null)
                File.WriteAllText(infoPath, JsonSerializer.Serialize(info));
            MigrationInfo = info ?? (File.Exists(infoPath) ? JsonSerializer.Deserialize<MigrationInfo>(File.ReadAllText(infoPath)) : null) ?? new MigrationInfo();
            RocksDb Open(string name)
            {
                var path = Path.Combine(dbFolderPath, name);
                var options = new DbOptions().SetCreateIfMissing(true);
                return isHistoryOnly ? RocksDb.OpenReadOnly(options, path, false) : RocksDb.Open(options, path);
            }
            _success = Open("success.db");
            _skipped = Open("skipped.db");
            _failed = Open("failed.db");
        }

        private static string GetFolder(MigrationInfo info)
        {
            var key = $"{info.PstFilePath}|{info.UserEmail?.ToLowerInvariant()}|{info.Prefix}";
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16];
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NordeLix PST to Office 365 Migration Tool", $"{Path.GetFileNameWithoutExtension(info.PstFilePath)}_{hash}");
        }

        private static IEnumerable<(string key, string value)> Entries(RocksDb db)
        {
            using var it = db.NewIterator();
            for (it.SeekToFirst(); it.Valid(); it.Next())
                yield return (it.StringKey(), it.StringValue());
        }

        public int GetSuccessEntryCount() => Entries(_success).Count();
        public int GetSkippedCount() => Entries(_skipped).Count();
        public int GetFailedEntryCount() => Entries(_failed).Count(e => !e.key.StartsWith(AttachmentKey));
        public int GetFailedAttachmentCount() => Entries(_failed).Count(e => e.key.StartsWith(AttachmentKey));

        /// <summary>Failed items: entry id and "F:&lt;target folder id&gt;".</summary>
        public IEnumerable<(string entryId, string payload)> EnumerateFailedEntries() =>
            Entries(_failed).Where(e => !e.key.StartsWith(AttachmentKey)).ToList();

        public bool HasMigrated(string entryId)
        {
            lock (_sync) return !_disposed && _success.Get(entryId) != null;
        }

        /// <summary>Status "S" moved, "F" failed (with the target folder id), "K"/"T" skipped because an earlier run moved it.</summary>
        public void MarkAsProcessed(string entryId, string status, string? folderId = null)
        {
            lock (_sync)
            {
                if (_disposed) return;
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
                if (!_disposed) _failed.Put($"{AttachmentKey}{messageEntryId}|{attachmentNumber}", graphMessageId ?? "");
        }

        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
            }
            _success?.Dispose();
            _skipped?.Dispose();
            _failed?.Dispose();
        }
    }
}
