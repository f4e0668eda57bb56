// A plain stand-in for Microsoft 365 (sign-in, Graph, EWS), used because those servers can't be reached here:
// no more of Microsoft 365 than the program calls. This is its mail store: mailboxes, folders, items, issued tokens.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace M365StandIn;

/// <summary>
/// Holds every mailbox, folder, item and issued token in memory under one lock and rewrites the
/// whole JSON file after each change. The store is rebuilt from the tenant file at each start, so
/// nothing stored in an earlier run is read back, unlike a real mailbox.
/// </summary>
public class Attachment
{
    public string Id, Name, ContentType, ContentBase64;
    public long Size;
    public bool IsInline;
}

public class Item
{
    public string Id, ItemClass = "IPM.Note", Subject, Body, BodyType = "Text", From, Importance;
    public List<string> To = new(), Cc = new(), Bcc = new(), Categories = new();
    public bool IsRead;
    public DateTime? Sent, Received;
    public DateTime Created = DateTime.UtcNow;
    // appointment
    public string Location;
    public DateTime? Start, End;
    // task
    public DateTime? DueDate;
    public double? PercentComplete;
    public int? TaskStatus;
    // contact
    public string GivenName, Surname, DisplayName, CompanyName, JobTitle;
    public List<string> EmailAddresses = new();
    public Dictionary<string, string> Phones = new();
    // any other properties received (Graph JSON properties, EWS extended properties)
    public Dictionary<string, JsonNode> Extra = new();
    public List<Attachment> Attachments = new();
}

public class Folder
{
    public string Id, DisplayName, FolderClass, WellKnown;
    public List<Folder> Children = new();
    public List<Item> Items = new();
    [JsonIgnore] public Folder Parent;
    [JsonIgnore] public Mailbox Mailbox;
}

public class Mailbox
{
    public string Address, DisplayName, Kind; // Kind: "User", "Archive", "Group"
    public Folder Root;
}

public class Store
{
    static readonly JsonSerializerOptions Json = new() { IncludeFields = true, WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    static readonly (string Name, string WellKnown, string Class)[] Defaults =
    {
        ("Inbox", "inbox", "IPF.Note"), ("Sent Items", "sentitems", "IPF.Note"), ("Drafts", "drafts", "IPF.Note"),
        ("Deleted Items", "deleteditems", "IPF.Note"), ("Calendar", "calendar", "IPF.Appointment"), ("Contacts", "contacts", "IPF.Contact"),
        ("Tasks", "tasks", "IPF.Task"), ("Notes", "notes", "IPF.StickyNote"),
    };

    readonly object _lock = new();
    readonly string _path;
    readonly HashSet<string> _tokens = new();
    readonly Dictionary<string, Folder> _folders = new();
    readonly Dictionary<string, (Folder Folder, Item Item)> _items = new();
    public List<Mailbox> Mailboxes { get; } = new();
    public Tenant Tenant { get; }

    public Store(Tenant tenant, string path)
    {
        Tenant = tenant; _path = path;
        foreach (var u in tenant.Users)
        {
            AddMailbox(u.Mail, u.DisplayName, "User", "msgfolderroot", true);
            if (u.HasArchive) AddMailbox(u.Mail, u.DisplayName, "Archive", "archivemsgfolderroot", false);
        }
        foreach (var g in tenant.Groups) AddMailbox(g.Mail, g.DisplayName, "Group", "msgfolderroot", true);
        Save();
    }

    void AddMailbox(string address, string name, string kind, string root, bool defaults)
    {
        var m = new Mailbox { Address = address, DisplayName = name, Kind = kind };
        m.Root = NewFolder(m, null, "Top of Information Store", null, root);
        if (defaults) foreach (var d in Defaults) NewFolder(m, m.Root, d.Name, d.Class, d.WellKnown);
        Mailboxes.Add(m);
    }

    Folder NewFolder(Mailbox m, Folder parent, string name, string cls, string wellKnown = null)
    {
        // Ids are "F" or "M" plus a GUID rather than Exchange's opaque base64 ids, and no change
        // keys are kept.
        var f = new Folder { Id = "F" + Guid.NewGuid().ToString("N"), DisplayName = name, FolderClass = cls, WellKnown = wellKnown, Parent = parent, Mailbox = m };
        parent?.Children.Add(f);
        _folders[f.Id] = f;
        return f;
    }

    // ---- tokens ----
    public string IssueToken(string audience)
    {
        string B(string s) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var t = B("{\"typ\":\"JWT\",\"alg\":\"none\"}") + "." + B(JsonSerializer.Serialize(new { aud = audience, tid = Tenant.TenantId, appid = Tenant.ClientId,
            exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() })) + "." + Guid.NewGuid().ToString("N");
        lock (_lock) _tokens.Add(t);
        return t;
    }

    /// <summary>True if the value ("Bearer xyz" or "xyz") is a token this stand-in issued.</summary>
    public bool Authenticate(string bearer)
    {
        if (string.IsNullOrEmpty(bearer)) return false;
        if (bearer.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) bearer = bearer[7..].Trim();
        lock (_lock) return _tokens.Contains(bearer);
    }

    // ---- lookups ----
    /// <summary>The user's primary mailbox (archive: false), the user's archive (archive: true, null if none) or the group's mailbox.</summary>
    public Mailbox FindMailbox(string address, bool archive = false)
    {
        lock (_lock) return Mailboxes.FirstOrDefault(m => string.Equals(m.Address, address, StringComparison.OrdinalIgnoreCase) && (m.Kind == "Archive") == archive);
    }

    /// <summary>A folder by id, or by a well-known name (msgfolderroot, archivemsgfolderroot, inbox, calendar, …) within the mailbox.</summary>
    public Folder GetFolder(string idOrWellKnown, Mailbox mailbox = null)
    {
        if (idOrWellKnown == null) return null;
        lock (_lock)
        {
            if (_folders.TryGetValue(idOrWellKnown, out var f)) return mailbox == null || f.Mailbox == mailbox ? f : null;
            return mailbox == null ? null : _folders.Values.FirstOrDefault(x => x.Mailbox == mailbox && string.Equals(x.WellKnown, idOrWellKnown, StringComparison.OrdinalIgnoreCase));
        }
    }

    public List<Folder> Children(Folder parent) { lock (_lock) return parent.Children.ToList(); }

    public Folder FindChild(Folder parent, string name)
    {
        lock (_lock) return parent.Children.FirstOrDefault(c => string.Equals(c.DisplayName, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Creates the subfolder; null if the parent already has a child of that name (as Exchange refuses it).</summary>
    public Folder CreateFolder(Folder parent, string name, string folderClass = null)
    {
        lock (_lock)
        {
            if (FindChild(parent, name) != null) return null;
            var f = NewFolder(parent.Mailbox, parent, name, folderClass ?? "IPF.Note");
            Save();
            return f;
        }
    }

    // ---- items ----
    /// <summary>Stores the item in the folder; gives it a new Id (and attachment ids) and returns it.</summary>
    public Item AddItem(Folder folder, Item item)
    {
        lock (_lock)
        {
            item.Id = "M" + Guid.NewGuid().ToString("N");
            foreach (var a in item.Attachments) a.Id ??= "A" + Guid.NewGuid().ToString("N");
            folder.Items.Add(item);
            _items[item.Id] = (folder, item);
            Save();
        }
        return item;
    }

    public (Folder Folder, Item Item) GetItem(string id)
    {
        lock (_lock) return id != null && _items.TryGetValue(id, out var x) ? x : default;
    }

    public Attachment AddAttachment(Item item, Attachment a)
    {
        lock (_lock) { a.Id = "A" + Guid.NewGuid().ToString("N"); item.Attachments.Add(a); Save(); }
        return a;
    }

    public void Save()
    {
        lock (_lock)
        {
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new { Mailboxes }, Json));
            File.Move(tmp, _path, true);
        }
    }
}

public class Tenant
{
    public string TenantId { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public List<TenantUser> Users { get; set; } = new();
    public List<TenantGroup> Groups { get; set; } = new();
    public static Tenant Load(string path) => JsonSerializer.Deserialize<Tenant>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
}

public class TenantUser { public string Mail { get; set; } public string DisplayName { get; set; } public bool HasArchive { get; set; } }
public class TenantGroup { public string Mail { get; set; } public string DisplayName { get; set; } }
