// A plain stand-in for Microsoft 365 (sign-in, Graph, EWS), used because those servers can't be reached here:
// no more of Microsoft 365 than the program calls. This is the Graph v1.0 part: users, groups by mail, mail folders,
// messages, attachments (small and upload sessions), contacts and their attachments, and $batch.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;

namespace M365StandIn;

class Graph
{
    const string Base = "https://graph.microsoft.com/v1.0";
    readonly Store _store;
    readonly Dictionary<string, Session> _sessions = new();
    public Graph(Store store) => _store = store;

    class Session { public Item Item; public string Name, ContentType; public bool IsInline; public byte[] Data; public long Next; public DateTime Expires; }

    record R(int Status, JsonNode Body, string Location = null);

    public async Task HandleAsync(HttpContext c)
    {
        var path = c.Request.Path.Value;
        R r;
        // Any path outside /v1.0/ gets 404 here, including the beta endpoint the real service also
        // serves.
        if (!path.StartsWith("/v1.0/")) r = Err(404, "BadRequest", "Invalid version.");
        else if (!_store.Authenticate(c.Request.Headers.Authorization)) r = Err(401, "InvalidAuthenticationToken", "Access token is empty or was not issued for this tenant.");
        else if (path.StartsWith("/v1.0/uploadSessions/")) r = await Upload(c, path[21..]);
        else
        {
            JsonNode body = null;
            if (c.Request.ContentLength > 0 || c.Request.Headers.TransferEncoding.Count > 0)
            {
                using var ms = new MemoryStream();
                await c.Request.Body.CopyToAsync(ms);
                if (ms.Length > 0) try { body = Parse(ms.ToArray()); } catch (JsonException) { body = null; }
            }
            var query = c.Request.Query.ToDictionary(q => q.Key, q => q.Value.ToString());
            r = path == "/v1.0/$batch" && c.Request.Method == "POST" ? Batch(body) : Route(c.Request.Method, path[6..], query, body);
        }
        c.Response.StatusCode = r.Status;
        if (r.Location != null) c.Response.Headers.Location = r.Location;
        if (r.Body != null) { c.Response.ContentType = "application/json; charset=utf-8"; await c.Response.WriteAsync(r.Body.ToJsonString()); }
    }

    // Graph bodies may repeat a key (Kiota writes "@odata.type" twice): read with JsonDocument, last one wins.
    // Property names are matched case-insensitively, as Graph does (the SDK sends "AttachmentItem").
    static JsonNode Parse(byte[] utf8) { using var d = JsonDocument.Parse(utf8); return Node(d.RootElement); }
    static JsonNode Node(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object: var o = new JsonObject(new JsonNodeOptions { PropertyNameCaseInsensitive = true }); foreach (var p in e.EnumerateObject()) o[p.Name] = Node(p.Value); return o;
            case JsonValueKind.Array: return new JsonArray(e.EnumerateArray().Select(Node).ToArray());
            case JsonValueKind.Null: return null;
            default: return JsonValue.Create(e.Clone());
        }
    }

    static R Err(int status, string code, string message) => new(status, new JsonObject
    {
        ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["innerError"] = new JsonObject { ["date"] = DateTime.UtcNow.ToString("s"), ["request-id"] = Guid.NewGuid().ToString() } },
    });
    static R NotFound() => Err(404, "ErrorItemNotFound", "The specified object was not found in the store.");

    R Batch(JsonNode body)
    {
        if (body?["requests"] is not JsonArray reqs) return Err(400, "BadRequest", "Invalid batch payload format.");
        if (reqs.Count > 20) return Err(400, "BadRequest", "Number of batch requests exceeds the limit of 20.");
        var responses = new JsonArray();
        // Requests run one by one in array order and dependsOn is ignored, while the real service
        // may run them in any order unless dependsOn links them.
        foreach (var q in reqs)
        {
            var url = (string)q["url"];
            var i = url.IndexOf('?');
            var query = (i < 0 ? "" : url[(i + 1)..]).Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2)).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? p[1] : "");
            var auth = (q["headers"] as JsonObject)?.FirstOrDefault(h => h.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase)).Value;
            var r = auth != null && !_store.Authenticate((string)auth) ? Err(401, "InvalidAuthenticationToken", "Access token validation failure.")
                : Route(((string)q["method"]).ToUpperInvariant(), (i < 0 ? url : url[..i]).TrimStart('/'), query, q["body"]?.DeepClone());
            var resp = new JsonObject { ["id"] = (string)q["id"], ["status"] = r.Status, ["headers"] = new JsonObject { ["Content-Type"] = "application/json" } };
            if (r.Body != null) resp["body"] = r.Body;
            responses.Add(resp);
        }
        return new R(200, new JsonObject { ["responses"] = responses });
    }

    // path: decoded, relative to /v1.0 without the leading slash
    R Route(string method, string path, Dictionary<string, string> query, JsonNode body)
    {
        var s = path.Split('/').Select(Uri.UnescapeDataString).ToArray();
        // Of the query only $filter is read; $select, $top, $expand and the like are ignored
        // rather than applied as the real service does.
        query.TryGetValue("$filter", out var filter);
        if (s is ["groups"] && method == "GET")
        {
            var m = filter == null ? null : Regex.Match(filter, @"^mail eq '(.*)'$");
            if (m is { Success: false }) return Err(400, "Request_UnsupportedQuery", "Unsupported query.");
            var list = _store.Tenant.Groups.Where(g => m == null || g.Mail.Equals(m.Groups[1].Value.Replace("''", "'"), StringComparison.OrdinalIgnoreCase));
            return List(list.Select(g => new JsonObject { ["id"] = Id(g.Mail), ["mail"] = g.Mail, ["displayName"] = g.DisplayName }));
        }
        if (s.Length < 2 || s[0] != "users") return Err(400, "BadRequest", "Resource not found for the segment '" + s[0] + "'.");
        // Ids of users and groups are an MD5 of the lower-cased mail shaped as a GUID, not
        // directory-assigned object ids; a user can be addressed here by either the mail or that
        // id.
        var user = _store.Tenant.Users.FirstOrDefault(u => u.Mail.Equals(s[1], StringComparison.OrdinalIgnoreCase) || Id(u.Mail) == s[1]);
        if (user == null) return Err(404, "Request_ResourceNotFound", $"Resource '{s[1]}' does not exist or one of its queried reference-property objects are not present.");
        if (s.Length == 2)
            return method == "GET" ? new R(200, new JsonObject { ["id"] = Id(user.Mail), ["displayName"] = user.DisplayName, ["mail"] = user.Mail, ["userPrincipalName"] = user.Mail })
                : Err(405, "Request_BadRequest", "Method not allowed.");
        var mbx = _store.FindMailbox(user.Mail);
        var rest = s[2..];
        switch (rest)
        {
            case ["mailFolders"]: return Folders(method, mbx.Root, filter, body);
            // Folders can't be renamed or deleted here, since any method but GET gets 405, unlike
            // the real service.
            case ["mailFolders", var id]: { var f = _store.GetFolder(id, mbx); return f == null ? NotFound() : method == "GET" ? new R(200, FolderJson(f)) : Err(405, "ErrorInvalidRequest", "Method not allowed."); }
            case ["mailFolders", var id, "childFolders"]: { var f = _store.GetFolder(id, mbx); return f == null ? NotFound() : Folders(method, f, filter, body); }
            case ["mailFolders", var id, "messages"] when method == "POST":
            { var f = _store.GetFolder(id, mbx); return f == null ? NotFound() : body is not JsonObject o ? Err(400, "ErrorInvalidRequest", "Empty body.") : new R(201, MessageJson(f, _store.AddItem(f, ToMessage(o)))); }
            case ["contacts"] when method == "POST":
            { var f = _store.GetFolder("contacts", mbx); return body is not JsonObject o ? Err(400, "ErrorInvalidRequest", "Empty body.") : new R(201, ContactJson(f, _store.AddItem(f, ToContact(o)))); }
            case ["messages" or "contacts", var id, ..]:
            {
                var (f, item) = _store.GetItem(id);
                if (item == null || f.Mailbox != mbx || (item.ItemClass.StartsWith("IPM.Contact") != (rest[0] == "contacts"))) return NotFound();
                if (rest.Length == 2 && method == "GET") return new R(200, rest[0] == "contacts" ? ContactJson(f, item) : MessageJson(f, item));
                if (rest is [_, _, "attachments"] && method == "POST")
                {
                    if (body is not JsonObject o || (string)o["contentBytes"] == null) return Err(400, "ErrorInvalidRequest", "The attachment has no content.");
                    var bytes = Convert.FromBase64String((string)o["contentBytes"]);
                    var a = _store.AddAttachment(item, new Attachment { Name = (string)o["name"], ContentType = (string)o["contentType"], IsInline = (bool?)o["isInline"] ?? false, Size = bytes.Length, ContentBase64 = (string)o["contentBytes"] });
                    return new R(201, AttachmentJson(a));
                }
                if (rest is [_, _, "attachments"] && method == "GET") return List(item.Attachments.ToList().Select(AttachmentJson));
                if (rest is ["messages", _, "attachments", "createUploadSession"] && method == "POST")
                {
                    var ai = body?["attachmentItem"];
                    var size = (long?)ai?["size"] ?? -1;
                    if (ai == null || size < 0 || (string)ai["name"] == null) return Err(400, "ErrorInvalidRequest", "attachmentItem with name and size is required.");
                    var ses = new Session { Item = item, Name = (string)ai["name"], ContentType = (string)ai["contentType"], IsInline = (bool?)ai["isInline"] ?? false, Data = new byte[size], Expires = DateTime.UtcNow.AddHours(1) };
                    var sid = Guid.NewGuid().ToString("N");
                    lock (_sessions) _sessions[sid] = ses;
                    var j = SessionJson(ses);
                    j["uploadUrl"] = Base + "/uploadSessions/" + sid;
                    return new R(201, j);
                }
                // Updating or deleting a message or contact, which the real service allows, gets
                // 405 here.
                return Err(405, "ErrorInvalidRequest", "Method not allowed.");
            }
        }
        return Err(400, "BadRequest", $"Resource not found for the segment '{rest[0]}'.");
    }

    R Folders(string method, Folder parent, string filter, JsonNode body)
    {
        if (method == "GET")
        {
            // Only an exact displayName eq filter is accepted, compared case-insensitively; any
            // other filter gets 400 here, where the real service accepts many more expressions.
            var m = filter == null ? null : Regex.Match(filter, @"^displayName eq '(.*)'$");
            if (m is { Success: false }) return Err(400, "ErrorInvalidUrlQueryFilter", "The filter expression is not supported.");
            var name = m?.Groups[1].Value.Replace("''", "'");
            return List(_store.Children(parent).Where(f => name == null || f.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(FolderJson));
        }
        var dn = (string)body?["displayName"];
        if (method != "POST" || string.IsNullOrWhiteSpace(dn)) return Err(400, "ErrorInvalidRequest", "A folder display name is required.");
        var f = _store.CreateFolder(parent, dn, "IPF.Note");
        return f == null ? Err(409, "ErrorFolderExists", "A folder with the specified name already exists.") : new R(201, FolderJson(f));
    }

    async Task<R> Upload(HttpContext c, string sid)
    {
        Session s;
        lock (_sessions) _sessions.TryGetValue(sid, out s);
        if (s == null || s.Expires < DateTime.UtcNow) return Err(404, "ErrorItemNotFound", "The upload session was not found or has expired.");
        if (c.Request.Method == "GET") return new R(200, SessionJson(s));
        if (c.Request.Method == "DELETE") { lock (_sessions) _sessions.Remove(sid); return new R(204, null); }
        var m = Regex.Match(c.Request.Headers.ContentRange.ToString(), @"^bytes (\d+)-(\d+)/(\d+)$");
        if (c.Request.Method != "PUT" || !m.Success) return Err(400, "InvalidRequest", "A Content-Range header is required.");
        long from = long.Parse(m.Groups[1].Value), to = long.Parse(m.Groups[2].Value);
        if (long.Parse(m.Groups[3].Value) != s.Data.Length || from != s.Next || to < from || to >= s.Data.Length)
            return Err(416, "InvalidRange", $"The uploaded fragment does not start at the expected range {s.Next}-.");
        using var ms = new MemoryStream();
        await c.Request.Body.CopyToAsync(ms);
        if (ms.Length != to - from + 1) return Err(400, "InvalidRequest", "The Content-Range does not match the body length.");
        ms.ToArray().CopyTo(s.Data, from);
        s.Next = to + 1;
        if (s.Next < s.Data.Length) return new R(200, SessionJson(s));
        lock (_sessions) _sessions.Remove(sid);
        var a = _store.AddAttachment(s.Item, new Attachment { Name = s.Name, ContentType = s.ContentType, IsInline = s.IsInline, Size = s.Data.Length, ContentBase64 = Convert.ToBase64String(s.Data) });
        var mbx = _store.GetItem(s.Item.Id).Folder.Mailbox.Address;
        return new R(201, null, $"{Base}/users('{mbx}')/messages('{s.Item.Id}')/attachments('{a.Id}')");
    }

    // ---- JSON <-> store ----
    static string Id(string mail) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(mail.ToLowerInvariant()))).ToString();
    static R List(IEnumerable<JsonNode> items) => new(200, new JsonObject { ["value"] = new JsonArray(items.ToArray()) });
    static JsonObject SessionJson(Session s) => new() { ["expirationDateTime"] = s.Expires.ToString("o"), ["nextExpectedRanges"] = new JsonArray($"{s.Next}-") };

    JsonNode FolderJson(Folder f) => new JsonObject
    {
        ["id"] = f.Id, ["displayName"] = f.DisplayName, ["parentFolderId"] = f.Parent?.Id, ["childFolderCount"] = _store.Children(f).Count,
        ["totalItemCount"] = f.Items.Count,
    };

    static JsonNode AttachmentJson(Attachment a) => new JsonObject
    {
        ["@odata.type"] = "#microsoft.graph.fileAttachment", ["id"] = a.Id, ["name"] = a.Name, ["contentType"] = a.ContentType,
        ["size"] = a.Size, ["isInline"] = a.IsInline, ["contentBytes"] = a.ContentBase64,
    };

    static JsonObject Rest(JsonObject o, params string[] known)
    {
        var x = new JsonObject();
        foreach (var p in o.Where(p => !known.Contains(p.Key) && p.Key != "@odata.type")) x[p.Key] = p.Value?.DeepClone();
        return x;
    }

    static List<string> Addresses(JsonNode n) => (n as JsonArray)?.Select(r => (string)(r?["emailAddress"]?["address"] ?? r?["address"])).Where(a => a != null).ToList() ?? new();
    static List<string> Strings(JsonNode n) => (n as JsonArray)?.Select(v => (string)v).ToList() ?? new();
    static DateTime? Date(JsonNode n) => n == null ? null : DateTime.Parse((string)n, null, System.Globalization.DateTimeStyles.AdjustToUniversal);

    static Item ToMessage(JsonObject o)
    {
        var props = (o["singleValueExtendedProperties"] as JsonArray)?.ToDictionary(p => (string)p["id"], p => p["value"]) ?? new();
        var it = new Item
        {
            Subject = (string)o["subject"], Body = (string)o["body"]?["content"], BodyType = (string)o["body"]?["contentType"] ?? "text",
            From = Addresses(new JsonArray(o["from"]?.DeepClone())).FirstOrDefault(), To = Addresses(o["toRecipients"]), Cc = Addresses(o["ccRecipients"]),
            Bcc = Addresses(o["bccRecipients"]), IsRead = (bool?)o["isRead"] ?? false, Importance = (string)o["importance"], Categories = Strings(o["categories"]),
            Received = Date(o["receivedDateTime"] ?? props.GetValueOrDefault("SystemTime 0x0E06")), Sent = Date(o["sentDateTime"] ?? props.GetValueOrDefault("SystemTime 0x0039")),
        };
        foreach (var p in Rest(o, "subject", "body", "from", "toRecipients", "ccRecipients", "bccRecipients", "isRead", "importance", "categories", "attachments")) it.Extra[p.Key] = p.Value?.DeepClone();
        foreach (var a in (o["attachments"] as JsonArray ?? new()).OfType<JsonObject>())
            it.Attachments.Add(new Attachment { Name = (string)a["name"], ContentType = (string)a["contentType"], ContentBase64 = (string)a["contentBytes"], IsInline = (bool?)a["isInline"] ?? false, Size = Convert.FromBase64String((string)a["contentBytes"] ?? "").Length });
        return it;
    }

    /// <summary>
    /// bccRecipients, importance and categories that ToMessage stored are left out, though the real
    /// message resource returns them; changeKey is the id itself and never changes, while the real
    /// one changes with each edit.
    /// </summary>
    static JsonNode MessageJson(Folder f, Item i) => new JsonObject
    {
        ["id"] = i.Id, ["changeKey"] = i.Id, ["parentFolderId"] = f.Id, ["subject"] = i.Subject, ["body"] = new JsonObject { ["contentType"] = i.BodyType, ["content"] = i.Body },
        ["from"] = i.From == null ? null : Recipient(i.From), ["toRecipients"] = new JsonArray(i.To.Select(Recipient).ToArray()), ["ccRecipients"] = new JsonArray(i.Cc.Select(Recipient).ToArray()),
        ["isRead"] = i.IsRead, ["hasAttachments"] = i.Attachments.Count > 0, ["createdDateTime"] = i.Created.ToString("o"),
        ["receivedDateTime"] = i.Received?.ToString("o"), ["sentDateTime"] = i.Sent?.ToString("o"),
    };
    static JsonNode Recipient(string a) => new JsonObject { ["emailAddress"] = new JsonObject { ["address"] = a } };

    static Item ToContact(JsonObject o)
    {
        var it = new Item
        {
            ItemClass = "IPM.Contact", GivenName = (string)o["givenName"], Surname = (string)o["surname"], DisplayName = (string)o["displayName"],
            CompanyName = (string)o["companyName"], JobTitle = (string)o["jobTitle"], EmailAddresses = Addresses(o["emailAddresses"]), Categories = Strings(o["categories"]),
        };
        it.Subject = it.DisplayName;
        it.Body = (string)o["personalNotes"];
        foreach (var (k, name) in new[] { ("businessPhones", "BusinessPhone"), ("homePhones", "HomePhone") })
            if (Strings(o[k]).FirstOrDefault(p => !string.IsNullOrEmpty(p)) is { } ph) it.Phones[name] = ph;
        if (!string.IsNullOrEmpty((string)o["mobilePhone"])) it.Phones["MobilePhone"] = (string)o["mobilePhone"];
        foreach (var p in Rest(o, "givenName", "surname", "displayName", "companyName", "jobTitle", "emailAddresses", "categories", "personalNotes", "businessPhones", "homePhones", "mobilePhone"))
            it.Extra[p.Key] = p.Value?.DeepClone();
        return it;
    }

    /// <summary>
    /// Phones, personal notes and categories that ToContact stored are not returned, where the real
    /// contact resource has them; Extra only adds keys not already set above.
    /// </summary>
    static JsonNode ContactJson(Folder f, Item i)
    {
        var o = new JsonObject
        {
            ["id"] = i.Id, ["changeKey"] = i.Id, ["parentFolderId"] = f.Id, ["displayName"] = i.DisplayName, ["givenName"] = i.GivenName, ["surname"] = i.Surname,
            ["companyName"] = i.CompanyName, ["jobTitle"] = i.JobTitle, ["emailAddresses"] = new JsonArray(i.EmailAddresses.Select(a => (JsonNode)new JsonObject { ["address"] = a }).ToArray()),
        };
        foreach (var p in i.Extra) o[p.Key] ??= p.Value?.DeepClone();
        return o;
    }
}
