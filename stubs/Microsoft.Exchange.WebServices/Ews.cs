// A stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data), used because that library is not served here.
// Only the members the program calls. Each operation is a SOAP POST (EWS's own XML, kept small) to ExchangeService.Url with
// "Authorization: Bearer <token>", the ExchangeImpersonation header and X-AnchorMailbox. No type named Task (it would clash with System.Threading.Tasks.Task).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using static Microsoft.Exchange.WebServices.Data.Ews;

namespace Microsoft.Exchange.WebServices.Data;

/// <summary>
/// Imitates the part of the EWS Managed API the program calls. Each operation builds EWS SOAP XML
/// and posts it through ExchangeService.Call to Url with a bearer token, an impersonation header
/// and X-AnchorMailbox. Error response codes become ServiceResponseException, and transport or HTTP
/// failures become ServiceRequestException. Its enums hold only the members the program names,
/// where the library's sets are much larger.
/// </summary>
public enum ExchangeVersion { Exchange2013_SP1 }
public enum ConnectingIdType { SmtpAddress }
public enum WellKnownFolderName { MsgFolderRoot, ArchiveMsgFolderRoot }
public enum BasePropertySet { IdOnly, FirstClassProperties }
public enum FolderTraversal { Shallow }
public enum ResolveNameSearchLocation { DirectoryOnly }
public enum BodyType { HTML, Text }
public enum Importance { Low, Normal, High }
public enum SendInvitationsMode { SendToNone }
public enum EmailAddressKey { EmailAddress1 }
public enum PhoneNumberKey { BusinessPhone, MobilePhone }
public enum MapiPropertyType { Double, Integer, SystemTime }
public enum DefaultExtendedPropertySet { Task }
public enum ServiceError { ErrorInternalServerError, ErrorInternalServerTransientError, ErrorNameResolutionNoResults }

public class ServiceRemoteException : Exception { public ServiceRemoteException(string m, Exception inner = null) : base(m, inner) { } }
public class ServiceRequestException : ServiceRemoteException { public ServiceRequestException(string m, Exception inner = null) : base(m, inner) { } }
public class ServiceResponseException : ServiceRemoteException
{
    public ServiceResponseException(ServiceError code, string m) : base(m) => ErrorCode = code;
    public ServiceError ErrorCode { get; }
}

public abstract class ExchangeCredentials { }
public class OAuthCredentials : ExchangeCredentials
{
    internal readonly string Token;
    public OAuthCredentials(string token) => Token = token != null && token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? token[7..] : token;
}
public class ImpersonatedUserId
{
    public ImpersonatedUserId(ConnectingIdType idType, string id) { IdType = idType; Id = id; }
    public ConnectingIdType IdType { get; set; }
    public string Id { get; set; }
}

public class Mailbox
{
    public Mailbox(string smtpAddress) => Address = smtpAddress;
    public string Address { get; set; }
    public static implicit operator Mailbox(string smtpAddress) => new Mailbox(smtpAddress);
}

public class FolderId
{
    public FolderId(string uniqueId) => UniqueId = uniqueId;
    public FolderId(WellKnownFolderName folderName) => FolderName = folderName;
    public FolderId(WellKnownFolderName folderName, Mailbox mailbox) { FolderName = folderName; Mailbox = mailbox; }
    public string UniqueId { get; }
    public WellKnownFolderName? FolderName { get; }
    public Mailbox Mailbox { get; }
    internal XElement Xml() => UniqueId != null
        ? X("FolderId", new XAttribute("Id", UniqueId))
        : X("DistinguishedFolderId", new XAttribute("Id", FolderName.ToString().ToLowerInvariant()),
            Mailbox?.Address == null ? null : X("Mailbox", X("EmailAddress", Mailbox.Address)));
    internal static FolderId Parse(XElement e) => e == null ? null : new FolderId((string)e.Attribute("Id"));
}

public abstract class PropertyDefinitionBase { internal abstract XElement Xml(); }
public class PropertyDefinition : PropertyDefinitionBase
{
    readonly string _uri;
    internal PropertyDefinition(string uri) => _uri = uri;
    internal override XElement Xml() => X("FieldURI", new XAttribute("FieldURI", _uri));
}
public static class FolderSchema
{
    public static readonly PropertyDefinition DisplayName = new("folder:DisplayName"), ParentFolderId = new("folder:ParentFolderId");
}
public class ExtendedPropertyDefinition : PropertyDefinitionBase
{
    readonly XAttribute[] _a;
    public ExtendedPropertyDefinition(int tag, MapiPropertyType type) => _a = new[] { new XAttribute("PropertyTag", "0x" + tag.ToString("X4")), new XAttribute("PropertyType", type) };
    public ExtendedPropertyDefinition(DefaultExtendedPropertySet set, int id, MapiPropertyType type) => _a = new[] { new XAttribute("DistinguishedPropertySetId", set), new XAttribute("PropertyId", id), new XAttribute("PropertyType", type) };
    internal override XElement Xml() => X("ExtendedFieldURI", _a);
    internal string Key => string.Join(",", _a.Take(_a.Length - 1).Select(a => a.Value));
}
public class PropertySet
{
    readonly BasePropertySet _base; readonly PropertyDefinitionBase[] _extra;
    public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties) { _base = basePropertySet; _extra = additionalProperties ?? Array.Empty<PropertyDefinitionBase>(); }
    internal XElement Shape(XName n) => new XElement(n, X("BaseShape", _base == BasePropertySet.IdOnly ? "IdOnly" : "AllProperties"),
        _extra.Length == 0 ? null : X("AdditionalProperties", _extra.Select(p => p.Xml())));
}

public class FolderView
{
    public FolderView(int pageSize) => PageSize = pageSize;
    public int PageSize { get; set; }
    public int Offset { get; set; }
    public FolderTraversal Traversal { get; set; }
}

public class FindFoldersResults : IEnumerable<Folder>
{
    public List<Folder> Folders { get; } = new();
    public bool MoreAvailable { get; set; }
    public int? NextPageOffset { get; set; }
    public IEnumerator<Folder> GetEnumerator() => Folders.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
/// <summary>
/// This stub's NameResolution carries no data, unlike the library's, which exposes the resolved
/// Mailbox and Contact, so here only the number of resolutions returned by ResolveName means
/// anything.
/// </summary>
public class NameResolution { }
public class NameResolutionCollection : List<NameResolution> { }

public class ExchangeService
{
    static readonly HttpClient Http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    public ExchangeService() : this(ExchangeVersion.Exchange2013_SP1) { }
    public ExchangeService(ExchangeVersion requestedServerVersion) => RequestedServerVersion = requestedServerVersion;
    public ExchangeVersion RequestedServerVersion { get; }
    public Uri Url { get; set; }
    public ExchangeCredentials Credentials { get; set; }
    public ImpersonatedUserId ImpersonatedUserId { get; set; }
    public bool KeepAlive { get; set; } = true;
    /// <summary>
    /// In this stub, Call never reads PreAuthenticate or UseDefaultCredentials. In the library,
    /// UseDefaultCredentials sends the process's Windows credentials with each request.
    /// </summary>
    public bool PreAuthenticate { get; set; }
    public bool ReturnClientRequestId { get; set; }
    public string ClientRequestId { get; set; }
    public bool UseDefaultCredentials { get; set; }
    public IDictionary<string, string> HttpHeaders { get; } = new Dictionary<string, string>();

    public FindFoldersResults FindFolders(FolderId parentFolderId, FolderView view)
    {
        var r = Call(Mx("FindFolder", new XAttribute("Traversal", view.Traversal),
            Mx("FolderShape", X("BaseShape", "AllProperties")),
            Mx("IndexedPageFolderView", new XAttribute("MaxEntriesReturned", view.PageSize), new XAttribute("Offset", view.Offset), new XAttribute("BasePoint", "Beginning")),
            Mx("ParentFolderIds", parentFolderId.Xml())));
        var root = r.Element(M + "RootFolder");
        var res = new FindFoldersResults { MoreAvailable = (bool?)root?.Attribute("IncludesLastItemInRange") == false };
        if (res.MoreAvailable) res.NextPageOffset = (int?)root.Attribute("IndexedPagingOffset");
        res.Folders.AddRange(root?.Element(T + "Folders")?.Elements().Select(e => Folder.Parse(this, e)) ?? Enumerable.Empty<Folder>());
        return res;
    }

    public NameResolutionCollection ResolveName(string nameToResolve, IEnumerable<FolderId> parentFolderIds, ResolveNameSearchLocation searchScope, bool returnContactDetails)
    {
        var res = new NameResolutionCollection();
        XElement r;
        try
        {
            r = Call(Mx("ResolveNames", new XAttribute("ReturnFullContactData", returnContactDetails), new XAttribute("SearchScope", searchScope == ResolveNameSearchLocation.DirectoryOnly ? "ActiveDirectory" : searchScope.ToString()),
                parentFolderIds == null ? null : Mx("ParentFolderIds", parentFolderIds.Select(f => f.Xml())), Mx("UnresolvedEntry", nameToResolve)));
        }
        catch (ServiceResponseException e) when (e.ErrorCode == ServiceError.ErrorNameResolutionNoResults) { return res; }
        foreach (var _ in r.Descendants(T + "Resolution"))
            res.Add(new NameResolution());
        return res;
    }

    // Sends one operation; returns its ResponseMessage, or throws ServiceResponseException / ServiceRequestException.
    internal XElement Call(XElement operation)
    {
        if (Url == null) throw new ServiceLocalException("The Url property on the ExchangeService object must be set.");
        var imp = ImpersonatedUserId;
        var env = new XElement(S + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", S), new XAttribute(XNamespace.Xmlns + "t", T), new XAttribute(XNamespace.Xmlns + "m", M),
            new XElement(S + "Header", X("RequestServerVersion", new XAttribute("Version", RequestedServerVersion)),
                imp == null ? null : X("ExchangeImpersonation", X("ConnectingSID", X(imp.IdType.ToString(), imp.Id)))),
            new XElement(S + "Body", operation));
        using var req = new HttpRequestMessage(HttpMethod.Post, Url) { Content = new StringContent(env.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml") };
        req.Headers.Accept.ParseAdd("text/xml");
        if (Credentials is OAuthCredentials oc) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + oc.Token);
        if (imp != null && !HttpHeaders.ContainsKey("X-AnchorMailbox")) req.Headers.TryAddWithoutValidation("X-AnchorMailbox", imp.Id);
        foreach (var h in HttpHeaders) req.Headers.TryAddWithoutValidation(h.Key, h.Value);
        if (ClientRequestId != null) req.Headers.TryAddWithoutValidation("client-request-id", ClientRequestId);
        if (ReturnClientRequestId) req.Headers.TryAddWithoutValidation("return-client-request-id", "true");
        req.Headers.ConnectionClose = !KeepAlive;
        XDocument doc = null;
        HttpStatusCode status;
        try
        {
            using var cts = new CancellationTokenSource(100000);
            using var resp = Http.Send(req, cts.Token);
            status = resp.StatusCode;
            if (status == HttpStatusCode.Unauthorized)
                throw new ServiceRequestException("The request failed. The remote server returned an error: (401) Unauthorized.");
            try { doc = XDocument.Load(resp.Content.ReadAsStream(cts.Token)); } catch (System.Xml.XmlException) { }
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
        {
            throw new ServiceRequestException("The request failed. " + e.Message, e);
        }
        var code = doc?.Descendants().FirstOrDefault(e => e.Name.LocalName == "ResponseCode" && e.Value != "NoError");
        if (code != null)
        {
            var text = (string)doc.Descendants().FirstOrDefault(e => e.Name.LocalName is "MessageText" or "faultstring") ?? code.Value;
            // Only the three ServiceError members exist here, so any other EWS response code
            // reaches the caller as ErrorInternalServerError with the server's message text. The
            // library would report the actual code.
            throw new ServiceResponseException(Enum.TryParse(code.Value, out ServiceError se) ? se : ServiceError.ErrorInternalServerError, text);
        }
        var msg = doc?.Descendants().FirstOrDefault(e => e.Attribute("ResponseClass") != null);
        if ((int)status >= 400 || msg == null)
            throw new ServiceRequestException($"The request failed. The remote server returned an error: ({(int)status}) {status}.");
        return msg;
    }
}
public class ServiceLocalException : Exception { public ServiceLocalException(string m) : base(m) { } }

public class Folder
{
    readonly ExchangeService _service;
    public Folder(ExchangeService service) => _service = service;
    public FolderId Id { get; private set; }
    public string DisplayName { get; set; }
    public string FolderClass { get; set; }

    public static Folder Bind(ExchangeService service, WellKnownFolderName name) => Bind(service, new FolderId(name));
    public static Folder Bind(ExchangeService service, FolderId id) => Bind(service, id, new PropertySet(BasePropertySet.FirstClassProperties));
    public static Folder Bind(ExchangeService service, FolderId id, PropertySet propertySet)
    {
        var r = service.Call(Mx("GetFolder", propertySet.Shape(M + "FolderShape"), Mx("FolderIds", id.Xml())));
        return Parse(service, r.Element(M + "Folders").Elements().First());
    }
    public void Save(FolderId parentFolderId)
    {
        var r = _service.Call(Mx("CreateFolder", Mx("ParentFolderId", parentFolderId.Xml()),
            Mx("Folders", X("Folder", El("FolderClass", FolderClass), El("DisplayName", DisplayName)))));
        Id = FolderId.Parse(r.Element(M + "Folders").Elements().First().Element(T + "FolderId"));
    }
    internal static Folder Parse(ExchangeService s, XElement e) => new(s)
    {
        Id = FolderId.Parse(e.Element(T + "FolderId")),
        DisplayName = (string)e.Element(T + "DisplayName"), FolderClass = (string)e.Element(T + "FolderClass"),
    };
}

public class MessageBody
{
    public MessageBody(BodyType bodyType, string text) { BodyType = bodyType; Text = text; }
    public BodyType BodyType { get; set; }
    public string Text { get; set; }
}
public class EmailAddress
{
    public EmailAddress(string smtpAddress) => Address = smtpAddress;
    public EmailAddress(string name, string smtpAddress) { Name = name; Address = smtpAddress; }
    public string Name { get; set; }
    public string Address { get; set; }
    public static implicit operator EmailAddress(string smtpAddress) => new(smtpAddress);
    internal XElement Xml() => X("Mailbox", El("Name", Name), El("EmailAddress", Address));
}
public class EmailAddressCollection : List<EmailAddress>
{
    public void Add(string name, string smtpAddress) => Add(new EmailAddress(name, smtpAddress));
}
public class EmailAddressDictionary : Dictionary<EmailAddressKey, EmailAddress> { }
public class PhoneNumberDictionary : Dictionary<PhoneNumberKey, string> { }
public class StringList : List<string> { }
public abstract class Attachment
{
    public string Name { get; set; }
    public string ContentType { get; set; }
}
public class FileAttachment : Attachment { public byte[] Content { get; internal set; } }
public class AttachmentCollection : List<Attachment>
{
    public FileAttachment AddFileAttachment(string name, byte[] content) { var a = new FileAttachment { Name = name, Content = content }; Add(a); return a; }
}

// A generic item; tasks and notes are saved as one with ItemClass IPM.Task / IPM.StickyNote.
public class Item
{
    readonly Dictionary<string, (ExtendedPropertyDefinition d, object v)> _ext = new();
    readonly ExchangeService _service;
    public Item(ExchangeService service) => _service = service;
    public string ItemClass { get; set; }
    public string Subject { get; set; }
    public MessageBody Body { get; set; }
    public AttachmentCollection Attachments { get; } = new();
    public StringList Categories { get; set; } = new();
    public Importance Importance { get; set; } = Importance.Normal;
    public void SetExtendedProperty(ExtendedPropertyDefinition extendedPropertyDefinition, object value) => _ext[extendedPropertyDefinition.Key] = (extendedPropertyDefinition, value);

    public void Save(FolderId parentFolderId) => Create(parentFolderId, null);
    internal virtual string Tag => "Item";
    internal virtual IEnumerable<XElement> Fields() => Enumerable.Empty<XElement>();
    internal void Create(FolderId parent, SendInvitationsMode? mode)
    {
        var item = X(Tag,
            El("ItemClass", ItemClass), El("Subject", Subject),
            Body == null ? null : X("Body", new XAttribute("BodyType", Body.BodyType), Body.Text ?? ""),
            Attachments.Count == 0 ? null : X("Attachments", Attachments.OfType<FileAttachment>().Select(a => X("FileAttachment",
                El("Name", a.Name), El("ContentType", a.ContentType), X("Content", Convert.ToBase64String(a.Content ?? Array.Empty<byte>()))))),
            Categories == null || Categories.Count == 0 ? null : X("Categories", Categories.Select(c => X("String", c))),
            X("Importance", Importance),
            _ext.Values.Select(p => X("ExtendedProperty", p.d.Xml(), X("Value", Str(p.v)))),
            Fields());
        _service.Call(Mx("CreateItem",
            this is EmailMessage ? new XAttribute("MessageDisposition", "SaveOnly") : null, mode == null ? null : new XAttribute("SendMeetingInvitations", mode),
            Mx("SavedItemFolderId", parent.Xml()), Mx("Items", item)));
    }
}

public class EmailMessage : Item
{
    public EmailMessage(ExchangeService service) : base(service) { }
    public EmailAddress From { get; set; }
    public EmailAddressCollection ToRecipients { get; } = new();
    public EmailAddressCollection CcRecipients { get; } = new();
    public EmailAddressCollection BccRecipients { get; } = new();
    public bool IsRead { get; set; }
    internal override string Tag => "Message";
    internal override IEnumerable<XElement> Fields() => new[]
    {
        List("ToRecipients", ToRecipients), List("CcRecipients", CcRecipients),
        List("BccRecipients", BccRecipients), From == null ? null : X("From", From.Xml()), X("IsRead", IsRead),
    };
}

public class Appointment : Item
{
    public Appointment(ExchangeService service) : base(service) { }
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public string Location { get; set; }
    public void Save(FolderId parentFolderId, SendInvitationsMode sendInvitationsMode) => Create(parentFolderId, sendInvitationsMode);
    internal override string Tag => "CalendarItem";
    internal override IEnumerable<XElement> Fields() => new[]
        { X("Start", Str(Start)), X("End", Str(End)), El("Location", Location) };
}

public class Contact : Item
{
    public Contact(ExchangeService service) : base(service) { }
    public string DisplayName { get; set; }
    public string GivenName { get; set; }
    public string CompanyName { get; set; }
    public EmailAddressDictionary EmailAddresses { get; } = new();
    public PhoneNumberDictionary PhoneNumbers { get; } = new();
    public string Department { get; set; }
    public string JobTitle { get; set; }
    public string Surname { get; set; }
    internal override string Tag => "Contact";
    internal override IEnumerable<XElement> Fields() => new[]
    {
        El("DisplayName", DisplayName), El("GivenName", GivenName), El("CompanyName", CompanyName),
        EmailAddresses.Count == 0 ? null : X("EmailAddresses", EmailAddresses.Where(p => p.Value?.Address != null).Select(p => X("Entry", new XAttribute("Key", p.Key), p.Value.Address))),
        PhoneNumbers.Count == 0 ? null : X("PhoneNumbers", PhoneNumbers.Where(p => p.Value != null).Select(p => X("Entry", new XAttribute("Key", p.Key), p.Value))),
        El("Department", Department), El("JobTitle", JobTitle), El("Surname", Surname),
    };
}

static class Ews
{
    internal static readonly XNamespace S = "http://schemas.xmlsoap.org/soap/envelope/", T = "http://schemas.microsoft.com/exchange/services/2006/types", M = "http://schemas.microsoft.com/exchange/services/2006/messages";
    internal static XElement X(string name, params object[] content) => new(T + name, content);
    internal static XElement Mx(string name, params object[] content) => new(M + name, content);
    internal static XElement El(string name, string value) => value == null ? null : new XElement(T + name, value);
    internal static XElement List(string name, EmailAddressCollection c) => c.Count == 0 ? null : new XElement(T + name, c.Select(a => a.Xml()));
    internal static string Str(object v) => v switch
    {
        null => "",
        DateTime d => d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        byte[] b => Convert.ToBase64String(b),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString(),
    };
}
