// A plain stand-in for Microsoft 365 (sign-in, Graph, EWS), used because those servers can't be reached here:
// no more of Microsoft 365 than the program calls. A loopback HTTP proxy tunnels CONNECTs for the three Microsoft hosts
// to its own HTTPS listener, whose certificate is signed by a CA made at start (written as PEM for SSL_CERT_FILE).
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace M365StandIn;

/// <summary>
/// Runs one HTTPS listener on a random loopback port for all three hosts and routes each request by
/// its Host header, where the real services are separate hosts. It stops through StopAsync rather
/// than on process signals.
/// </summary>
public sealed class StandIn : IAsyncDisposable
{
    public static readonly string[] Hosts = { "login.microsoftonline.com", "graph.microsoft.com", "outlook.office365.com" };
    public Store Store { get; private set; }
    public int ProxyPort { get; private set; }
    WebApplication _app;
    TcpListener _proxy;
    int _httpsPort;

    public static async Task<StandIn> StartAsync(int proxyPort, string caPemPath, string storePath, string tenantPath)
    {
        var s = new StandIn { _proxy = new TcpListener(IPAddress.Loopback, proxyPort) };
        s._proxy.Start(); // first, so that a port in use leaves another run's CA and store alone
        s.ProxyPort = ((IPEndPoint)s._proxy.LocalEndpoint).Port;
        try
        {
            foreach (var p in new[] { caPemPath, storePath }) Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(p)));
            s.Store = new Store(Tenant.Load(tenantPath), storePath);
            var cert = MakeCertificates(caPemPath);
            var b = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
            b.Services.AddSingleton<IHostLifetime, NoSignals>(); // Ctrl+C/SIGTERM stay with the hosting process
            b.WebHost.UseKestrelCore().ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(cert)));
            s._app = b.Build();
            var graph = new Graph(s.Store);
            s._app.Run(c => s.HandleAsync(c, graph));
            await s._app.StartAsync();
            s._httpsPort = new Uri(s._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First()).Port;
        }
        catch { await s.StopAsync(); throw; }
        _ = s.AcceptLoop();
        return s;
    }

    static X509Certificate2 MakeCertificates(string caPemPath)
    {
        var now = DateTimeOffset.UtcNow;
        using var caKey = RSA.Create(2048);
        var caReq = new CertificateRequest("CN=M365 Stand-in Local CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caReq.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caReq.PublicKey, false));
        // A new CA key and certificate are made at every start, so a client has to load the
        // freshly written PEM again after each restart. The real hosts present publicly trusted
        // certificates.
        using var ca = caReq.CreateSelfSigned(now.AddDays(-1), now.AddYears(1));
        File.WriteAllText(caPemPath, ca.ExportCertificatePem() + "\n");

        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=" + Hosts[1], key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var h in Hosts) san.AddDnsName(h);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        using var leaf = req.Create(ca, now.AddDays(-1), now.AddDays(300), RandomNumberGenerator.GetBytes(12));
        using var withKey = leaf.CopyWithPrivateKey(key);
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    }

    // ---- the proxy: CONNECT host:443 for the three hosts only ----
    async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient c;
            try { c = await _proxy.AcceptTcpClientAsync(); } catch { return; }
            _ = Tunnel(c);
        }
    }

    async Task Tunnel(TcpClient client)
    {
        using (client)
        {
            try
            {
                var ns = client.GetStream();
                var head = new StringBuilder();
                var one = new byte[1];
                while (!head.ToString().EndsWith("\r\n\r\n") && head.Length < 16384 && await ns.ReadAsync(one) == 1) head.Append((char)one[0]);
                var first = head.ToString().Split("\r\n")[0].Split(' ');
                var target = first.Length > 1 ? first[1].Split(':') : new[] { "" };
                if (first[0] != "CONNECT" || target.Length != 2 || target[1] != "443" || !Hosts.Contains(target[0].ToLowerInvariant()))
                {
                    await ns.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                    return;
                }
                using var up = new TcpClient();
                await up.ConnectAsync(IPAddress.Loopback, _httpsPort);
                await ns.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
                var us = up.GetStream();
                await Task.WhenAny(ns.CopyToAsync(us), us.CopyToAsync(ns));
            }
            catch { }
        }
    }

    // ---- HTTPS: routed by host ----
    async Task HandleAsync(HttpContext c, Graph graph)
    {
        var host = c.Request.Host.Host.ToLowerInvariant();
        if (host == Hosts[0]) await Login.HandleAsync(c, Store);
        else if (host == Hosts[2] && c.Request.Path.Equals("/EWS/Exchange.asmx", StringComparison.OrdinalIgnoreCase))
        {
            if (!Store.Authenticate(c.Request.Headers.Authorization)) { c.Response.StatusCode = 401; c.Response.Headers.WWWAuthenticate = "Bearer"; }
            else await EwsEndpoint.HandleAsync(c, Store);
        }
        else if (host == Hosts[1]) await graph.HandleAsync(c);
        else c.Response.StatusCode = 404;
    }

    class NoSignals : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken t) => Task.CompletedTask;
        public Task StopAsync(CancellationToken t) => Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        _proxy?.Stop();
        if (_app != null) { await _app.StopAsync(); await _app.DisposeAsync(); _app = null; }
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}

public static class Program
{
    public static async Task Main(string[] args)
    {
        string Arg(string name, string def) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : def; }
        var tenant = Arg("--tenant", Path.Combine(AppContext.BaseDirectory, "tenant.json"));
        if (!File.Exists(tenant)) tenant = Path.Combine(Directory.GetCurrentDirectory(), "tenant.json");
        await using var s = await StandIn.StartAsync(int.Parse(Arg("--port", "18480")), Arg("--ca", "ca.pem"), Arg("--store", "store.json"), tenant);
        Console.WriteLine($"M365 stand-in: proxy http://127.0.0.1:{s.ProxyPort} (CONNECT to {string.Join(", ", StandIn.Hosts)}), CA {Path.GetFullPath(Arg("--ca", "ca.pem"))}, store {Path.GetFullPath(Arg("--store", "store.json"))}, tenant {Path.GetFullPath(tenant)}");
        Console.WriteLine("Run the program with HTTPS_PROXY and HTTP_PROXY set to the proxy and SSL_CERT_FILE to the CA. Ctrl+C stops.");
        var stop = new TaskCompletionSource();
        using var sigInt = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGINT, e => { e.Cancel = true; stop.TrySetResult(); });
        using var sigTerm = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, e => { e.Cancel = true; stop.TrySetResult(); });
        await stop.Task;
    }
}
