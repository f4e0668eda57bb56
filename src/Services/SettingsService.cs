/*
 * Every query goes through Run, which opens a fresh connection, binds the named parameters and
 * hands the command to a callback that executes or reads it. The constructor creates the folder
 * and both tables first, so every later call can assume they exist. The Task-returning methods do
 * their work synchronously and hand back finished tasks.
 */
using GarbeRen.Models;
using Microsoft.Data.Sqlite;

namespace GarbeRen.Services
{
    /// <summary>Settings (last opened PST, saved app credentials) in a SQLite file under LocalApplicationData.</summary>
    public class SettingsService : ISettingsService
    {
        private readonly string _connectionString;

        public SettingsService()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NordeLix PST to Office 365 Migration Tool");
            Directory.CreateDirectory(folder);

            // With pooling off, disposing a connection in Run really closes it rather than keeping
            // it in a pool between calls.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = Path.Combine(folder, "settings.db"),
                Pooling = false
            };
            _connectionString = builder.ToString();

            // IF NOT EXISTS makes this a no-op on later starts; Key being the primary key is what
            // lets INSERT OR REPLACE keep one row per key.
            Run("CREATE TABLE IF NOT EXISTS Settings (Key TEXT PRIMARY KEY, Value TEXT);" +
                "CREATE TABLE IF NOT EXISTS Credentials (Id INTEGER PRIMARY KEY AUTOINCREMENT, TenantId TEXT, ClientId TEXT, ClientSecret TEXT, Username TEXT);",
                command => command.ExecuteNonQuery());
        }

        /// <summary>
        /// Each (name, value) pair becomes a named parameter, e.g. ("$id", 5) binds $id to 5;
        /// connection and command are disposed when run returns, so run must finish reading before
        /// then.
        /// </summary>
        private T Run<T>(string sql, Func<SqliteCommand, T> run, params (string, object)[] args)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in args)
            {
                // A null value is bound as DBNull so it is stored as SQL NULL.
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
            return run(command);
        }

        private List<Credentials> Query(string where, params (string, object)[] args)
        {
            return Run("SELECT Id, TenantId, ClientId, ClientSecret, Username FROM Credentials " + where, ReadCredentials, args);
        }

        private static List<Credentials> ReadCredentials(SqliteCommand command)
        {
            var list = new List<Credentials>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // NULL columns come back as DBNull, which as string turns into null.
                list.Add(new Credentials
                {
                    Id = reader.GetInt32(0),
                    TenantId = reader[1] as string,
                    ClientId = reader[2] as string,
                    ClientSecret = reader[3] as string,
                    Username = reader[4] as string
                });
            }
            return list;
        }

        public Task<string?> GetLastOpenedFilePathAsync()
        {
            // ExecuteScalar yields null when no row has the key, and as string turns that into
            // null as well.
            return Task.FromResult(Run("SELECT Value FROM Settings WHERE Key = 'LastOpenedFile'", command => command.ExecuteScalar() as string));
        }

        public Task SaveLastOpenedFilePathAsync(string filePath)
        {
            if (filePath == null)
                Run("DELETE FROM Settings WHERE Key = 'LastOpenedFile'", command => command.ExecuteNonQuery());
            else
                Run("INSERT OR REPLACE INTO Settings (Key, Value) VALUES ('LastOpenedFile', $v)", command => command.ExecuteNonQuery(), ("$v", filePath));

            return Task.CompletedTask;
        }

        public Task<Credentials?> GetSavedCredentialsAsync()
        {
            // AUTOINCREMENT ids only grow, so the highest Id is the newest row; an empty table
            // gives null.
            return Task.FromResult(Query("ORDER BY Id DESC LIMIT 1").FirstOrDefault());
        }

        public Task<List<Credentials>> GetSavedCredentialsListAsync()
        {
            return Task.FromResult(Query("ORDER BY Id"));
        }

        public Task<int> SaveCredentialsAsync(Credentials c)
        {
            (string, object)[] args = { ("$t", c.TenantId), ("$c", c.ClientId), ("$s", c.ClientSecret), ("$u", c.Username), ("$id", c.Id) };
            int updated = 0;
            // An Id above zero is tried as an update first; if that touches no row, as with Id 0
            // or a row deleted meanwhile, a new row is inserted and its new Id is written back
            // into c and returned.
            if (c.Id > 0)
                updated = Run("UPDATE Credentials SET TenantId=$t, ClientId=$c, ClientSecret=$s, Username=$u WHERE Id=$id", command => command.ExecuteNonQuery(), args);

            if (updated == 0)
            {
                c.Id = Run("INSERT INTO Credentials (TenantId, ClientId, ClientSecret, Username) VALUES ($t, $c, $s, $u); SELECT last_insert_rowid();",
                    command => Convert.ToInt32(command.ExecuteScalar()), args);
            }
            return Task.FromResult(c.Id);
        }

        public Task DeleteCredentialsAsync(int id)
        {
            Run("DELETE FROM Credentials WHERE Id=$id", command => command.ExecuteNonQuery(), ("$id", id));
            return Task.CompletedTask;
        }

        public Task<(string ClientId, string TenantId, string? PfxBase64)> GetCredentialsByIdAsync(int credentialId)
        {
            var c = Query("WHERE Id=$id", ("$id", credentialId)).FirstOrDefault();
            // An unknown id gives null ClientId and TenantId; the third value is always null here.
            return Task.FromResult<(string, string, string?)>((c?.ClientId, c?.TenantId, null));
        }

        public Task<(string TenantId, string ClientId)> GetCredentialsByTenantAndClientIdAsync(string tenantId, string clientId)
        {
            var c = Query("WHERE TenantId=$t AND ClientId=$c", ("$t", tenantId), ("$c", clientId)).FirstOrDefault();
            return Task.FromResult((c?.TenantId, c?.ClientId));
        }
    }
}
