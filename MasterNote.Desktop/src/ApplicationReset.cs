/*
 * Clears the data, user-data and output folders under an application root. Every target is first
 * checked for links and outside paths, then moved into one temporary folder, which is then
 * deleted. A failed move puts back the folders already moved.
 */
namespace MasterNote.Desktop;

public static class ApplicationReset
{
    public static void Clear(string applicationRoot)
    {
        // Every target is checked before anything moves, so a link or an outside path aborts with
        // no folder changed. The root loses a trailing separator, as AppContext.BaseDirectory has
        // one, so that Ensure's prefix check holds.
        string root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(applicationRoot));
        if(!Directory.Exists(root)||new DirectoryInfo(root).Attributes.HasFlag(FileAttributes.ReparsePoint))throw new IOException("初期化するアプリフォルダを確認できません。");
        // Missing folders are dropped here, so a root with none of the three still creates and
        // deletes an empty tombstone.
        string[] targets=new[]{"data","user-data","output"}.Select(n=>Path.GetFullPath(Path.Combine(root,n))).Where(Directory.Exists).ToArray();
        foreach(var path in targets){if(new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint))throw new IOException("初期化対象がリンクです。");Ensure(root,path);}
        string tombstone=Path.GetFullPath(Path.Combine(root,".reset-"+Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(tombstone);
        var moved=new List<(string Original,string Temporary)>();
        try
        {
            foreach(var path in targets){string destination=Path.Combine(tombstone,Path.GetFileName(path));Directory.Move(path,destination);moved.Add((path,destination));}
        }
        catch
        {
            // Moves are undone newest first; if the undo itself throws, the tombstone and
            // remaining folders stay where they are.
            foreach(var item in moved.AsEnumerable().Reverse())Directory.Move(item.Temporary,item.Original);
            Directory.Delete(tombstone);
            throw;
        }
        Directory.Delete(tombstone,true);
    }

    private static void Ensure(string root,string directory)
    {
        // Appending the separator stops a sibling such as root-other from passing as inside root;
        // case is ignored.
        if(!directory.StartsWith(root +Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("初期化対象がアプリフォルダ外です。");
        foreach(var info in new DirectoryInfo(directory).EnumerateFileSystemInfos())
        {
            if(info.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new IOException("リンクされたフォルダ・ファイルがあるため初期化できません。"+info.Name);
            if(info is DirectoryInfo d)Ensure(root,d.FullName);
        }
    }
}
