// Stand-in for Aspose.Email (not served by any registry here): reads PST files through Debian's libpff (libpff.so.1).
// This file: the MAPI message model (namespace Aspose.Email.Mapi), filled from the PST's properties.
using System.Globalization;
using System.Text;

namespace Aspose.Email.Mapi;

/// <summary>
/// Only three tags are defined here, whereas Aspose.Email's MapiPropertyTag provides constants for
/// the many standard MAPI properties.
/// </summary>
public static class MapiPropertyTag
{
    public const long PR_ATTACH_NUM = 0x0E210003;
    public const long PR_IMPORTANCE = 0x00170003;
    public const long PR_TRANSPORT_MESSAGE_HEADERS = 0x007D001F;
}

public enum MapiRecipientType { MAPI_TO = 1, MAPI_CC = 2, MAPI_BCC = 3, TO = 1, CC = 2, BCC = 3 }

/// <summary>
/// Only the read flag is defined here, whereas Aspose.Email's MapiMessageFlags also defines the
/// other message flag bits, such as unsent and submit.
/// </summary>
[Flags]
public enum MapiMessageFlags { MSGFLAG_READ = 1 }

/// <summary>One MAPI property: full tag and decoded value.</summary>
public class MapiProperty
{
    internal MapiProperty(long tag, object value) { Tag = tag; Value = value; }
    public long Tag { get; }
    public object Value { get; }
    internal string Name { get; set; }

    public string GetString() => Value switch { string s => s, string[] a => string.Join("; ", a), byte[] b => Encoding.UTF8.GetString(b), _ => ToString() };
    public override string ToString() => Value switch
    {
        null => "", byte[] b => Convert.ToHexString(b), string[] a => string.Join("; ", a),
        DateTime d => d.ToString("o", CultureInfo.InvariantCulture), IFormattable f => f.ToString(null, CultureInfo.InvariantCulture), _ => Value.ToString()
    };

    internal static string NameKey(Guid set, string idOrName) => set.ToString("D").ToUpperInvariant() + ":" + idOrName;

    internal static object Decode(uint type, byte[] d)
    {
        try
        {
            return type switch
            {
                0x02 => (int)BitConverter.ToInt16(d),
                0x03 => BitConverter.ToInt32(d),
                0x04 => (double)BitConverter.ToSingle(d),
                0x05 or 0x07 => BitConverter.ToDouble(d),
                0x0B => d.Length > 0 && d[0] != 0,
                0x14 => BitConverter.ToInt64(d),
                0x40 => DateTime.FromFileTimeUtc(BitConverter.ToInt64(d)),
                0x48 => new Guid(d.AsSpan(0, 16)),
                _ => d
            };
        }
        catch { return d; }
    }
}

/// <summary>Properties keyed by full tag; indexer gives null for a missing tag.</summary>
public class MapiPropertyCollection : Dictionary<long, MapiProperty>
{
    internal readonly Dictionary<string, MapiProperty> Named = new();
    public new MapiProperty this[long tag] { get => TryGetValue(tag, out var p) ? p : null; set => base[tag] = value; }

    internal string Str(int id) => this[((long)id << 16) | 0x1F]?.Value as string;
    internal object Val(int id, int type) => this[((long)id << 16) | (uint)type]?.Value;
    internal object NamedVal(string set, int id) => Named.TryGetValue(set + ":" + id.ToString("X4"), out var p) ? p.Value : null;
    internal string NamedStr(string set, int id) => NamedVal(set, id) as string;
}

public interface IMapiMessageItem { }

/// <summary>Common base of messages and their contact / calendar / task / note views.</summary>
public abstract class MapiMessageItemBase : IMapiMessageItem
{
    internal const string PsetAddress = "00062004-0000-0000-C000-000000000046", PsetAppointment = "00062002-0000-0000-C000-000000000046",
        PsetTask = "00062003-0000-0000-C000-000000000046", PublicStrings = "00020329-0000-0000-C000-000000000046";

    internal MapiMessageItemBase(MapiPropertyCollection p, MapiAttachmentCollection a) { Properties = p; Attachments = a; }

    public MapiPropertyCollection Properties { get; }
    public MapiAttachmentCollection Attachments { get; }

    public string Subject
    {
        get
        {   // PST subject prefix encoding: U+0001, prefix length, text
            var s = Properties.Str(0x0037);
            return s != null && s.Length >= 2 && s[0] == '\u0001' ? s[2..] : s;
        }
    }
    public string Body => Properties.Str(0x1000);
    public string MessageClass => Properties.Str(0x001A);
    public string[] Categories => Properties.Named.TryGetValue(PublicStrings + ":Keywords", out var p) ? p.Value as string[] : null;
    public int? GetPropertyInt32(long tag) => Properties[tag]?.Value is int i ? i : null;

    internal DateTime? Time(object v) => v is DateTime d ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : null;
}

/// <summary>A message of the PST, fully loaded (recipients, attachment bytes).</summary>
public sealed class MapiMessage : MapiMessageItemBase
{
    readonly string rtf;
    internal MapiMessage(MapiPropertyCollection p, MapiRecipientCollection r, MapiAttachmentCollection a, string rtf) : base(p, a) { Recipients = r; this.rtf = rtf; }

    public MapiRecipientCollection Recipients { get; }

    /// <summary>The HTML body (PidTagHtml, else HTML encapsulated in the RTF body); null when there is none.</summary>
    public string BodyHtml
    {
        get
        {
            var p = Properties[0x10130102]?.Value ?? Properties[0x1013001F]?.Value;
            if (p is string s) return s;
            if (p is byte[] b)
            {
                var cp = Properties.Val(0x3FDE, 3) is int c ? c : 65001;
                try { return Encoding.GetEncoding(cp).GetString(b).TrimEnd('\0'); } catch { return Encoding.UTF8.GetString(b).TrimEnd('\0'); }
            }
            return rtf != null ? Rtf.HtmlFromRtf(rtf) : null;
        }
    }

    public string SenderName => Properties.Str(0x0C1A) ?? Properties.Str(0x0042);
    public string SenderEmailAddress => string.Equals(Properties.Str(0x0C1E), "EX", StringComparison.OrdinalIgnoreCase)
        ? Properties.Str(0x5D01) ?? Properties.Str(0x5D02) ?? Properties.Str(0x0C1F)
        : Properties.Str(0x0C1F) ?? Properties.Str(0x5D01) ?? Properties.Str(0x0065);
    public DateTime DeliveryTime => Time(Properties.Val(0x0E06, 0x40)) ?? DateTime.MinValue;
    public DateTime ClientSubmitTime => Time(Properties.Val(0x0039, 0x40)) ?? DateTime.MinValue;
    public MapiMessageFlags Flags => (MapiMessageFlags)(Properties.Val(0x0E07, 3) as int? ?? 0);

    /// <summary>The typed view of this item by its message class: contact, calendar, task, note or the message itself.</summary>
    public IMapiMessageItem ToMapiMessageItem()
    {
        var c = MessageClass ?? "";
        bool Is(string k) => c.StartsWith(k, StringComparison.OrdinalIgnoreCase);
        if (Is("IPM.Contact")) return new MapiContact(Properties, Attachments);
        if (Is("IPM.Appointment")) return new MapiCalendar(Properties, Attachments);
        if (Is("IPM.Task")) return new MapiTask(Properties, Attachments);
        if (Is("IPM.StickyNote")) return new MapiNote(Properties, Attachments);
        return this;
    }

    /// <summary>Writes the message as EML, EMLX, MSG, HTML, MHTML or OFT.</summary>
    public void Save(Stream stream, SaveOptions options) => Writers.Save(this, stream, options ?? SaveOptions.DefaultEml);
}

public class MapiRecipientCollection : List<MapiRecipient> { }
public class MapiAttachmentCollection : List<MapiAttachment> { }

public sealed class MapiRecipient
{
    internal MapiRecipient(MapiPropertyCollection p) => Properties = p;
    public MapiPropertyCollection Properties { get; }
    public MapiRecipientType RecipientType => (MapiRecipientType)((Properties.Val(0x0C15, 3) as int? ?? 1) & 0x0FFFFFFF);
    public string DisplayName => Properties.Str(0x3001) ?? Properties.Str(0x5FF6);
    public string EmailAddress => string.Equals(Properties.Str(0x3002), "EX", StringComparison.OrdinalIgnoreCase)
        ? Properties.Str(0x39FE) ?? Properties.Str(0x3003) : Properties.Str(0x3003) ?? Properties.Str(0x39FE);
}

public sealed class MapiAttachment
{
    readonly byte[] data;
    readonly MapiMessage owner;
    internal readonly MapiMessage Embedded;
    internal MapiAttachment(MapiPropertyCollection p, byte[] data, MapiMessage embedded, MapiMessage owner) { Properties = p; this.data = data; Embedded = embedded; this.owner = owner; }

    public MapiPropertyCollection Properties { get; }
    /// <summary>The attachment's bytes; an attached message is given as EML.</summary>
    public byte[] BinaryData => data ?? (Embedded == null ? null : EmbeddedEml());
    public string DisplayName => Properties.Str(0x3001) ?? Embedded?.Subject;
    public string LongFileName => Properties.Str(0x3707);
    public string FileName => LongFileName ?? Properties.Str(0x3704) ?? DisplayName ?? (Embedded != null ? "message.eml" : null);
    public string MimeTag => Properties.Str(0x370E) ?? (Embedded != null ? "message/rfc822" : null);
    internal string ContentId => Properties.Str(0x3712);
    public bool IsInline
    {
        get
        {
            var cid = ContentId;
            if (string.IsNullOrEmpty(cid)) return false;
            return (Properties.Val(0x3714, 3) is int f && (f & 4) != 0) || Properties.Val(0x7FFE, 0x0B) is true
                || owner?.BodyHtml?.Contains("cid:" + cid, StringComparison.OrdinalIgnoreCase) == true;
        }
    }

    public void Save(Stream stream) { var b = BinaryData; if (b != null) stream.Write(b, 0, b.Length); }

    byte[] EmbeddedEml() { var ms = new MemoryStream(); Embedded.Save(ms, SaveOptions.DefaultEml); return ms.ToArray(); }
}

/// <summary>Contact view (IPM.Contact*): names, company, phones, addresses, e-mail addresses.</summary>
public sealed class MapiContact : MapiMessageItemBase
{
    internal MapiContact(MapiPropertyCollection p, MapiAttachmentCollection a) : base(p, a)
    {
        NameInfo = new() { DisplayName = p.Str(0x3001), GivenName = p.Str(0x3A06), Surname = p.Str(0x3A11) };
        ProfessionalInfo = new() { CompanyName = p.Str(0x3A16), Title = p.Str(0x3A17), DepartmentName = p.Str(0x3A18), OfficeLocation = p.Str(0x3A19) };
        Telephones = new() { MobileTelephoneNumber = p.Str(0x3A1C), BusinessTelephoneNumber = p.Str(0x3A08), HomeTelephoneNumber = p.Str(0x3A09) };
        PhysicalAddresses = new()
        {
            HomeAddress = MapiContactPhysicalAddress.Of(p.Str(0x3A5D), p.Str(0x3A59), p.Str(0x3A5C), p.Str(0x3A5A), p.Str(0x3A5B)),
            WorkAddress = MapiContactPhysicalAddress.Of(p.NamedStr(PsetAddress, 0x8045) ?? p.Str(0x3A29), p.NamedStr(PsetAddress, 0x8046) ?? p.Str(0x3A27),
                p.NamedStr(PsetAddress, 0x8047) ?? p.Str(0x3A28), p.NamedStr(PsetAddress, 0x8049) ?? p.Str(0x3A26), p.NamedStr(PsetAddress, 0x8048) ?? p.Str(0x3A2A)),
            OtherAddress = MapiContactPhysicalAddress.Of(p.Str(0x3A63), p.Str(0x3A5F), p.Str(0x3A62), p.Str(0x3A60), p.Str(0x3A61)),
        };
        MapiContactElectronicAddress Mail(int id) =>
            p.NamedStr(PsetAddress, id) is { Length: > 0 } m ? new() { EmailAddress = m, DisplayName = p.NamedStr(PsetAddress, id - 3) } : null;
        ElectronicAddresses = new() { Email1 = Mail(0x8083), Email2 = Mail(0x8093), Email3 = Mail(0x80A3) };
        PersonalInfo = new()
        {
            Children = p.Val(0x3A58, 0x101F) as string[], Notes = Body,
            BusinessHomePage = p.Str(0x3A51), SpouseName = p.Str(0x3A48)
        };
    }

    public MapiContactNamePropertySet NameInfo { get; }
    public MapiContactProfessionalPropertySet ProfessionalInfo { get; }
    public MapiContactTelephonePropertySet Telephones { get; }
    public MapiContactPhysicalAddressPropertySet PhysicalAddresses { get; }
    public MapiContactElectronicAddressPropertySet ElectronicAddresses { get; }
    public MapiContactPersonalInfoPropertySet PersonalInfo { get; }
}

public class MapiContactNamePropertySet { public string DisplayName { get; init; } public string GivenName { get; init; } public string Surname { get; init; } }
public class MapiContactProfessionalPropertySet { public string CompanyName { get; init; } public string Title { get; init; } public string DepartmentName { get; init; } public string OfficeLocation { get; init; } }
public class MapiContactTelephonePropertySet { public string MobileTelephoneNumber { get; init; } public string BusinessTelephoneNumber { get; init; } public string HomeTelephoneNumber { get; init; } }
public class MapiContactPhysicalAddressPropertySet { public MapiContactPhysicalAddress HomeAddress { get; init; } public MapiContactPhysicalAddress WorkAddress { get; init; } public MapiContactPhysicalAddress OtherAddress { get; init; } }
public class MapiContactElectronicAddressPropertySet { public MapiContactElectronicAddress Email1 { get; init; } public MapiContactElectronicAddress Email2 { get; init; } public MapiContactElectronicAddress Email3 { get; init; } }
public class MapiContactElectronicAddress { public string EmailAddress { get; init; } public string DisplayName { get; init; } }
public class MapiContactPersonalInfoPropertySet { public string[] Children { get; init; } public string Notes { get; init; } public string BusinessHomePage { get; init; } public string SpouseName { get; init; } }

public class MapiContactPhysicalAddress
{
    public string Street { get; init; } public string City { get; init; } public string StateOrProvince { get; init; } public string Country { get; init; } public string PostalCode { get; init; }
    /// <summary>Null when none of the address's fields is stored.</summary>
    internal static MapiContactPhysicalAddress Of(string street, string city, string state, string country, string zip) =>
        street == null && city == null && state == null && country == null && zip == null ? null
        : new() { Street = street, City = city, StateOrProvince = state, Country = country, PostalCode = zip };
}

/// <summary>Appointment view (IPM.Appointment*): PidLidAppointmentStartWhole/EndWhole/Location.</summary>
public sealed class MapiCalendar : MapiMessageItemBase
{
    internal MapiCalendar(MapiPropertyCollection p, MapiAttachmentCollection a) : base(p, a) { }
    public string Location => Properties.NamedStr(PsetAppointment, 0x8208);
    public DateTime StartDate => Time(Properties.NamedVal(PsetAppointment, 0x820D) ?? Properties.Val(0x0060, 0x40)) ?? DateTime.MinValue;
    public DateTime EndDate => Time(Properties.NamedVal(PsetAppointment, 0x820E) ?? Properties.Val(0x0061, 0x40)) ?? DateTime.MinValue;
}

/// <summary>Task view (IPM.Task*): PidLidTaskStartDate/DueDate/PercentComplete/Status.</summary>
public sealed class MapiTask : MapiMessageItemBase
{
    internal MapiTask(MapiPropertyCollection p, MapiAttachmentCollection a) : base(p, a) { }
    public DateTime? StartDate => Time(Properties.NamedVal(PsetTask, 0x8104));
    public DateTime? DueDate => Time(Properties.NamedVal(PsetTask, 0x8105));
    public double PercentComplete => Properties.NamedVal(PsetTask, 0x8102) is double d ? d : 0;
    /// <summary>0 not started, 1 in progress, 2 complete, 3 waiting on others, 4 deferred.</summary>
    public int Status => Properties.NamedVal(PsetTask, 0x8101) is int i ? i : 0;
}

/// <summary>Sticky note view (IPM.StickyNote*).</summary>
public sealed class MapiNote : MapiMessageItemBase
{
    /// <summary>
    /// The note view adds no members in this stub, whereas Aspose.Email's MapiNote exposes note
    /// properties such as its color and size.
    /// </summary>
    internal MapiNote(MapiPropertyCollection p, MapiAttachmentCollection a) : base(p, a) { }
}
