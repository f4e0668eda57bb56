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
            _connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, "settings.db"), Pooling = false }.ToString();
            Run("CREATE TABLE IF NOT EXISTS Settings (Key TEXT PRIMARY KEY, Value TEXT);" +
                "CREATE TABLE IF NOT EXISTS Credentials (Id INTEGER PRIMARY KEY AUTOINCREMENT, TenantId TEXT, ClientId TEXT, ClientSecret TEXT, Username TEXT);", c => c.ExecuteNonQuery());
        }

        private T Run<T>(string sql, Func<SqliteCommand, T> run, params (string, object)[] args)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            return run(command);
        }

        private List<Credentials> Query(string where, params (string, object)[] args) => Run("SELECT Id, TenantId, ClientId, ClientSecret, Username FROM Credentials " + where, c =>
        {
            var list = new List<Credentials>();
            using var r = c.ExecuteReader();
            while (r.Read())
                list.Add(new Credentials { Id = r.GetInt32(0), TenantId = r[1] as string, ClientId = r[2] as string, ClientSecret = r[3] as string, Username = r[4] as string });
            return list;
        }, args);

        public Task<string?> GetLastOpenedFilePathAsync() =>
            Task.FromResult(Run("SELECT Value FROM Settings WHERE Key = 'LastOpenedFile'", c => c.ExecuteScalar() as string));

        public Task SaveLastOpenedFilePathAsync(string filePath) => Task.FromResult(filePath == null
            ? Run("DELETE FROM Settings WHERE Key = 'LastOpenedFile'", c => c.ExecuteNonQuery())
            : Run("INSERT OR REPLACE INTO Settings (Key, Value) VALUES ('LastOpenedFile', $v)", c => c.ExecuteNonQuery(), ("$v", filePath)));

        public Task<Credentials?> GetSavedCredentialsAsync() => Task.FromResult(Query("ORDER BY Id DESC LIMIT 1").FirstOrDefault());

        public Task<List<Credentials>> GetSavedCredentialsListAsync() => Task.FromResult(Query("ORDER BY Id"));

        public Task<int> SaveCredentialsAsync(Credentials c)
        {
            (string, object)[] args = { ("$t", c.TenantId), ("$c", c.ClientId), ("$s", c.ClientSecret), ("$u", c.Username), ("$id", c.Id) };
            if (c.Id <= 0 || Run("UPDATE Credentials SET TenantId=$t, ClientId=$c, ClientSecret=$s, Username=$u WHERE Id=$id", x => x.ExecuteNonQuery(), args) == 0)
                c.Id = Run("INSERT INTO Credentials (TenantId, ClientId, ClientSecret, Username) VALUES ($t, $c, $s, $u); SELECT last_insert_rowid();",
                    x => Convert.ToInt32(x.ExecuteScalar()), args);
            return Task.FromResult(c.Id);
        }

        public Task DeleteCredentialsAsync(int id) => Task.FromResult(Run("DELETE FROM Credentials WHERE Id=$id", c => c.ExecuteNonQuery(), ("$id", id)));

        public Task<(string ClientId, string TenantId, string? PfxBase64)> GetCredentialsByIdAsync(int credentialId)
        {
            var c = Query("WHERE Id=$id", ("$id", credentialId)).FirstOrDefault();
            return Task.FromResult<(string, string, string?)>((c?.ClientId, c?.TenantId, null));
        }

        public Task<(string TenantId, string ClientId)> GetCredentialsByTenantAndClientIdAsync(string tenantId, string clientId)
        {
            var c = Query("WHERE TenantId=$t AND ClientId=$c", ("$t", tenantId), ("$c", clientId)).FirstOrDefault();
            return Task.FromResult((c?.TenantId, c?.ClientId));
        }
    }
}
