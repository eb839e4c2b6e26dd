/*
 * Finds the portable root folder from the executable's directory, and builds role-named paths
 * under that root.
 */
namespace MasterNote.Desktop;

public static class PortableFolders
{
    // release/MasterNote/app/MasterNote.exe → release/MasterNote。 bin/Debug/net10.0 では
    // そのまま実行ファイルを含むフォルダ。
    public static string FindRoot(string baseDirectory)
    {
        var directory = new DirectoryInfo(baseDirectory);
        if (directory.Name == "app" && File.Exists(Path.Combine(directory.Parent!.FullName, "MasterNote.exe")))
            return directory.Parent!.FullName;
        // A macOS bundle path such as X/Foo.app/Contents/MacOS resolves to X, the folder that
        // holds the bundle.
        if (directory.Name == "MacOS" && directory.Parent?.Name == "Contents" &&
            (directory.Parent.Parent?.Name.EndsWith(".app", StringComparison.Ordinal) == true))
            return directory.Parent.Parent.Parent!.FullName;
        return directory.FullName;
    }

    /// <summary>
    /// Computed once, from AppContext.BaseDirectory, when the type is first used.
    /// </summary>
    public static string Root { get; } = FindRoot(AppContext.BaseDirectory);

    public static string PathFor(string role) { return Path.Combine(Root, role); }
}
