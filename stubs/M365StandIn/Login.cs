// A plain stand-in for Microsoft 365 (sign-in, Graph, EWS), used because those servers can't be reached here:
// no more of Microsoft 365 than the program calls. This is the sign-in part (login.microsoftonline.com): the
// client-credentials token endpoint for the tenant's one app, and the discovery documents MSAL reads first.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace M365StandIn;

static class Login
{
    const string Authority = "https://login.microsoftonline.com/";

    public static async Task HandleAsync(HttpContext c, Store store)
    {
        var t = store.Tenant;
        var seg = c.Request.Path.Value.Trim('/').Split('/');
        var tenantOk = string.Equals(seg[0], t.TenantId, StringComparison.OrdinalIgnoreCase) || seg[0] is "common" or "organizations";
        // The real service echoes the requested tenant here; this one answers for any tenant
        // segment and always points at this tenant's configuration.
        if (c.Request.Method == "GET" && seg is [_, "discovery", "instance"])
        {
            await Json(c, 200, new JsonObject
            {
                ["tenant_discovery_endpoint"] = Authority + t.TenantId + "/v2.0/.well-known/openid-configuration",
                ["api-version"] = "1.1",
                ["metadata"] = new JsonArray(new JsonObject
                {
                    ["preferred_network"] = "login.microsoftonline.com", ["preferred_cache"] = "login.windows.net",
                    ["aliases"] = new JsonArray("login.microsoftonline.com", "login.windows.net", "login.microsoft.com", "sts.windows.net"),
                }),
            });
        }
        else if (c.Request.Method == "GET" && seg is [_, "v2.0", ".well-known", "openid-configuration"])
        {
            if (!tenantOk) { await Error(c, 400, "invalid_tenant", 90002, $"Tenant '{seg[0]}' not found."); return; }
            var b = Authority + t.TenantId;
            await Json(c, 200, new JsonObject
            {
                ["token_endpoint"] = b + "/oauth2/v2.0/token", ["authorization_endpoint"] = b + "/oauth2/v2.0/authorize",
                ["issuer"] = b + "/v2.0", ["jwks_uri"] = b + "/discovery/v2.0/keys", ["tenant_region_scope"] = "EU",
                ["token_endpoint_auth_methods_supported"] = new JsonArray("client_secret_post"),
            });
        }
        else if (c.Request.Method == "POST" && seg is [_, "oauth2", "v2.0", "token"] && c.Request.HasFormContentType)
        {
            var f = await c.Request.ReadFormAsync();
            // Only the client-credentials grant with a client secret is served; grants the real
            // endpoint also accepts, such as authorization codes or refresh tokens, get
            // unsupported_grant_type here.
            string scope = f["scope"], grant = f["grant_type"];
            if (!tenantOk) await Error(c, 400, "invalid_request", 90002, $"Tenant '{seg[0]}' not found. Check to make sure you have the correct tenant ID.");
            else if (grant != "client_credentials") await Error(c, 400, "unsupported_grant_type", 70003, "The app requested an unsupported grant type.");
            else if (!string.Equals(f["client_id"], t.ClientId, StringComparison.OrdinalIgnoreCase))
                await Error(c, 401, "invalid_client", 700016, $"Application with identifier '{f["client_id"]}' was not found in the directory.");
            else if (f["client_secret"] != t.ClientSecret)
                await Error(c, 401, "invalid_client", 7000215, "Invalid client secret provided. Ensure the secret being sent in the request is the client secret value, not the client secret ID.");
            else if (scope == null || !scope.EndsWith("/.default"))
                await Error(c, 400, "invalid_scope", 1002012, $"The provided value for scope {scope} is not valid. Client credential flows must have a scope value with /.default suffixed to the resource identifier.");
            else
                await Json(c, 200, new JsonObject
                {
                    ["token_type"] = "Bearer", ["expires_in"] = 3599, ["ext_expires_in"] = 3599,
                    ["access_token"] = store.IssueToken(scope.Split(' ')[0][..^"/.default".Length]),
                });
        }
        else c.Response.StatusCode = 404;
    }

    static Task Error(HttpContext c, int status, string error, int code, string text) => Json(c, status, new JsonObject
    {
        ["error"] = error, ["error_description"] = $"AADSTS{code}: {text}", ["error_codes"] = new JsonArray(code),
        ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ssZ"), ["trace_id"] = Guid.NewGuid().ToString(), ["correlation_id"] = Guid.NewGuid().ToString(),
    });

    public static Task Json(HttpContext c, int status, JsonNode body)
    {
        c.Response.StatusCode = status;
        c.Response.ContentType = "application/json; charset=utf-8";
        return c.Response.WriteAsync(body.ToJsonString());
    }
}
