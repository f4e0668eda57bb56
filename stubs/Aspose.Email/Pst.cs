// Stand-in for Aspose.Email (not served by any registry here): reads PST files through Debian's libpff (libpff.so.1).
// This file: PersonalStorage, FolderInfo, MessageInfo (namespace Aspose.Email.Storage.Pst).
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Pst;

/// <summary>An open PST file.</summary>
public class PersonalStorage : IDisposable
{
    readonly PstFile file;

    public PersonalStorage(string path) => file = new PstFile(Path.GetFullPath(path));
    PersonalStorage(PstFile f) => file = f;

    /// <summary>Opens the PST behind a stream (a FileStream is read through its file; other streams are copied to a temp file).</summary>
    public static PersonalStorage FromStream(Stream stream)
    {
        if (stream is FileStream fs && File.Exists(fs.Name)) return new PersonalStorage(fs.Name);
        var tmp = Path.Combine(Path.GetTempPath(), "pst-" + Guid.NewGuid().ToString("N") + ".pst");
        using (var o = File.Create(tmp)) stream.CopyTo(o);
        return new PersonalStorage(new PstFile(tmp, tmp));
    }

    /// <summary>The IPM subtree ("Top of Personal Folders"): its subfolders are the user's folders.</summary>
    public FolderInfo RootFolder => FolderInfo.Load(file, file.RootNid()) ?? throw new InvalidDataException("PST root folder not readable");

    public FolderInfo GetFolderById(string entryId)
    {
        uint nid; try { nid = PstFile.Nid(entryId); } catch { return null; }
        return (nid & 0x1F) is 2 or 3 ? FolderInfo.Load(file, nid) : null; // NID types: normal / search folder
    }

    public FolderInfo GetParentFolder(string entryId)
    {
        uint nid; try { nid = PstFile.Nid(entryId); } catch { return null; }
        var p = file.ParentOf(nid);
        return p == null ? null : FolderInfo.Load(file, p.Value);
    }

    public MapiMessage ExtractMessage(MessageInfo messageInfo) => Extract(messageInfo.Nid);
    public MapiMessage ExtractMessage(string entryId) => Extract(PstFile.Nid(entryId));

    MapiMessage Extract(uint nid)
    {
        lock (file.Gate)
        {
            var i = file.Item(nid);
            if (i == IntPtr.Zero) throw new KeyNotFoundException($"No message with id 0x{nid:X} in {file.Path}");
            try { return PstFile.ReadMessage(i); } finally { Pff.Free(i); }
        }
    }

    public void Dispose() => file.Close();
}

/// <summary>A folder of the PST; keeps working after its PersonalStorage is disposed (the file is reopened).</summary>
public sealed class FolderInfo
{
    readonly PstFile file;
    internal readonly uint Nid;
    readonly int subFolders;

    FolderInfo(PstFile f, uint nid, IntPtr item)
    {
        file = f; Nid = nid;
        var p = PstFile.ReadSet(item, 0);
        DisplayName = p[0x3001001F]?.Value as string ?? "";
        ContainerClass = p[0x3613001F]?.Value as string;
        Pff.Ok(Pff.libpff_folder_get_number_of_sub_folders(item, out subFolders, out var e), ref e);
        Pff.Ok(Pff.libpff_folder_get_number_of_sub_messages(item, out int n, out e), ref e);
        ContentCount = n;
    }

    internal static FolderInfo Load(PstFile f, uint nid)
    {
        lock (f.Gate)
        {
            var i = f.Item(nid);
            if (i == IntPtr.Zero) return null;
            try { return new FolderInfo(f, nid, i); } finally { Pff.Free(i); }
        }
    }

    public string DisplayName { get; }
    public int ContentCount { get; }
    public string ContainerClass { get; }
    public bool HasSubFolders => subFolders > 0;
    public string EntryIdString => file.EntryId(Nid);

    public FolderInfoCollection GetSubFolders()
    {
        var c = new FolderInfoCollection();
        List<uint> ids;
        lock (file.Gate)
        {
            var i = file.Item(Nid);
            if (i == IntPtr.Zero) return c;
            ids = file.Children(i, true); Pff.Free(i);
        }
        foreach (var id in ids) if (Load(file, id) is { } f) c.Add(f);
        return c;
    }

    public IEnumerable<FolderInfo> EnumerateFolders() => GetSubFolders();

    /// <summary>The folder's messages (contents table, not associated items) in file order.</summary>
    public IEnumerable<MessageInfo> EnumerateMessages()
    {
        List<uint> ids;
        lock (file.Gate)
        {
            var i = file.Item(Nid);
            if (i == IntPtr.Zero) yield break;
            ids = file.Children(i, false); Pff.Free(i);
        }
        foreach (var id in ids) yield return new MessageInfo(file, id);
    }
}

public class FolderInfoCollection : List<FolderInfo> { }

/// <summary>A message of a PST folder, found again by its entry id.</summary>
public sealed class MessageInfo
{
    readonly PstFile file;
    internal readonly uint Nid;
    internal MessageInfo(PstFile f, uint nid) { file = f; Nid = nid; }
    public string EntryIdString => file.EntryId(Nid);
}
