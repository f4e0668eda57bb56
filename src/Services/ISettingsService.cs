using System.Collections.Generic;
using System.Threading.Tasks;
using GarbeRen.Models;

namespace GarbeRen.Services
{
    public interface ISettingsService
    {
        /// <summary>
        /// May return null, so callers must check before opening a file.
        /// </summary>
        Task<string?> GetLastOpenedFilePathAsync();
        Task SaveLastOpenedFilePathAsync(string filePath);

        /// <summary>
        /// Gets the saved credentials (if any)
        /// </summary>
        Task<Credentials?> GetSavedCredentialsAsync();

        /// <summary>
        /// Saves or updates the credentials
        /// </summary>
        Task<int> SaveCredentialsAsync(Credentials credentials);

        /// <summary>
        /// Returns a list, unlike GetSavedCredentialsAsync, which yields one nullable entry.
        /// </summary>
        Task<List<Credentials>> GetSavedCredentialsListAsync();

        /// <summary>
        /// Takes an int id, the same type SaveCredentialsAsync returns and GetCredentialsByIdAsync
        /// accepts.
        /// </summary>
        Task DeleteCredentialsAsync(int id);

        /// <summary>
        /// Gets credentials by credential ID
        /// </summary>
        Task<(string ClientId, string TenantId, string? PfxBase64)> GetCredentialsByIdAsync(int credentialId);

        /// <summary>
        /// Gets App Only credentials by Tenant ID and Client ID
        /// </summary>
        Task<(string TenantId, string ClientId)> GetCredentialsByTenantAndClientIdAsync(string tenantId, string clientId);
    }
}
