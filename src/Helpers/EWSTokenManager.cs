/*
 * Hands out an app-only access token from a client-secret credential and reuses it until five
 * minutes before it expires. A one-slot semaphore lets only one caller check or fetch at a time,
 * so callers running at once share a single token request. ForceRefreshAsync rebuilds the
 * credential and clears the cached token, then goes through GetValidTokenAsync for a new one.
 */
using Azure.Core;
using Azure.Identity;

namespace GarbeRen.Helpers
{
    /// <summary>App-only OAuth token for EWS (client credentials), cached until shortly before it expires.</summary>
    public class EWSTokenManager : IDisposable
    {
        private readonly string _clientId;
        private readonly string _tenantId;
        private readonly string _clientSecret;
        private readonly string[] _scopes;
        private readonly SemaphoreSlim _lock = new(1, 1);
        private ClientSecretCredential _credential;
        private AccessToken _token;

        public EWSTokenManager(string clientId, string tenantId, string clientSecret, string[] scopes)
        {
            _clientId = clientId;
            _tenantId = tenantId;
            _clientSecret = clientSecret;
            _scopes = scopes;
            _credential = new ClientSecretCredential(tenantId, clientId, clientSecret);
        }

        public async Task<string> GetValidTokenAsync()
        {
            await _lock.WaitAsync();
            try
            {
                // A default AccessToken has no Token text, so the first call always fetches.
                // Otherwise, a token expiring at 10:04 is replaced when checked at 10:00, because
                // 10:05 is already past it.
                if (string.IsNullOrEmpty(_token.Token) || _token.ExpiresOn <= DateTimeOffset.UtcNow.AddMinutes(5))
                    _token = await _credential.GetTokenAsync(new TokenRequestContext(_scopes), CancellationToken.None);

                return _token.Token;
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task<string> ForceRefreshAsync()
        {
            await _lock.WaitAsync();
            try
            {
                _credential = new ClientSecretCredential(_tenantId, _clientId, _clientSecret);
                _token = default;
            }
            finally
            {
                _lock.Release();
            }
            // This runs after the semaphore is released because SemaphoreSlim is not reentrant, so
            // waiting on it while holding it would block forever.
            return await GetValidTokenAsync();
        }

        public void Dispose()
        {
            _lock.Dispose();
        }
    }
}
