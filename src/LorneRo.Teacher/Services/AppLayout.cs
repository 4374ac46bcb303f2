/*
 * Works out where the application's files live when the executable may sit in a subfolder named
 * "app" under an install root. InstallRoot and IsPackagedAppLayout both normalize
 * AppContext.BaseDirectory and check whether its last folder is named "app". For InstallRoot, a
 * match makes the parent folder the root; otherwise the base directory is the root. LauncherPath
 * and FileExistsInRootOrApp build on InstallRoot and fall back to the app directory or the running
 * process path.
 */
namespace LorneRo.Teacher.Services;

/// <summary>Resolves file locations in the packaged application directory layout.</summary>
internal static class AppLayout
{
    private const string AppFolderName = "app";
    private const string LauncherFileName = "priretro-教师端.exe";

    public static string AppDirectory => AppContext.BaseDirectory;

    public static string InstallRoot
    {
        get
        {
            var appDirectory = NormalizeDirectory(AppContext.BaseDirectory);
            // Trailing separators added by NormalizeDirectory are trimmed so that the folder name
            // is compared. For example, C:\x\app\ gives the name app and the root C:\x\.
            var directory = new DirectoryInfo(appDirectory.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar));
            // The name match ignores case. The Parent check keeps a folder named app at a drive
            // root from failing, so such a folder stays its own root.
            return string.Equals(directory.Name, AppFolderName, StringComparison.OrdinalIgnoreCase) &&
                   directory.Parent is not null
                ? NormalizeDirectory(directory.Parent.FullName)
                : appDirectory;
        }
    }

    public static string LauncherPath
    {
        get
        {
            var launcherPath = Path.Combine(InstallRoot, LauncherFileName);
            // The launcher in the install root is preferred. If it is absent, the current
            // executable's path is used, and the unchecked launcher path is used only when the
            // process path is null.
            return File.Exists(launcherPath)
                ? launcherPath
                : Environment.ProcessPath ?? launcherPath;
        }
    }

    public static bool IsPackagedAppLayout =>
        string.Equals(
            new DirectoryInfo(NormalizeDirectory(AppContext.BaseDirectory).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar)).Name,
            AppFolderName,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The install root is checked before the app directory, so either location satisfies the
    /// check.
    /// </summary>
    public static bool FileExistsInRootOrApp(string fileName) =>
        File.Exists(Path.Combine(InstallRoot, fileName)) ||
        File.Exists(Path.Combine(AppDirectory, fileName));

    private static string NormalizeDirectory(string path)
    {
        var fullPath = Path.GetFullPath(path);
        // Example: C:\x\app becomes C:\x\app\, so later comparisons and combines treat it as
        // a directory.
        return fullPath.EndsWith(Path.DirectorySeparatorChar)
            ? fullPath
            : fullPath + Path.DirectorySeparatorChar;
    }
}
