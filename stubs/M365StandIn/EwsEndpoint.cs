// A plain stand-in for Microsoft 365 (sign-in, Graph, EWS), used because those servers can't be reached here.
// This is its EWS side (POST https://outlook.office365.com/EWS/Exchange.asmx): the SOAP operations that the EWS client stand-in
// (stubs/Microsoft.Exchange.WebServices) sends — GetFolder, FindFolder, CreateFolder, CreateItem, ResolveNames — for the
// impersonated mailbox, answered from and kept in the Store. Errors come back as EWS does: a ResponseMessage with ResponseCode.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;

namespace M365StandIn;

/// <summary>
/// Takes the impersonated mailbox from ConnectingSID and builds one ResponseMessage per requested
/// id, folder or item, and each one fails on its own through Msg. Unlike Exchange Online, it serves
/// only five operations and answers any other with a SOAP fault.
/// </summary>
public static class EwsEndpoint
{
    static readonly XNamespace S = "http://schemas.xmlsoap.org/soap/envelope/", T = "http://schemas.microsoft.com/exchange/services/2006/types",
        M = "http://schemas.microsoft.com/exchange/services/2006/messages", E = "http://schemas.microsoft.com/exchange/services/2006/errors";

    static XElement X(string name, params object[] content) => new(T + name, content);
    static XElement Mx(string name, params object[] content) => new(M + name, content);
    sealed class EwsError(string code, string message) : Exception(message) { public string Code { get; } = code; }
    static EwsError NotFound() => new("ErrorFolderNotFound", "The specified folder could not be found in the store.");
    static EwsError NoMailbox() => new("ErrorNonExistentMailbox", "The SMTP address has no mailbox associated with it.");

    public static async Task HandleAsync(HttpContext ctx, Store store)
    {
        if (!store.Authenticate(ctx.Request.Headers.Authorization)) { ctx.Response.StatusCode = 401; ctx.Response.Headers.WWWAuthenticate = "Bearer"; return; }
        XDocument doc;
        try { doc = await XDocument.LoadAsync(ctx.Request.Body, LoadOptions.None, ctx.RequestAborted); }
        catch (System.Xml.XmlException e) { await Fault(ctx, "ErrorSchemaValidation", e.Message); return; }
        var op = doc.Root?.Element(S + "Body")?.Elements().FirstOrDefault();
        // Whatever child ConnectingSID holds, a SID or PrincipalName included, its text is matched
        // only against mailbox addresses, whereas Exchange resolves each kind in its own way.
        var sid = doc.Root?.Element(S + "Header")?.Element(T + "ExchangeImpersonation")?.Element(T + "ConnectingSID")?.Elements().FirstOrDefault()?.Value;
        if (op == null) { await Fault(ctx, "ErrorInvalidRequest", "The request is invalid."); return; }
        if (string.IsNullOrEmpty(sid)) { await Fault(ctx, "ErrorInvalidExchangeImpersonationHeaderData", "ExchangeImpersonation SOAP header must be present for this type of OAuth token."); return; }
        var me = store.FindMailbox(sid);
        if (me == null) { await Fault(ctx, "ErrorNonExistentMailbox", NoMailbox().Message); return; }

        var name = op.Name.LocalName;
        IEnumerable<XElement> msgs = name switch
        {
            "GetFolder" => op.Element(M + "FolderIds").Elements().Select(id => Msg(name, () => Mx("Folders", FolderXml(Resolve(store, me, id), Wanted(op))))),
            "FindFolder" => op.Element(M + "ParentFolderIds").Elements().Select(id => Msg(name, () => FindFolder(store, Resolve(store, me, id), op))),
            "CreateFolder" => op.Element(M + "Folders").Elements().Select(f => Msg(name, () =>
            {
                var nf = store.CreateFolder(Resolve(store, me, op.Element(M + "ParentFolderId")?.Elements().FirstOrDefault()), (string)f.Element(T + "DisplayName"), (string)f.Element(T + "FolderClass"))
                    ?? throw new EwsError("ErrorFolderExists", "A folder with the specified name already exists.");
                // The FolderId written here has no ChangeKey attribute, while Exchange returns one
                // with every FolderId and ItemId.
                return Mx("Folders", X(f.Name.LocalName, X("FolderId", new XAttribute("Id", nf.Id))));
            })),
            "CreateItem" => op.Element(M + "Items").Elements().Select(x => Msg(name, () =>
            {
                // A missing SavedItemFolderId gives ErrorInvalidRequest here, whereas Exchange
                // saves to a default folder such as Drafts. MessageDisposition and
                // SendMeetingInvitations are not read, so nothing is ever sent.
                var it = store.AddItem(Resolve(store, me, op.Element(M + "SavedItemFolderId")?.Elements().FirstOrDefault()), ToItem(x));
                return Mx("Items", X(x.Name.LocalName, X("ItemId", new XAttribute("Id", it.Id))));
            })),
            "ResolveNames" => new[] { Msg(name, () => ResolveNames(store, (string)op.Element(M + "UnresolvedEntry"))) },
            _ => null,
        };
        if (msgs == null) { await Fault(ctx, "ErrorInvalidRequest", $"The operation '{name}' is not served by this stand-in."); return; }
        await Write(ctx, Mx(name + "Response", Mx("ResponseMessages", msgs.ToList())));
    }

    static XElement Msg(string op, Func<object> body)
    {
        try { return Mx(op + "ResponseMessage", new XAttribute("ResponseClass", "Success"), Mx("ResponseCode", "NoError"), body()); }
        catch (EwsError e)
        {
            return Mx(op + "ResponseMessage", new XAttribute("ResponseClass", "Error"), Mx("MessageText", e.Message),
                Mx("ResponseCode", e.Code), Mx("DescriptiveLinkKey", 0));
        }
    }

    static Task Write(HttpContext ctx, XElement body)
    {
        ctx.Response.ContentType = "text/xml; charset=utf-8";
        return ctx.Response.WriteAsync(new XElement(S + "Envelope", new XAttribute(XNamespace.Xmlns + "s", S), new XAttribute(XNamespace.Xmlns + "m", M),
            new XAttribute(XNamespace.Xmlns + "t", T), new XElement(S + "Body", body)).ToString(SaveOptions.DisableFormatting));
    }

    static Task Fault(HttpContext ctx, string code, string text)
    {
        ctx.Response.StatusCode = 500;
        return Write(ctx, new XElement(S + "Fault", new XElement("faultcode", "s:Client"), new XElement("faultstring", text),
            new XElement("detail", new XElement(E + "ResponseCode", code), new XElement(E + "Message", text))));
    }

    // FolderId by id, or DistinguishedFolderId in the impersonated mailbox (or the <t:Mailbox> it names). An archive-less mailbox has no archive folders.
    static Folder Resolve(Store store, Mailbox me, XElement id)
    {
        if (id == null) throw new EwsError("ErrorInvalidRequest", "The request is missing a folder id.");
        if (id.Name == T + "FolderId") return store.GetFolder((string)id.Attribute("Id")) ?? throw NotFound();
        var wk = (string)id.Attribute("Id") ?? "";
        var addr = (string)id.Element(T + "Mailbox")?.Element(T + "EmailAddress") ?? me.Address;
        var archive = wk.StartsWith("archive", StringComparison.OrdinalIgnoreCase);
        var mbx = store.FindMailbox(addr, archive) ?? throw (archive && store.FindMailbox(addr) != null ? NotFound() : NoMailbox());
        return store.GetFolder(wk, mbx) ?? throw NotFound();
    }

    static Func<string, bool> Wanted(XElement op)
    {
        var shape = op.Element(M + "FolderShape");
        var extra = shape?.Descendants(T + "FieldURI").Select(f => (string)f.Attribute("FieldURI")).ToHashSet() ?? new();
        // Any BaseShape other than IdOnly returns every field FolderXml writes, whereas Exchange's
        // Default and AllProperties shapes also return counts such as TotalCount and
        // ChildFolderCount.
        return (string)shape?.Element(T + "BaseShape") == "IdOnly" ? f => extra.Contains("folder:" + f) : _ => true;
    }

    /// <summary>
    /// Every folder is written as t:Folder, whereas Exchange uses CalendarFolder, ContactsFolder or
    /// TasksFolder for those folder classes.
    /// </summary>
    static XElement FolderXml(Folder f, Func<string, bool> want) => X("Folder", X("FolderId", new XAttribute("Id", f.Id)),
        want("ParentFolderId") && f.Parent != null ? X("ParentFolderId", new XAttribute("Id", f.Parent.Id)) : null,
        want("FolderClass") && f.FolderClass != null ? X("FolderClass", f.FolderClass) : null,
        want("DisplayName") ? X("DisplayName", f.DisplayName) : null);

    static XElement FindFolder(Store store, Folder parent, XElement op)
    {
        IEnumerable<Folder> Walk(Folder p, bool deep) => store.Children(p).SelectMany(c => deep ? Walk(c, true).Prepend(c) : new[] { c });
        var list = Walk(parent, (string)op.Attribute("Traversal") == "Deep").ToList();
        var view = op.Element(M + "IndexedPageFolderView");
        int offset = (int?)view?.Attribute("Offset") ?? 0, max = (int?)view?.Attribute("MaxEntriesReturned") ?? int.MaxValue;
        var page = list.Skip(offset).Take(max).ToList();
        return Mx("RootFolder", new XAttribute("IndexedPagingOffset", offset + page.Count), new XAttribute("TotalItemsInView", list.Count),
            new XAttribute("IncludesLastItemInRange", offset + page.Count >= list.Count), X("Folders", page.Select(f => FolderXml(f, _ => true))));
    }

    static XElement ResolveNames(Store store, string entry)
    {
        entry = Regex.Replace(entry ?? "", "^smtp:", "", RegexOptions.IgnoreCase);
        var hits = store.Mailboxes.Where(m => m.Kind != "Archive" && (string.Equals(m.Address, entry, StringComparison.OrdinalIgnoreCase) || string.Equals(m.DisplayName, entry, StringComparison.OrdinalIgnoreCase))).ToList();
        // Only exact, case-insensitive matches on address or display name count, and several hits
        // still come back as Success. Exchange also resolves partial names and reports several
        // hits as a Warning with ErrorNameResolutionMultipleResults.
        if (hits.Count == 0) throw new EwsError("ErrorNameResolutionNoResults", "No results were found.");
        return Mx("ResolutionSet", new XAttribute("TotalItemsInView", hits.Count), new XAttribute("IncludesLastItemInRange", true),
            hits.Select(m => X("Resolution", X("Mailbox", X("Name", m.DisplayName), X("EmailAddress", m.Address)))));
    }

    static readonly HashSet<string> Known = new() { "ItemClass", "Subject", "Body", "Importance", "From", "ToRecipients", "CcRecipients", "BccRecipients", "IsRead", "Categories", "Location", "Start", "End",
        "GivenName", "Surname", "DisplayName", "CompanyName", "JobTitle", "EmailAddresses", "PhoneNumbers", "Attachments", "ExtendedProperty" };
    static List<string> Addrs(XElement e) => e?.Descendants(T + "EmailAddress").Select(a => a.Value).ToList() ?? new();
    static DateTime? Date(string s) => s == null ? null : DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    // The item as Exchange would keep it: its fields, extended properties (dates, task fields), attachments, and the fields of its MIME content.
    static Item ToItem(XElement x)
    {
        string V(string n) => (string)x.Element(T + n);
        var it = new Item
        {
            ItemClass = V("ItemClass") ?? x.Name.LocalName switch { "CalendarItem" => "IPM.Appointment", "Contact" => "IPM.Contact", "Task" => "IPM.Task", _ => "IPM.Note" },
            Subject = V("Subject"), Body = V("Body"), BodyType = (string)x.Element(T + "Body")?.Attribute("BodyType") ?? "Text", Importance = V("Importance"),
            From = Addrs(x.Element(T + "From")).FirstOrDefault(), To = Addrs(x.Element(T + "ToRecipients")), Cc = Addrs(x.Element(T + "CcRecipients")), Bcc = Addrs(x.Element(T + "BccRecipients")),
            IsRead = (bool?)x.Element(T + "IsRead") ?? false, Categories = x.Element(T + "Categories")?.Elements().Select(e => e.Value).ToList() ?? new(),
            Location = V("Location"), Start = Date(V("Start")), End = Date(V("End")),
            GivenName = V("GivenName"), Surname = V("Surname"), DisplayName = V("DisplayName"), CompanyName = V("CompanyName"), JobTitle = V("JobTitle"),
            EmailAddresses = x.Element(T + "EmailAddresses")?.Elements().Select(e => e.Value).ToList() ?? new(),
        };
        foreach (var p in x.Element(T + "PhoneNumbers")?.Elements() ?? []) it.Phones[(string)p.Attribute("Key")] = p.Value;
        foreach (var e in x.Elements().Where(e => !Known.Contains(e.Name.LocalName)))
            it.Extra[e.Name.LocalName] = e.Descendants(T + "EmailAddress").Any() ? string.Join("; ", Addrs(e)) : e.HasElements ? string.Join("; ", e.Descendants().Where(d => !d.HasElements).Select(d => d.Value)) : e.Value;
        foreach (var p in x.Elements(T + "ExtendedProperty"))
        {
            var u = p.Element(T + "ExtendedFieldURI");
            string tag = (string)u?.Attribute("PropertyTag"), set = (string)u?.Attribute("DistinguishedPropertySetId") ?? (string)u?.Attribute("PropertySetId"), v = (string)p.Element(T + "Value");
            int id = tag != null ? Convert.ToInt32(tag, 16) : (int?)u?.Attribute("PropertyId") ?? 0;
            switch (set, id)
            {
                case (null, 0x0E06): it.Received = Date(v); break;
                case (null, 0x0039): it.Sent = Date(v); break;
                case ("Task", 0x8104): it.Start = Date(v); break;
                case ("Task", 0x8105): it.DueDate = Date(v); break;
                case ("Task", 0x8102): it.PercentComplete = double.Parse(v, CultureInfo.InvariantCulture); break;
                case ("Task", 0x8101): it.TaskStatus = int.Parse(v, CultureInfo.InvariantCulture); break;
                default: it.Extra[$"{(string)u?.Attribute("PropertyType")} " + (tag ?? $"{{{set}}} Id 0x{id:X4}")] = v; break;
            }
        }
        foreach (var a in x.Element(T + "Attachments")?.Elements(T + "FileAttachment") ?? [])
        {
            var b64 = (string)a.Element(T + "Content") ?? "";
            it.Attachments.Add(new Attachment { Name = (string)a.Element(T + "Name"), ContentType = (string)a.Element(T + "ContentType"), ContentBase64 = b64,
                IsInline = (bool?)a.Element(T + "IsInline") ?? false, Size = Convert.FromBase64String(b64).Length });
        }
        return it;
    }
}
