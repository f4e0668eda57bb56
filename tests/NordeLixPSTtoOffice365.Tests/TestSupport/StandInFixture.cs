// Starts the plain stand-in for Microsoft 365 (sign-in, Graph, EWS; stubs/M365StandIn) in the test process, because those
// servers can't be reached here. test.runsettings points HTTPS_PROXY/HTTP_PROXY and SSL_CERT_FILE at its proxy and CA.
using System.Net.Sockets;
using M365StandIn;
using Xunit;

namespace NordeLixPSTtoOffice365.Tests.TestSupport;

public sealed class StandInFixture : IAsyncLifetime
{
    public const string Dir = "/tmp/nordelix-tests";
    public StandIn StandIn { get; private set; }
    public Store Store => StandIn.Store;
    public string TenantId => Store.Tenant.TenantId;
    public string ClientId => Store.Tenant.ClientId;
    public string ClientSecret => Store.Tenant.ClientSecret;
    public List<TenantUser> Users => Store.Tenant.Users;
    public List<TenantGroup> Groups => Store.Tenant.Groups;

    public async Task InitializeAsync()
    {
        // Another test run holding the proxy port: wait for it rather than share its CA and store.
        for (var i = 0; ; i++)
        {
            try
            {
                StandIn = await StandIn.StartAsync(18480, Dir + "/standin-ca.pem", Dir + "/store.json", Path.Combine(AppContext.BaseDirectory, "tenant.json"));
                return;
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.AddressAlreadyInUse && i < 300) { await Task.Delay(1000); }
        }
    }

    public async Task DisposeAsync() => await StandIn.DisposeAsync();

    /// <summary>A folder of the store by its path of display names, and the items under a folder.</summary>
    public static Folder Child(Folder parent, params string[] path) =>
        path.Aggregate(parent, (f, name) => f.Children.Single(c => c.DisplayName == name));

    public static int Count(Folder f) => f.Items.Count + f.Children.Sum(Count);
}

[CollectionDefinition("StandIn")]
public class StandInCollection : ICollectionFixture<StandInFixture> { }
