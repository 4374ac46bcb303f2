/*
 * Relaunches the updater from a copy of its own folder. This happens only when the options are
 * valid, the process is not already a shadow, and it runs from the work directory or its app
 * subfolder. The folder is copied into a timestamped directory under app/AppCache/updater-run, and
 * the copied executable is started with the same arguments plus --shadow true. A true result tells
 * the caller to exit, while false lets the current process carry on as the updater.
 */
using System.Diagnostics;
using LorneRo.Teacher.Core.Models;

namespace LorneRo.Teacher.Updater.Services;

public static class ShadowUpdateLauncher
{
    public static bool TryLaunchShadow(UpdateOptions options, string[] args)
    {
        if (!options.IsValid || args.Any(static arg => string.Equals(arg, "--shadow", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // Each path ends with a separator, so equality ignores a trailing slash and prefix tests
        // cannot match a sibling such as C:\w2\ against C:\w\.
        var currentDir = NormalizeDirectoryPath(AppContext.BaseDirectory);
        var root = NormalizeDirectoryPath(options.WorkDirectory);
        var appRoot = NormalizeDirectoryPath(Path.Combine(root, "app"));
        if (!string.Equals(currentDir, root, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(currentDir, appRoot, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The folder name is the local time to the second, so two launches within one second share
        // a folder and the later copy overwrites the earlier.
        var shadowRoot = Path.Combine(appRoot, "AppCache", "updater-run", DateTime.Now.ToString("yyyyMMddHHmmss"));
        Directory.CreateDirectory(shadowRoot);
        CopyDirectoryForShadow(currentDir, shadowRoot);

        var exeName = Path.GetFileName(Environment.ProcessPath ?? "LorneRo.Teacher.Updater.exe");
        var shadowExe = Path.GetFullPath(Path.Combine(shadowRoot, exeName));
        EnsurePathUnder(shadowExe, shadowRoot);
        // If the copy holds no executable with this process's file name, nothing is started and
        // the caller continues in place.
        if (!File.Exists(shadowExe))
        {
            return false;
        }

        var info = new ProcessStartInfo
        {
            FileName = shadowExe,
            WorkingDirectory = options.WorkDirectory,
            UseShellExecute = true
        };

        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }

        info.ArgumentList.Add("--shadow");
        info.ArgumentList.Add("true");
        Process.Start(info);
        return true;
    }

    private static void CopyDirectoryForShadow(string sourceRoot, string shadowRoot)
    {
        // Run from the install folder, the shadow copies sit below it in app/AppCache, which is
        // skipped as well.
        var shadowCache = NormalizeDirectoryPath(Path.Combine(shadowRoot, "..", ".."));
        foreach (var source in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceRoot, source);
            if (ShouldSkip(relative) || source.StartsWith(shadowCache, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var target = Path.GetFullPath(Path.Combine(shadowRoot, relative));
            EnsurePathUnder(target, shadowRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, true);
        }
    }

    private static bool ShouldSkip(string relativePath)
    {
        // Only the first segment counts: AppCache\x.dll is skipped, but app\AppCache\x.dll is not,
        // and that path relies on the prefix test in CopyDirectoryForShadow.
        var firstSegment = relativePath.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar])[0];
        return string.Equals(firstSegment, "AppCache", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(firstSegment, "CefCache", StringComparison.OrdinalIgnoreCase);
    }

    private static void EnsurePathUnder(string path, string root)
    {
        var full = Path.GetFullPath(path);
        var normalizedRoot = NormalizeDirectoryPath(root);
        // GetFullPath resolves any .. segments first, so a path that climbs out of root fails this
        // prefix test and throws.
        if (!full.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"发现越界路径：{path}");
        }
    }

    private static string NormalizeDirectoryPath(string path)
    {
        var full = Path.GetFullPath(path);
        return full.EndsWith(Path.DirectorySeparatorChar) ? full : full + Path.DirectorySeparatorChar;
    }
}
