// Test support: writes small Unicode PST files (MS-PST: NDB B-trees and blocks, heap-on-node, BTH, property and
// table contexts, messaging layer with name-to-id map) for the tests. libpff (pffinfo/pffexport) reads them back.
using System.Text;
using P = System.Collections.Generic.List<(ushort Id, object V)>;

namespace NordeLixPSTtoOffice365.Tests.TestSupport;

/// <summary>
/// Plain fields for one mail; AddMail turns them into the property list, recipient rows and
/// attachment records that Save writes.
/// </summary>
public class PstMail
{
    /// <summary>
    /// A null BodyHtml writes no HTML body, because null values are dropped when properties are
    /// stored.
    /// </summary>
    public string Subject = "", Body = "", BodyHtml;
    public (string Name, string Address) From = ("Sender", "sender@example.com");
    public List<(string Name, string Address)> To = new(), Cc = new();
    public bool Read;
    public DateTime Delivered = new(2024, 1, 15, 9, 0, 0, DateTimeKind.Utc);
    public List<(string FileName, string MimeType, byte[] Data)> Attachments = new();
    /// <summary>
    /// Passed through as the mail's importance value; the sample uses 2, and the migration test
    /// expects High for it.
    /// </summary>
    public int Importance = 1;
    public List<string> Categories = new();
}

/// <summary>
/// Holds a folder in memory, with subfolders and items kept as property lists that are encoded only
/// when PstWriter.Save walks the tree. Nid is assigned during Save, before any table refers to it.
/// </summary>
public class PstFolder
{
    internal readonly PstWriter W; internal readonly string Name, Class; internal uint Nid;
    internal readonly List<PstFolder> Folders = new();
    /// <summary>
    /// Each item keeps its own properties plus one property list per recipient and one per
    /// attachment.
    /// </summary>
    internal readonly List<(P P, List<P> Rcp, List<P> Att)> Items = new();
    internal PstFolder(PstWriter w, string name, string cls) { W = w; Name = name; Class = cls; }

    public PstFolder AddFolder(string name, string containerClass = "IPF.Note")
    {
        var f = new PstFolder(W, name, containerClass); Folders.Add(f); return f;
    }

    (P P, List<P> Rcp, List<P> Att) Add(string cls, string subject, string body, DateTime t, params (ushort, object)[] x)
    {
        // The caller's extras come first and the base entries are appended after them. PC keeps
        // the first entry per id and Get returns the first present one, so an extra overrides a
        // base value; for example, AddMail's importance 2 wins over the base 1.
        var p = new P(x) { (0x001A, cls), (0x0037, subject), (0x0070, subject), (0x1000, body), (0x0E07, 1), (0x0017, 1), (0x0036, 0),
            (0x0039, t), (0x0E06, t), (0x3007, t), (0x3008, t) };
        // Returned so AddMail can fill the recipient and attachment lists of the stored tuple.
        var it = (p, new List<P>(), new List<P>()); Items.Add(it); return it;
    }

    public void AddMail(PstMail m)
    {
        // The flags value combines read bit 1 with 0x10 when attachments exist, so a read mail
        // with attachments gets 0x11; FProps counts an item as unread when bit 1 is clear. The
        // HTML body is stored as UTF-8 bytes, and categories as a multi-string under a named id; a
        // null body or an empty category list is dropped by Ok.
        var it = Add("IPM.Note", m.Subject, m.Body, m.Delivered, (0x0E07, (m.Read ? 1 : 0) | (m.Attachments.Count > 0 ? 0x10 : 0)),
            (0x0017, m.Importance), (0x0E1B, m.Attachments.Count > 0),
            (0x0C1A, m.From.Name), (0x0C1F, m.From.Address), (0x0C1E, "SMTP"), (0x5D01, m.From.Address),
            (0x0042, m.From.Name), (0x0065, m.From.Address), (0x0064, "SMTP"), (0x5D02, m.From.Address),
            (0x0E04, string.Join("; ", m.To.Select(r => r.Name))), (0x0E03, string.Join("; ", m.Cc.Select(r => r.Name))),
            (0x1013, m.BodyHtml == null ? null : Encoding.UTF8.GetBytes(m.BodyHtml)), (0x3FDE, 65001),
            (W.N(PstWriter.PsPublic, "Keywords"), m.Categories.ToArray()));
        // Recipient type 1 for each To entry and 2 for each Cc entry, one row per address.
        foreach (var (t, l) in new[] { (1, m.To), (2, m.Cc) })
            foreach (var (n, a) in l)
                it.Rcp.Add(new P { (0x0C15, t), (0x0FFE, 6), (0x3900, 0), (0x3001, n), (0x5FF6, n), (0x3002, "SMTP"), (0x3003, a), (0x39FE, a) });
        // The last entry numbers attachments from 0 in order, because it.Att.Count is read before
        // the new list is added.
        foreach (var (n, mime, d) in m.Attachments)
            it.Att.Add(new P { (0x0E20, d.Length), (0x3701, d), (0x3705, 1), (0x3707, n), (0x3704, n), (0x3001, n), (0x3703, Path.GetExtension(n)),
                (0x370E, mime), (0x370B, -1), (0x0FFE, 7), (0x0E21, it.Att.Count) });
    }

    /// <summary>
    /// Subjects run from prefix 1 to prefix count, even-numbered mails are read, and each mail
    /// arrives one hour after the previous one. For count 3, mail 1 is unread, 2 read and 3 unread.
    /// </summary>
    public void AddMails(int count, string subjectPrefix = "Mail")
    {
        for (int i = 1; i <= count; i++)
            AddMail(new PstMail { Subject = $"{subjectPrefix} {i}", Body = $"Body of {subjectPrefix.ToLower()} {i}", Read = i % 2 == 0,
                Delivered = new DateTime(2024, 2, 1, 8, 0, 0, DateTimeKind.Utc).AddHours(i), To = { ("Receiver", "receiver@example.com") } });
    }

    /// <summary>
    /// Start and end are stored twice, as named properties of the appointment set and as plain
    /// tags, and start doubles as the item time.
    /// </summary>
    public void AddAppointment(string subject, DateTime start, DateTime end, string location = null, string body = null, params string[] categories) =>
        Add("IPM.Appointment", subject, body, start, (W.N(PstWriter.Appt, 0x820D), start), (W.N(PstWriter.Appt, 0x820E), end),
            (W.N(PstWriter.Appt, 0x8208), location), (W.N(PstWriter.Appt, 0x8205), 2), (0x0060, start), (0x0061, end),
            (W.N(PstWriter.PsPublic, "Keywords"), categories));

    /// <summary>
    /// With no email, the address-type and display-string entries become null and are dropped, so
    /// only the name fields remain.
    /// </summary>
    public void AddContact(string displayName, string givenName, string surname, string email, string company = null,
        string mobilePhone = null, string businessPhone = null, string jobTitle = null) =>
        Add("IPM.Contact", displayName, null, new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc), (0x3001, displayName), (0x3A06, givenName),
            (0x3A11, surname), (0x3A16, company), (0x3A1C, mobilePhone), (0x3A08, businessPhone), (0x3A17, jobTitle),
            (W.N(PstWriter.Addr, 0x8083), email), (W.N(PstWriter.Addr, 0x8082), email == null ? null : "SMTP"),
            (W.N(PstWriter.Addr, 0x8080), email == null ? null : $"{displayName} ({email})"), (W.N(PstWriter.Addr, 0x8084), email));

    /// <summary>
    /// A missing start falls back to a fixed item time; the completed flag is true only when status
    /// is 2.
    /// </summary>
    public void AddTask(string subject, string body, DateTime? start, DateTime? due, double percentComplete = 0, int status = 0) =>
        Add("IPM.Task", subject, body, start ?? new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc), (W.N(PstWriter.Task, 0x8104), start),
            (W.N(PstWriter.Task, 0x8105), due), (W.N(PstWriter.Task, 0x8102), percentComplete), (W.N(PstWriter.Task, 0x8101), status),
            (W.N(PstWriter.Task, 0x811C), status == 2));

    /// <summary>
    /// Sticky notes carry one named value from the note set.
    /// </summary>
    public void AddNote(string subject, string body) =>
        Add("IPM.StickyNote", subject, body, new DateTime(2024, 1, 3, 0, 0, 0, DateTimeKind.Utc), (W.N(PstWriter.Note, 0x8B00), 3));
}

/// <summary>
/// Collects folders in memory and serializes them in Save. Node data becomes blocks first, then
/// come the node and block B-trees, the allocation maps, and finally the header at offset 0.
/// </summary>
public class PstWriter
{
    /// <summary>
    /// Property set GUIDs, used as the set part of named property keys in N.
    /// </summary>
    internal static readonly Guid PsPublic = new("00020329-0000-0000-c000-000000000046"), Appt = new("00062002-0000-0000-c000-000000000046"),
        Task = new("00062003-0000-0000-c000-000000000046"), Addr = new("00062004-0000-0000-c000-000000000046"), Note = new("0006200e-0000-0000-c000-000000000046");
    /// <summary>
    /// Record key bytes, written into the store object and into the root entry id.
    /// </summary>
    static readonly byte[] Uid = new Guid("4e4f5244-454c-4958-9053-54746573745f").ToByteArray();
    /// <summary>
    /// Distance between allocation map pages; Alloc keeps blocks off them, and Save writes one map
    /// per region.
    /// </summary>
    const long AM = 253952;
    /// <summary>
    /// Lookup table for reflected CRC-32; Crc starts at 0 and applies no final inversion.
    /// </summary>
    static readonly uint[] Tab = Enumerable.Range(0, 256).Select(i =>
    { uint c = (uint)i; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; return c; }).ToArray();

    readonly string name; readonly PstFolder top;
    readonly List<(Guid G, object K)> names = new();
    /// <summary>
    /// Writing state that each Save resets: the stream, the next free offset, the block id counter
    /// (which steps by 4) and the node index counter.
    /// </summary>
    MemoryStream f; long end; ulong nextB; uint nextN;
    /// <summary>
    /// Every written block, every node and every allocation; the allocations are later used to fill
    /// the allocation maps.
    /// </summary>
    List<(ulong Bid, long Ib, int Cb)> bbt; List<(uint Nid, ulong Data, ulong Sub, uint Parent)> nbt; List<(long Ib, int Size)> allocs;

    /// <summary>
    /// Registers two named properties first, so Keywords always gets 0x8000 and the note value
    /// 0x8001, whatever is added later.
    /// </summary>
    public PstWriter(string displayName) { name = displayName; top = new PstFolder(this, "Top of Personal Folders", null); N(PsPublic, "Keywords"); N(Note, 0x8B00); }

    public PstFolder AddFolder(string name, string containerClass = "IPF.Note") => top.AddFolder(name, containerClass);

    /// <summary>
    /// Returns 0x8000 plus the position of the (set, key) pair, adding the pair on first use. Equal
    /// pairs get the same id, whether the key is a string or a boxed number.
    /// </summary>
    internal ushort N(Guid g, object k)
    {
        int i = names.IndexOf((g, k)); if (i < 0) { names.Add((g, k)); i = names.Count - 1; }
        return (ushort)(0x8000 + i);
    }

    /// <summary>
    /// Node data D is split into blocks of Chunk bytes when it is too large, and Subs become the
    /// node's subnode tree.
    /// </summary>
    class Node { internal uint Nid, Parent; internal byte[] D; internal int Chunk = 8176; internal List<Node> Subs = new(); }

    /// <summary>
    /// Heap-on-node builder; small items get heap ids, and large ones become subnodes of the owning
    /// node.
    /// </summary>
    class Heap(PstWriter w, Node n)
    {
        readonly List<byte[]> a = new(); int used;
        internal uint Add(byte[] d, bool force = false, int chunk = 8176)
        {
            // Unless forced, an item over 3580 bytes becomes a subnode, as does one that would
            // push the heap, offset table included, past 7400 bytes. The 5000-byte sample
            // attachment takes this path.
            if (!force && (d.Length > 3580 || used + d.Length + 2 * a.Count > 7400))
            {
                var s = new Node { Nid = w.NewNid(0x1F), D = d, Chunk = chunk }; n.Subs.Add(s); return s.Nid;
            }
            // The heap id is the 1-based item index shifted by 5, so the first item gets 0x20 and
            // the second 0x40.
            a.Add(d); used += d.Length; return (uint)a.Count << 5;
        }
        internal byte[] Build(byte sig, uint root)
        {
            // Starts with 12 blank bytes for the header, then places the items back to back and
            // records each offset.
            var o = new List<byte>(new byte[12]); var offs = new List<int>();
            foreach (var x in a) { offs.Add(o.Count); o.AddRange(x); }
            // An extra end offset closes the last item, and an odd length gets one pad byte so the
            // offset table is aligned.
            offs.Add(o.Count); if (o.Count % 2 == 1) o.Add(0);
            var r = new byte[o.Count + 4 + 2 * offs.Count]; o.CopyTo(r);
            // The header holds the offset of the offset table, 0xEC, the signature passed in (0xBC
            // for contexts, 0x7C for tables) and the root heap id.
            Put(r, 0, (ulong)o.Count, 2); r[2] = 0xEC; r[3] = sig; Put(r, 4, root, 4);
            Put(r, o.Count, (ulong)a.Count, 2);
            for (int i = 0; i < offs.Count; i++) Put(r, o.Count + 4 + 2 * i, (ulong)offs[i], 2);
            return r;
        }
    }

    /// <summary>
    /// The index is shifted by 5 with the type in the low bits; Save starts the index at 0x402, so
    /// the first NewNid(2) is 0x8042.
    /// </summary>
    uint NewNid(uint type) => nextN++ << 5 | type;

    /// <summary>
    /// Put writes little-endian into an array, and U appends little-endian to a list.
    /// </summary>
    static void Put(byte[] b, int o, ulong v, int n) { for (int i = 0; i < n; i++) b[o + i] = (byte)(v >> 8 * i); }
    static void U(List<byte> l, ulong v, int n) { for (int i = 0; i < n; i++) l.Add((byte)(v >> 8 * i)); }
    static uint Crc(byte[] b, int o, int n) { uint c = 0; for (int i = 0; i < n; i++) c = Tab[(c ^ b[o + i]) & 0xFF] ^ (c >> 8); return c; }
    /// <summary>
    /// Block and page signature: the offset XOR the id, folded to 16 bits.
    /// </summary>
    static ushort Sig(long ib, ulong bid) { ulong x = (ulong)ib ^ bid; return (ushort)((x >> 16) ^ x); }

    /// <summary>
    /// Property type per CLR type; byte arrays, and anything else, map to binary.
    /// </summary>
    static ushort T(object v) => v switch { int => 3, bool => 0xB, DateTime => 0x40, double => 5, string => 0x1F, string[] => 0x101F, _ => 0x102 };
    /// <summary>
    /// Row width of a column; fixed types use their size, and variable types take 4 bytes for a
    /// heap id.
    /// </summary>
    static int Size(ushort t) => t switch { 3 => 4, 0xB => 1, 0x40 or 5 => 8, _ => 4 };
    /// <summary>
    /// Null, empty strings and empty string arrays count as absent everywhere.
    /// </summary>
    static bool Ok(object v) => v is not (null or "" or string[] { Length: 0 });
    static object Get(P p, ushort id) => p.FirstOrDefault(x => x.Id == id && Ok(x.V)).V;

    static byte[] Enc(object v)
    {
        switch (v)
        {
            case int i: return BitConverter.GetBytes(i);
            case bool b: return new[] { (byte)(b ? 1 : 0) };
            // Dates are stored as UTC file times.
            case DateTime d: return BitConverter.GetBytes(d.ToFileTimeUtc());
            case double x: return BitConverter.GetBytes(x);
            case string s: return Encoding.Unicode.GetBytes(s);
            case string[] m:
                // Multi-string layout: a count, one offset per string measured from the start,
                // then the UTF-16 strings. For {"ab","c"} the offsets are 12 and 16, and the blob
                // is 18 bytes.
                var l = new List<byte>(); U(l, (ulong)m.Length, 4); int o = 4 + 4 * m.Length;
                foreach (var s in m) { U(l, (ulong)o, 4); o += 2 * s.Length; }
                foreach (var s in m) l.AddRange(Encoding.Unicode.GetBytes(s));
                return l.ToArray();
            default: return (byte[])v;
        }
    }

    /// <summary>
    /// BTH header: 0xB5, key size, entry size and the heap id of the root.
    /// </summary>
    static byte[] Bth(byte cbKey, byte cbEnt, uint root) { var b = new byte[8]; b[0] = 0xB5; b[1] = cbKey; b[2] = cbEnt; Put(b, 4, root, 4); return b; }

    /// <summary>
    /// Property context; the first value per id wins, absent values are dropped, and entries are
    /// sorted by id as the BTH needs.
    /// </summary>
    Node PC(uint nid, uint parent, P props)
    {
        var ps = props.Where(p => Ok(p.V)).GroupBy(p => p.Id).Select(g => g.First()).OrderBy(p => p.Id).ToList();
        var n = new Node { Nid = nid, Parent = parent }; var h = new Heap(this, n);
        var leaf = new byte[8 * ps.Count];
        // The leaf array is put on the heap before it is filled, and the heap keeps the reference,
        // so the writes below still reach the built output. With properties, the leaf gets 0x20
        // and the header 0x40; an empty context has root 0.
        uint root = h.Add(Bth(2, 6, ps.Count > 0 ? h.Add(leaf, true) : 0), true);
        for (int i = 0; i < ps.Count; i++)
        {
            var (id, v) = ps[i]; ushort t = T(v);
            Put(leaf, 8 * i, id, 2); Put(leaf, 8 * i + 2, t, 2);
            // Ints and bools sit inline in the 4-byte slot; everything else stores the heap id or
            // subnode id returned by Add.
            Put(leaf, 8 * i + 4, v switch { int x => (uint)x, bool b => b ? 1u : 0, _ => h.Add(Enc(v)) }, 4);
        }
        n.D = h.Build(0xBC, root); return n;
    }

    /// <summary>
    /// Table context; two leading columns hold the row id and a constant 1, and the other columns
    /// are ordered by width, widest first.
    /// </summary>
    Node TC(uint nid, (ushort Id, ushort T)[] cols0, IEnumerable<(uint Id, P P)> rows0)
    {
        var rows = rows0.ToList(); var n = new Node { Nid = nid }; var h = new Heap(this, n);
        var cols = new (ushort Id, ushort T)[] { (0x67F2, 3), (0x67F3, 3) }.Concat(cols0.OrderByDescending(c => Size(c.T))).ToArray();
        var ib = new int[cols.Length]; int rs = 0;
        for (int i = 0; i < cols.Length; i++) { ib[i] = rs; rs += Size(cols[i].T); }
        // Worked for ContCols, 8 bytes of fixed columns plus three 8-byte and eight 4-byte columns
        // make 64. Two bitmap bytes for 13 columns then give 66-byte rows. HierCols has a 1-byte
        // column, giving b4 24, b1 25 and 26-byte rows.
        int b4 = cols.Where(c => Size(c.T) >= 4).Sum(c => Size(c.T)), b1 = rs; rs += (cols.Length + 7) / 8;
        var idx = new byte[8 * rows.Count];
        // Row index BTH mapping a 4-byte row id to a 4-byte row position; idx and info are filled
        // in after being added.
        uint bth = h.Add(Bth(4, 4, rows.Count > 0 ? h.Add(idx, true) : 0), true);
        var info = new byte[22 + 8 * cols.Length]; uint infoHid = h.Add(info, true);
        var mx = new byte[rows.Count * rs];
        for (int r = 0; r < rows.Count; r++)
            for (int c = 0; c < cols.Length; c++)
            {
                var v = c == 0 ? (int)rows[r].Id : c == 1 ? 1 : Get(rows[r].P, cols[c].Id);
                // A missing value, or one whose type doesn't match the column, leaves the cell
                // empty with its bit clear.
                if (v == null || T(v) != cols[c].T) continue;
                // Existence bits go MSB first, so column 9 sets 0x40 in the second bitmap byte.
                int o = r * rs + ib[c]; mx[r * rs + b1 + c / 8] |= (byte)(0x80 >> c % 8);
                // Fixed-size values are copied inline; strings and binaries store a heap id.
                if (v is int or bool or DateTime or double) Enc(v).CopyTo(mx, o); else Put(mx, o, h.Add(Enc(v)), 4);
            }
        // The index lists row ids in ascending order, each pointing at the row's place in the
        // matrix.
        var sorted = rows.Select((x, i) => (x.Id, i)).OrderBy(x => x.Id).ToList();
        for (int i = 0; i < sorted.Count; i++) { Put(idx, 8 * i, sorted[i].Id, 4); Put(idx, 8 * i + 4, (ulong)sorted[i].i, 4); }
        info[0] = 0x7C; info[1] = (byte)cols.Length; Put(info, 2, (ulong)b4, 2); Put(info, 4, (ulong)b4, 2); Put(info, 6, (ulong)b1, 2);
        Put(info, 8, (ulong)rs, 2); Put(info, 10, bth, 4);
        // The row matrix goes on the heap or, when large, into a subnode split at whole rows; with
        // 66-byte rows each block holds 123 rows, or 8118 bytes.
        Put(info, 14, rows.Count > 0 ? h.Add(mx, false, 8176 / rs * rs) : 0, 4);
        // Column descriptors are sorted by tag, with the id in the high 16 bits and the type in
        // the low 16.
        var order = Enumerable.Range(0, cols.Length).OrderBy(c => (uint)cols[c].Id << 16 | cols[c].T).ToList();
        for (int i = 0; i < order.Count; i++)
        {
            int c = order[i], o = 22 + 8 * i;
            // Each descriptor holds the tag, row offset, width and the column's bitmap position.
            Put(info, o, (uint)cols[c].Id << 16 | cols[c].T, 4); Put(info, o + 4, (ulong)ib[c], 2); info[o + 6] = (byte)Size(cols[c].T); info[o + 7] = (byte)c;
        }
        n.D = h.Build(0x7C, infoHid); return n;
    }

    /// <summary>
    /// Columns of the hierarchy, contents, recipient and attachment tables.
    /// </summary>
    static readonly (ushort, ushort)[] HierCols = { (0x3001, 0x1F), (0x3602, 3), (0x3603, 3), (0x360A, 0xB), (0x3613, 0x1F) },
        ContCols = { (0x0017, 3), (0x001A, 0x1F), (0x0036, 3), (0x0037, 0x1F), (0x0039, 0x40), (0x0042, 0x1F), (0x0E03, 0x1F), (0x0E04, 0x1F),
            (0x0E06, 0x40), (0x0E07, 3), (0x3008, 0x40) },
        RcpCols = { (0x0C15, 3), (0x0FFE, 3), (0x3001, 0x1F), (0x3002, 0x1F), (0x3003, 0x1F), (0x3900, 3), (0x39FE, 0x1F), (0x5FF6, 0x1F) },
        AttCols = { (0x0E20, 3), (0x3704, 0x1F), (0x3705, 3), (0x370B, 3) };

    /// <summary>
    /// Folder properties: name, item and unread counts, and whether subfolders exist. Every item
    /// carries the flags value from Add, so the cast always has a value to read.
    /// </summary>
    static P FProps(PstFolder f) => new() { (0x3001, f.Name), (0x3602, f.Items.Count), (0x3603, f.Items.Count(i => ((int)Get(i.P, 0x0E07) & 1) == 0)),
        (0x360A, f.Folders.Count > 0), (0x3613, f.Class) };

    /// <summary>
    /// Writes one folder and recurses. Subfolder and message ids are handed out first so the tables
    /// can list them. Then come the folder context, hierarchy table (nid + 11), contents table
    /// (+12) and an empty table (+13), followed by each message and finally the subfolders. For
    /// 0x8022 the hierarchy table is 0x802D.
    /// </summary>
    void Folder(PstFolder fo, uint parent, List<Node> nodes)
    {
        foreach (var s in fo.Folders) s.Nid = NewNid(2);
        var mids = fo.Items.Select(_ => NewNid(4)).ToList();
        nodes.Add(PC(fo.Nid, parent, FProps(fo)));
        nodes.Add(TC(fo.Nid + 11, HierCols, fo.Folders.Select(s => (s.Nid, FProps(s)))));
        nodes.Add(TC(fo.Nid + 12, ContCols, fo.Items.Select((it, i) => (mids[i], it.P))));
        nodes.Add(TC(fo.Nid + 13, ContCols, []));
        for (int i = 0; i < mids.Count; i++)
        {
            var (p, rcp, att) = fo.Items[i]; var m = PC(mids[i], fo.Nid, p);
            // Each message has a recipient table at the fixed subnode id 0x692, with rows keyed by
            // position.
            m.Subs.Add(TC(0x692, RcpCols, rcp.Select((r, j) => ((uint)j, r))));
            if (att.Count > 0)
            {
                // Attachments get their own contexts under the message, plus a table at 0x671 that
                // lists them by id.
                var aids = att.Select(_ => NewNid(5)).ToList();
                for (int j = 0; j < att.Count; j++) m.Subs.Add(PC(aids[j], 0, att[j]));
                m.Subs.Add(TC(0x671, AttCols, att.Select((a, j) => (aids[j], a))));
            }
            nodes.Add(m);
        }
        foreach (var s in fo.Folders) Folder(s, fo.Nid, nodes);
    }

    /// <summary>
    /// Builds the name-to-id map from 251 buckets, a GUID stream without the public set, one 8-byte
    /// entry per named property, a string stream, and one property per non-empty bucket.
    /// </summary>
    P NameMap()
    {
        var guids = names.Select(x => x.G).Where(g => g != PsPublic).Distinct().ToList();
        List<byte> ent = new(), str = new(); var bk = new SortedDictionary<int, List<byte>>();
        for (int i = 0; i < names.Count; i++)
        {
            var (g, k) = names[i]; uint id, hash; int s = k is string ? 1 : 0;
            // A string key uses its offset into the string stream as id and the CRC of its UTF-16
            // bytes as hash; each string is length-prefixed and padded to 4 bytes.
            if (k is string ks) { var b = Encoding.Unicode.GetBytes(ks); id = (uint)str.Count; hash = Crc(b, 0, b.Length); U(str, (ulong)b.Length, 4); str.AddRange(b); while (str.Count % 4 != 0) str.Add(0); }
            else id = hash = (uint)(int)k;
            // The set index is 2 for the public set and 3 onward for the others in stream order,
            // shifted left with the string flag in bit 0. Keywords gives 5, and the note set's
            // numeric key gives 6.
            uint fld = (uint)((g == PsPublic ? 2 : 3 + guids.IndexOf(g)) << 1 | s);
            // Entry position i matches the named id handed out by N, 0x8000 + i.
            U(ent, id, 4); U(ent, fld, 2); U(ent, (ulong)i, 2);
            // The bucket is (hash XOR field) mod 251, and bucket properties are numbered 0x1000
            // plus the bucket.
            int bi = (int)((hash ^ fld) % 251);
            if (!bk.ContainsKey(bi)) bk[bi] = new();
            U(bk[bi], hash, 4); U(bk[bi], fld, 2); U(bk[bi], (ulong)i, 2);
        }
        var p = new P { (0x0001, 251), (0x0002, guids.SelectMany(g => g.ToByteArray()).ToArray()), (0x0003, ent.ToArray()), (0x0004, str.ToArray()) };
        foreach (var (b, l) in bk) p.Add(((ushort)(0x1000 + b), l.ToArray()));
        return p;
    }

    /// <summary>
    /// Rounds the offset up to align. If the block would then overlap the map pages at the start of
    /// its region (1024 bytes every eighth region, else 512), it is moved past them. Save starts at
    /// 0x4800, right after the first region's 1024 reserved bytes.
    /// </summary>
    long Alloc(int size, int align)
    {
        long p = (end + align - 1) / align * align, k = (p + size - 1 - 0x4400) / AM, a = 0x4400 + k * AM, r = k % 8 == 0 ? 1024 : 512;
        if (p < a + r && p + size > a) p = (a + r + align - 1) / align * align;
        end = p + size; allocs.Add((p, size)); return p;
    }

    ulong Block(byte[] d, bool intern)
    {
        // Ids step by 4, and bit 2 marks internal blocks such as lists and subnode trees.
        ulong bid = nextB | (intern ? 2UL : 0); nextB += 4;
        // Data plus a 16-byte trailer, rounded up to 64; 100 data bytes take 128.
        int size = (d.Length + 16 + 63) & ~63; long ib = Alloc(size, 64);
        var b = new byte[size]; d.CopyTo(b, 0);
        // The trailer holds the data length, signature, CRC of the data and block id; the block
        // tree records the unpadded length.
        Put(b, size - 16, (ulong)d.Length, 2); Put(b, size - 14, Sig(ib, bid), 2); Put(b, size - 12, Crc(d, 0, d.Length), 4); Put(b, size - 8, bid, 8);
        f.Position = ib; f.Write(b); bbt.Add((bid, ib, d.Length)); return bid;
    }

    ulong Data(byte[] d, int chunk)
    {
        // Up to 8176 bytes fit in one block. Larger data gets an internal list block with a count
        // and total size, followed by one block id per chunk. 20000 bytes in 8176-byte chunks make
        // three blocks, the last holding 3648 bytes.
        if (d.Length <= 8176) return Block(d, false);
        var x = new List<byte> { 1, 1 }; int cnt = (d.Length + chunk - 1) / chunk; U(x, (ulong)cnt, 2); U(x, (ulong)d.Length, 4);
        for (int o = 0; o < d.Length; o += chunk) U(x, Block(d[o..Math.Min(d.Length, o + chunk)], false), 8);
        return Block(x.ToArray(), true);
    }

    ulong Subs(List<Node> s)
    {
        if (s.Count == 0) return 0;
        s = s.OrderBy(c => c.Nid).ToList();
        // Up to 340 entries fit in one leaf block; more get an intermediate level with one entry
        // per group of 340, each pointing at a recursive Subs block, so 700 subnodes give 3
        // groups. A leaf entry holds the subnode id, its data block and its own subnode tree,
        // written depth-first.
        bool si = s.Count > 340; var b = new List<byte> { 2, (byte)(si ? 1 : 0) }; U(b, (ulong)(si ? (s.Count + 339) / 340 : s.Count), 2); U(b, 0, 4);
        if (si)
            for (int i = 0; i < s.Count; i += 340) { U(b, s[i].Nid, 8); U(b, Subs(s.GetRange(i, Math.Min(340, s.Count - i))), 8); }
        else foreach (var c in s) { U(b, c.Nid, 8); U(b, Data(c.D, c.Chunk), 8); U(b, Subs(c.Subs), 8); }
        return Block(b.ToArray(), true);
    }

    (ulong Bid, long Ib) BT(List<(ulong Key, byte[] E)> ents, byte ptype, int cbEnt)
    {
        // Builds a B-tree bottom-up. A page holds 488 bytes of entries, which is 15 node entries
        // of 32 bytes or 20 block entries of 24. Each page's first key goes up as a 24-byte entry,
        // and the loop ends when one page is left, returning its id and offset. An empty list
        // still writes one empty page.
        for (int level = 0; ; level++, cbEnt = 24)
        {
            int max = 488 / cbEnt; var up = new List<(ulong, byte[])>(); (ulong, long) last = default;
            for (int i = 0; i < Math.Max(1, ents.Count); i += max)
            {
                var ch = ents.Skip(i).Take(max).ToList(); var pg = new byte[512];
                for (int j = 0; j < ch.Count; j++) ch[j].E.CopyTo(pg, j * cbEnt);
                pg[488] = (byte)ch.Count; pg[489] = (byte)max; pg[490] = (byte)cbEnt; pg[491] = (byte)level;
                // Pages use the same id counter without the internal bit and are aligned to 512.
                ulong bid = nextB; nextB += 4; long ib = Alloc(512, 512);
                Page(pg, ptype, ib, bid, true); last = (bid, ib);
                var e = new byte[24]; Put(e, 0, ch.Count > 0 ? ch[0].Key : 0, 8); Put(e, 8, bid, 8); Put(e, 16, (ulong)ib, 8); up.Add((ch.Count > 0 ? ch[0].Key : 0, e));
            }
            if (up.Count == 1) return last;
            ents = up;
        }
    }

    void Page(byte[] pg, byte t, long ib, ulong bid, bool sig)
    {
        // Page trailer: the type twice, a signature only when asked (map pages skip it), a CRC
        // over the first 496 bytes, and the page id.
        pg[496] = pg[497] = t; if (sig) Put(pg, 498, Sig(ib, bid), 2); Put(pg, 500, Crc(pg, 0, 496), 4); Put(pg, 504, bid, 8);
        f.Position = ib; f.Write(pg);
    }

    public void Save(string path)
    {
        // Data starts at 0x4800, after the header and the first region's map pages; the node index
        // starts at 0x402.
        f = new MemoryStream(); end = 0x4800; nextB = 4; nextN = 0x402; bbt = new(); nbt = new(); allocs = new();
        // A root folder at fixed id 0x122, which is its own parent, holds the named top folder at
        // 0x8022.
        var root = new PstFolder(this, null, null) { Nid = 0x122 }; root.Folders.Add(top);
        var nodes = new List<Node>();
        foreach (var s in root.Folders) s.Nid = 0x8022;
        nodes.Add(PC(0x122, 0x122, FProps(root)));
        nodes.Add(TC(0x122 + 11, HierCols, new[] { (top.Nid, FProps(top)) }));
        nodes.Add(TC(0x122 + 12, ContCols, [])); nodes.Add(TC(0x122 + 13, ContCols, []));
        Folder(top, 0x122, nodes);
        // Entry id of the top folder, with the record key at bytes 4 to 19 and the node id at byte
        // 20.
        var eid = new byte[24]; Uid.CopyTo(eid, 4); Put(eid, 20, 0x8022, 4);
        nodes.Add(PC(0x21, 0, new P { (0x0FF9, Uid), (0x3001, name), (0x35E0, eid), (0x35DF, 1) }));
        nodes.Add(PC(0x61, 0, NameMap()));
        // All node data and subnode trees are written first, because B-tree entries need their
        // final block ids.
        foreach (var n in nodes) nbt.Add((n.Nid, Data(n.D, n.Chunk), Subs(n.Subs), n.Parent));
        // Block tree entries hold the id, offset, unpadded size and a reference count of 2, sorted
        // by id.
        var bb = bbt.OrderBy(x => x.Bid).Select(x => { var e = new byte[24]; Put(e, 0, x.Bid, 8); Put(e, 8, (ulong)x.Ib, 8); Put(e, 16, (ulong)x.Cb, 2); Put(e, 18, 2, 2); return (x.Bid, e); }).ToList();
        var nb = nbt.OrderBy(x => x.Nid).Select(x => { var e = new byte[32]; Put(e, 0, x.Nid, 8); Put(e, 8, x.Data, 8); Put(e, 16, x.Sub, 8); Put(e, 24, x.Parent, 4); return ((ulong)x.Nid, e); }).ToList();
        var (nbtBid, nbtIb) = BT(nb, 0x81, 32); var (bbtBid, bbtIb) = BT(bb, 0x80, 24);
        // The file end is rounded up to 512, and nAm is the number of map regions covering it.
        long eof = (end + 511) / 512 * 512; f.SetLength(eof);
        long nAm = (eof - 0x4400 + AM - 1) / AM, free = 0;
        for (long k = 0; k < nAm; k++)
        {
            // Each region's own map pages count as used; every eighth region also writes a page
            // map with all bits set.
            long a = 0x4400 + k * AM; var pg = new byte[512]; allocs.Add((a, k % 8 == 0 ? 1024 : 512));
            if (k % 8 == 0) { var pm = new byte[512]; Array.Fill(pm, (byte)0xFF, 0, 496); Page(pm, 0x83, a + 512, (ulong)a + 512, false); }
            // Marks every 64-byte slot of each allocation that starts in this region, MSB first
            // per byte.
            foreach (var (ib, sz) in allocs.Where(x => x.Ib >= a && x.Ib < a + AM))
                for (long s = (ib - a) / 64; s < (ib - a + sz) / 64; s++) pg[s / 8] |= (byte)(0x80 >> (int)(s % 8));
            // Free space is the sum of clear bits across all map pages, 64 bytes each.
            free += pg.Take(496).Sum(x => 8 - System.Numerics.BitOperations.PopCount(x)) * 64L;
            Page(pg, 0x84, a, (ulong)a, false);
        }
        var h = new byte[564];
        "!BDN"u8.CopyTo(h); h[8] = 0x53; h[9] = 0x4D; h[10] = 23; h[12] = 19; h[14] = h[15] = 1;
        Put(h, 32, nextB, 8); Put(h, 40, 1, 4);
        // All 32 node counters are set to the next free index.
        for (int i = 0; i < 32; i++) Put(h, 44 + 4 * i, nextN, 4);
        // File end, offset of the last map page, and free bytes.
        Put(h, 184, (ulong)eof, 8); Put(h, 192, (ulong)(0x4400 + (nAm - 1) * AM), 8); Put(h, 200, (ulong)free, 8);
        // Roots of the node and block B-trees, each as a page id and offset.
        Put(h, 216, nbtBid, 8); Put(h, 224, (ulong)nbtIb, 8); Put(h, 232, bbtBid, 8); Put(h, 240, (ulong)bbtIb, 8); h[248] = 2;
        for (int i = 256; i < 512; i++) h[i] = 0xFF;
        h[512] = 0x80; Put(h, 516, nextB, 8);
        // Both header CRCs are computed last, over different ranges, once every field they cover
        // is set.
        Put(h, 4, Crc(h, 8, 471), 4); Put(h, 524, Crc(h, 8, 516), 4);
        f.Position = 0; f.Write(h);
        File.WriteAllBytes(path, f.ToArray());
    }

    /// <summary>A new PST in the folder: the sample, or what fill puts into it.</summary>
    public static string Write(string dir, Action<PstWriter> fill = null)
    {
        // A random file name lets several PSTs share one folder.
        var path = Path.Combine(dir, $"{Guid.NewGuid():N}.pst");
        // Without fill the sample is written; with fill, an empty store named "Test" is populated
        // by the caller.
        if (fill == null) WriteSample(path);
        else { var w = new PstWriter("Test"); fill(w); w.Save(path); }
        return path;
    }

    /// <summary>
    /// The sample the migration tests check against: three inbox mails, a subfolder mail, a sent
    /// mail, three appointments, two contacts, two tasks and one note. Of the inbox mails, one has
    /// two attachments, importance 2 and categories, and another has an HTML body.
    /// </summary>
    public static void WriteSample(string path)
    {
        var pst = new PstWriter("Test Personal Folders");
        var inbox = pst.AddFolder("Inbox");
        var ann = ("Ann Archer", "ann.archer@example.com"); var bob = ("Bob Baker", "bob.baker@example.com"); var me = ("Test User", "test.user@example.com");
        // The 5000 bytes of the second attachment are i*7 truncated to a byte, so size and content
        // can be checked after the round trip.
        inbox.AddMail(new PstMail { Subject = "Quarterly report", From = ann, To = { me }, Cc = { bob }, Body = "Please find the quarterly report attached.",
            Read = true, Delivered = new(2024, 3, 4, 8, 30, 0, DateTimeKind.Utc), Importance = 2, Categories = { "Work", "Reports" },
            Attachments = { ("report.txt", "text/plain", Encoding.UTF8.GetBytes("Quarterly numbers: 1, 2, 3\n")),
                ("chart.png", "image/png", Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray()) } });
        inbox.AddMail(new PstMail { Subject = "Lunch on Friday", From = bob, To = { me, ann }, Body = "Shall we meet for lunch on Friday at noon?",
            BodyHtml = "<html><body><p>Shall we meet for <b>lunch</b> on Friday at noon?</p></body></html>", Delivered = new(2024, 3, 5, 11, 15, 0, DateTimeKind.Utc) });
        inbox.AddMail(new PstMail { Subject = "Project kickoff", From = ann, To = { me }, Cc = { bob, ("Carol Cook", "carol.cook@example.com") },
            Body = "The project kickoff is next Monday.", Read = true, Delivered = new(2024, 3, 6, 14, 0, 0, DateTimeKind.Utc) });
        inbox.AddFolder("Projects").AddMail(new PstMail { Subject = "Project plan", From = bob, To = { me }, Body = "Here is the project plan draft.",
            Delivered = new(2024, 3, 7, 9, 45, 0, DateTimeKind.Utc) });
        pst.AddFolder("Sent Items").AddMail(new PstMail { Subject = "Re: Lunch on Friday", From = me, To = { bob }, Body = "Friday at noon works for me.",
            Read = true, Delivered = new(2024, 3, 5, 12, 0, 0, DateTimeKind.Utc) });
        var cal = pst.AddFolder("Calendar", "IPF.Appointment");
        cal.AddAppointment("Team meeting", new(2024, 3, 11, 9, 0, 0, DateTimeKind.Utc), new(2024, 3, 11, 10, 0, 0, DateTimeKind.Utc), "Room 1", "Weekly team meeting.", "Work");
        cal.AddAppointment("Dentist", new(2024, 3, 12, 14, 0, 0, DateTimeKind.Utc), new(2024, 3, 12, 15, 30, 0, DateTimeKind.Utc), "Main Street 5", "Check-up.");
        cal.AddAppointment("Review", new(2024, 3, 14, 11, 0, 0, DateTimeKind.Utc), new(2024, 3, 14, 12, 0, 0, DateTimeKind.Utc), "Room 2", "Code review.");
        var con = pst.AddFolder("Contacts", "IPF.Contact");
        con.AddContact("Ann Archer", "Ann", "Archer", "ann.archer@example.com", "Contoso", "+1 555 0101", "+1 555 0100", "Manager");
        con.AddContact("Bob Baker", "Bob", "Baker", "bob.baker@example.com", "Fabrikam", "+1 555 0202");
        var tasks = pst.AddFolder("Tasks", "IPF.Task");
        tasks.AddTask("Write report", "Write the quarterly report.", new(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc), new(2024, 3, 8, 0, 0, 0, DateTimeKind.Utc), 0.5, 1);
        tasks.AddTask("Book flights", "Book the flights.", new(2024, 3, 2, 0, 0, 0, DateTimeKind.Utc), new(2024, 3, 9, 0, 0, 0, DateTimeKind.Utc), 1.0, 2);
        pst.AddFolder("Notes", "IPF.StickyNote").AddNote("Shopping list", "Milk, bread, eggs");
        pst.Save(path);
    }
}
