// Stand-in for Aspose.Email (not served by any registry here): reads PST files through Debian's libpff (libpff.so.1).
// This file: the libpff P/Invoke calls and the per-file reader (one lock per file serializes every libpff call).
using System.Runtime.InteropServices;
using System.Text;
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Pst;

internal static class Pff
{
    const string L = "libpff.so.1";
    [DllImport(L)] public static extern int libpff_file_initialize(out IntPtr f, out IntPtr e);
    [DllImport(L)] public static extern int libpff_file_open(IntPtr f, byte[] name, int flags, out IntPtr e);
    [DllImport(L)] public static extern int libpff_file_close(IntPtr f, out IntPtr e);
    [DllImport(L)] public static extern int libpff_file_free(ref IntPtr f, out IntPtr e);
    [DllImport(L)] public static extern int libpff_file_get_message_store(IntPtr f, out IntPtr i, out IntPtr e);
    [DllImport(L)] public static extern int libpff_file_get_root_folder(IntPtr f, out IntPtr i, out IntPtr e);
    [DllImport(L)] public static extern int libpff_file_get_item_by_identifier(IntPtr f, uint id, out IntPtr i, out IntPtr e);
    [DllImport(L)] public static extern int libpff_item_free(ref IntPtr i, out IntPtr e);
    [DllImport(L)] public static extern int libpff_item_get_identifier(IntPtr i, out uint id, out IntPtr e);
    [DllImport(L)] public static extern int libpff_item_get_number_of_record_sets(IntPtr i, out int n, out IntPtr e);
    [DllImport(L)] public static extern int libpff_item_get_record_set_by_index(IntPtr i, int x, out IntPtr rs, out IntPtr e);
    [DllImport(L)] public static extern int libpff_record_set_free(ref IntPtr rs, out IntPtr e);
    [DllImport(L)] public static extern int libpff_record_set_get_number_of_entries(IntPtr rs, out int n, out IntPtr e);
    [DllImport(L)] public static extern int libpff_record_set_get_entry_by_index(IntPtr rs, int x, out IntPtr re, out IntPtr e);
    [DllImport(L)] public static extern int libpff_record_entry_free(ref IntPtr re, out IntPtr e);
    [DllImport(L)] public static extern int libpff_record_entry_get_entry_type(IntPtr re, out uint t, out IntPtr e);
    [DllImport(L)] public static extern int libpff_record_entry_get_value_type(IntPtr re, out uint t, out IntPtr e);
    [DllImport(L)] public static extern int libpff_record_entry_get_name_to_id_map_entry(IntPtr re, out IntPtr m, out IntPtr e);
    [DllImport(L)] public static extern int libpff_record_entry_get_data_size(IntPtr re, out nuint n, out IntPtr e);
    [DllImport(L)] public static extern int libpff_record_entry_get_data(IntPtr re, byte[] d, nuint n, out IntPtr e);
    [DllImport(L)] public static extern int libpff_record_entry_get_data_as_utf8_string_size(IntPtr re, out nuint n, out IntPtr e);
    [DllImport(L)] public static extern int libpff_record_entry_get_data_as_utf8_string(IntPtr re, byte[] d, nuint n, out IntPtr e);
    [DllImport(L)] public static extern int libpff_name_to_id_map_entry_get_type(IntPtr m, out byte t, out IntPtr e);
    [DllImport(L)] public static extern int libpff_name_to_id_map_entry_get_number(IntPtr m, out uint n, out IntPtr e);
    [DllImport(L)] public static extern int libpff_name_to_id_map_entry_get_utf8_string_size(IntPtr m, out nuint n, out IntPtr e);
    [DllImport(L)] public static extern int libpff_name_to_id_map_entry_get_utf8_string(IntPtr m, byte[] d, nuint n, out IntPtr e);
    [DllImport(L)] public static extern int libpff_name_to_id_map_entry_get_guid(IntPtr m, byte[] g, nuint n, out IntPtr e);
    [DllImport(L)] public static extern int libpff_folder_get_number_of_sub_folders(IntPtr i, out int n, out IntPtr e);
    [DllImport(L)] public static extern int libpff_folder_get_sub_folder(IntPtr i, int x, out IntPtr s, out IntPtr e);
    [DllImport(L)] public static extern int libpff_folder_get_number_of_sub_messages(IntPtr i, out int n, out IntPtr e);
    [DllImport(L)] public static extern int libpff_folder_get_sub_message(IntPtr i, int x, out IntPtr s, out IntPtr e);
    [DllImport(L)] public static extern int libpff_message_get_recipients(IntPtr i, out IntPtr r, out IntPtr e);
    [DllImport(L)] public static extern int libpff_message_get_number_of_attachments(IntPtr i, out int n, out IntPtr e);
    [DllImport(L)] public static extern int libpff_message_get_attachment(IntPtr i, int x, out IntPtr a, out IntPtr e);
    [DllImport(L)] public static extern int libpff_message_get_rtf_body_size(IntPtr i, out nuint n, out IntPtr e);
    [DllImport(L)] public static extern int libpff_message_get_rtf_body(IntPtr i, byte[] d, nuint n, out IntPtr e);
    [DllImport(L)] public static extern int libpff_attachment_get_type(IntPtr a, out int t, out IntPtr e);
    [DllImport(L)] public static extern int libpff_attachment_get_data_size(IntPtr a, out ulong n, out IntPtr e);
    [DllImport(L)] public static extern long libpff_attachment_data_seek_offset(IntPtr a, long o, int whence, out IntPtr e);
    [DllImport(L)] public static extern nint libpff_attachment_data_read_buffer(IntPtr a, byte[] b, nuint n, out IntPtr e);
    [DllImport(L)] public static extern int libpff_attachment_get_item(IntPtr a, out IntPtr i, out IntPtr e);
    [DllImport(L)] public static extern int libpff_error_sprint(IntPtr e, byte[] s, nuint n);
    [DllImport(L)] public static extern void libpff_error_free(ref IntPtr e);

    /// <summary>True when a call returned 1; frees any error it made.</summary>
    public static bool Ok(int r, ref IntPtr e) { if (e != IntPtr.Zero) libpff_error_free(ref e); e = IntPtr.Zero; return r == 1; }
    public static void Free(IntPtr i) { if (i != IntPtr.Zero) { libpff_item_free(ref i, out var e); Ok(0, ref e); } }
    public static string Utf8(byte[] b) => Encoding.UTF8.GetString(b, 0, Math.Max(0, Array.IndexOf(b, (byte)0) is var z && z >= 0 ? z : b.Length));
}

/// <summary>One open PST file. Every libpff call on it runs under <see cref="Gate"/>; reopens itself if used after Close.</summary>
internal sealed class PstFile
{
    public readonly string Path; readonly string tempCopy; IntPtr h; bool closed;
    public readonly object Gate = new();
    byte[] recordKey; uint ipmNid; Dictionary<uint, uint> parents;

    public PstFile(string path, string temp = null) { Path = path; tempCopy = temp; lock (Gate) OpenNative(); }
    ~PstFile() => CloseNative();

    void OpenNative()
    {
        if (!Pff.Ok(Pff.libpff_file_initialize(out h, out var e), ref e)) throw new IOException("libpff init failed");
        if (Pff.libpff_file_open(h, Encoding.UTF8.GetBytes(Path + "\0"), 1, out e) != 1)
        {
            var m = new byte[512]; if (e != IntPtr.Zero) { Pff.libpff_error_sprint(e, m, 512); Pff.libpff_error_free(ref e); }
            Pff.libpff_file_free(ref h, out e); h = IntPtr.Zero;
            throw new InvalidDataException("Cannot open PST file " + Path + ": " + Pff.Utf8(m));
        }
        closed = false;
    }

    void CloseNative() { if (h == IntPtr.Zero) return; Pff.libpff_file_close(h, out var e); Pff.Ok(0, ref e); Pff.libpff_file_free(ref h, out e); Pff.Ok(0, ref e); h = IntPtr.Zero; }
    /// <summary>Closes the file; a temp copy (PST read from a non-file stream) is deleted and cannot be reopened.</summary>
    public void Close() { lock (Gate) { CloseNative(); closed = true; if (tempCopy != null) try { File.Delete(tempCopy); } catch { } } }

    /// <summary>Native file handle; call under Gate. Reopens a closed file (objects may outlive their PersonalStorage).</summary>
    public IntPtr H { get { if (closed || h == IntPtr.Zero) OpenNative(); return h; } }

    public IntPtr Item(uint nid) => Pff.Ok(Pff.libpff_file_get_item_by_identifier(H, nid, out var i, out var e), ref e) ? i : IntPtr.Zero;

    public static uint Id(IntPtr item) { Pff.Ok(Pff.libpff_item_get_identifier(item, out var id, out var e), ref e); return id; }

    void LoadStore()
    {
        if (recordKey != null) return;
        recordKey = new byte[16];
        if (!Pff.Ok(Pff.libpff_file_get_message_store(H, out var s, out var e), ref e)) return;
        var p = ReadSet(s, 0); Pff.Free(s);
        if (p[0x0FF90102]?.Value is byte[] rk && rk.Length == 16) recordKey = rk;
        if (p[0x35E00102]?.Value is byte[] ipm && ipm.Length >= 24) ipmNid = BitConverter.ToUInt32(ipm, 20);
    }

    /// <summary>Entry id = 4 zero flag bytes + the store's record key + NID (little endian), as hex.</summary>
    public string EntryId(uint nid)
    {
        lock (Gate) LoadStore();
        return "00000000" + Convert.ToHexString(recordKey) + Convert.ToHexString(BitConverter.GetBytes(nid));
    }

    public static uint Nid(string entryId)
    {
        if (string.IsNullOrEmpty(entryId) || entryId.Length < 8) throw new ArgumentException("Invalid entry id: " + entryId);
        return BitConverter.ToUInt32(Convert.FromHexString(entryId[^8..]));
    }

    /// <summary>NID of the IPM subtree ("Top of Personal Folders"); the file's root folder if the store names none.</summary>
    public uint RootNid()
    {
        lock (Gate)
        {
            LoadStore();
            if (ipmNid != 0) { var i = Item(ipmNid); if (i != IntPtr.Zero) { Pff.Free(i); return ipmNid; } }
            if (!Pff.Ok(Pff.libpff_file_get_root_folder(H, out var r, out var e), ref e)) throw new InvalidDataException("PST has no root folder");
            var id = Id(r); Pff.Free(r); return id;
        }
    }

    /// <summary>Child ids of a folder: sub folders (folders=true) or sub messages, in file order.</summary>
    public List<uint> Children(IntPtr folder, bool folders)
    {
        var l = new List<uint>();
        int n; IntPtr e;
        if (!Pff.Ok(folders ? Pff.libpff_folder_get_number_of_sub_folders(folder, out n, out e) : Pff.libpff_folder_get_number_of_sub_messages(folder, out n, out e), ref e)) return l;
        for (int x = 0; x < n; x++)
        {
            var s = IntPtr.Zero; // libpff refuses an output handle that is not NULL
            if (!Pff.Ok(folders ? Pff.libpff_folder_get_sub_folder(folder, x, out s, out e) : Pff.libpff_folder_get_sub_message(folder, x, out s, out e), ref e)) continue;
            l.Add(Id(s)); Pff.Free(s);
        }
        return l;
    }

    public uint? ParentOf(uint nid)
    {
        lock (Gate)
        {
            if (parents == null)
            {
                parents = new();
                if (Pff.Ok(Pff.libpff_file_get_root_folder(H, out var r, out var e), ref e)) { Walk(r); Pff.Free(r); }
            }
            return parents.TryGetValue(nid, out var p) ? p : null;
        }
    }

    void Walk(IntPtr folder)
    {
        var id = Id(folder);
        foreach (var m in Children(folder, false)) parents[m] = id;
        foreach (var f in Children(folder, true))
        {
            parents[f] = id;
            var s = Item(f); if (s != IntPtr.Zero) { Walk(s); Pff.Free(s); }
        }
    }

    /// <summary>Reads every property of one record set. Keys are full tags (id &lt;&lt; 16 | type, ANSI strings keyed as Unicode).</summary>
    public static MapiPropertyCollection ReadSet(IntPtr item, int set)
    {
        var pc = new MapiPropertyCollection();
        if (!Pff.Ok(Pff.libpff_item_get_record_set_by_index(item, set, out var rs, out var e), ref e)) return pc;
        Pff.Ok(Pff.libpff_record_set_get_number_of_entries(rs, out int n, out e), ref e);
        for (int x = 0; x < n; x++)
        {
            var re = IntPtr.Zero;
            if (!Pff.Ok(Pff.libpff_record_set_get_entry_by_index(rs, x, out re, out e), ref e)) continue;
            try { var p = ReadEntry(re); if (p != null) { pc[p.Tag] = p; if (p.Name != null) pc.Named[p.Name] = p; } }
            catch { }
            Pff.libpff_record_entry_free(ref re, out e); Pff.Ok(0, ref e);
        }
        Pff.libpff_record_set_free(ref rs, out e); Pff.Ok(0, ref e);
        return pc;
    }

    static MapiProperty ReadEntry(IntPtr re)
    {
        if (!Pff.Ok(Pff.libpff_record_entry_get_entry_type(re, out var et, out var e), ref e)) return null;
        Pff.Ok(Pff.libpff_record_entry_get_value_type(re, out var vt, out e), ref e);
        string name = null;
        if (et >= 0x8000 && Pff.Ok(Pff.libpff_record_entry_get_name_to_id_map_entry(re, out var m, out e), ref e) && m != IntPtr.Zero)
        {
            var g = new byte[16]; Pff.Ok(Pff.libpff_name_to_id_map_entry_get_guid(m, g, 16, out e), ref e);
            Pff.Ok(Pff.libpff_name_to_id_map_entry_get_type(m, out var t, out e), ref e);
            if (t == 'n') { Pff.Ok(Pff.libpff_name_to_id_map_entry_get_number(m, out var num, out e), ref e); name = MapiProperty.NameKey(new Guid(g), num.ToString("X4")); }
            else if (Pff.Ok(Pff.libpff_name_to_id_map_entry_get_utf8_string_size(m, out var sz, out e), ref e))
            {
                var b = new byte[sz]; Pff.Ok(Pff.libpff_name_to_id_map_entry_get_utf8_string(m, b, sz, out e), ref e);
                name = MapiProperty.NameKey(new Guid(g), Pff.Utf8(b));
            }
        }
        object v;
        if (vt is 0x1E or 0x1F)
        {
            v = "";
            if (Pff.Ok(Pff.libpff_record_entry_get_data_as_utf8_string_size(re, out var sz, out e), ref e) && sz > 0)
            { var b = new byte[sz]; if (Pff.Ok(Pff.libpff_record_entry_get_data_as_utf8_string(re, b, sz, out e), ref e)) v = Pff.Utf8(b); }
            vt = 0x1F;
        }
        else if (vt is 0x101E or 0x101F)
        {   // MS-PST multi-valued variable size: count, offsets, then the strings
            var d = RawData(re); var l = new List<string>();
            var enc = vt == 0x101F ? Encoding.Unicode : Encoding.Latin1;
            int n = d.Length >= 4 ? BitConverter.ToInt32(d, 0) : 0;
            for (int x = 0; x < n && 4 + 4 * x + 4 <= d.Length; x++)
            {
                int o = BitConverter.ToInt32(d, 4 + 4 * x), end = x + 1 < n ? BitConverter.ToInt32(d, 8 + 4 * x) : d.Length;
                if (o >= 0 && end <= d.Length && end >= o) l.Add(enc.GetString(d, o, end - o).TrimEnd('\0'));
            }
            v = l.ToArray(); vt = 0x101F;
        }
        else
        {
            v = MapiProperty.Decode(vt, RawData(re));
        }
        return new MapiProperty(((long)et << 16) | vt, v) { Name = name };
    }

    static byte[] RawData(IntPtr re)
    {
        if (!Pff.Ok(Pff.libpff_record_entry_get_data_size(re, out var sz, out var e), ref e) || sz == 0) return [];
        var d = new byte[sz];
        return Pff.Ok(Pff.libpff_record_entry_get_data(re, d, sz, out e), ref e) ? d : [];
    }

    /// <summary>Loads a whole message (properties, recipients, attachments with their bytes). Call under Gate.</summary>
    public static MapiMessage ReadMessage(IntPtr item, int depth = 0)
    {
        var props = ReadSet(item, 0);
        var recips = new MapiRecipientCollection();
        if (Pff.Ok(Pff.libpff_message_get_recipients(item, out var r, out var e), ref e) && r != IntPtr.Zero)
        {
            Pff.Ok(Pff.libpff_item_get_number_of_record_sets(r, out int n, out e), ref e);
            for (int x = 0; x < n; x++) recips.Add(new MapiRecipient(ReadSet(r, x)));
            Pff.Free(r);
        }
        string rtf = null;
        if (props[0x10130102] == null && props[0x1013001F] == null && Pff.Ok(Pff.libpff_message_get_rtf_body_size(item, out var rsz, out e), ref e) && rsz > 0)
        { var b = new byte[rsz]; if (Pff.Ok(Pff.libpff_message_get_rtf_body(item, b, rsz, out e), ref e)) rtf = Pff.Utf8(b); }
        var msg = new MapiMessage(props, recips, new MapiAttachmentCollection(), rtf);
        Pff.Ok(Pff.libpff_message_get_number_of_attachments(item, out int na, out e), ref e);
        for (int x = 0; x < na; x++)
        {
            IntPtr a = IntPtr.Zero, ai = IntPtr.Zero;
            if (!Pff.Ok(Pff.libpff_message_get_attachment(item, x, out a, out e), ref e)) continue;
            var ap = ReadSet(a, 0);
            ap[MapiPropertyTag.PR_ATTACH_NUM] ??= new MapiProperty(MapiPropertyTag.PR_ATTACH_NUM, x);
            byte[] data = null; MapiMessage embedded = null;
            Pff.Ok(Pff.libpff_attachment_get_type(a, out int type, out e), ref e);
            if (type == 'd' && Pff.Ok(Pff.libpff_attachment_get_data_size(a, out var size, out e), ref e))
            {
                data = new byte[size]; int off = 0;
                Pff.libpff_attachment_data_seek_offset(a, 0, 0, out e); Pff.Ok(0, ref e);
                while (off < data.Length)
                {
                    var buf = new byte[Math.Min(1 << 20, data.Length - off)];
                    var got = Pff.libpff_attachment_data_read_buffer(a, buf, (nuint)buf.Length, out e); Pff.Ok(0, ref e);
                    if (got <= 0) break;
                    Buffer.BlockCopy(buf, 0, data, off, (int)got); off += (int)got;
                }
            }
            else if (type == 'i' && depth < 4 && Pff.Ok(Pff.libpff_attachment_get_item(a, out ai, out e), ref e) && ai != IntPtr.Zero)
            { embedded = ReadMessage(ai, depth + 1); Pff.Free(ai); }
            data ??= ap[0x37010102]?.Value as byte[];
            msg.Attachments.Add(new MapiAttachment(ap, data, embedded, msg));
            Pff.Free(a);
        }
        return msg;
    }
}
