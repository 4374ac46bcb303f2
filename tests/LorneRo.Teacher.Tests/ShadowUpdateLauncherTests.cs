using LorneRo.Teacher.Updater.Services;

namespace LorneRo.Teacher.Tests;

public sealed class ShadowUpdateLauncherTests : IDisposable
{
    private readonly string _appCache = Path.Combine(AppContext.BaseDirectory, "app", "AppCache");

    public void Dispose()
    {
        Directory.Delete(Path.Combine(AppContext.BaseDirectory, "app"), true);
    }

    [Fact]
    public void CopiesTheInstallFolderOnceUnderAppCacheButNeverAShadow()
    {
        // Run from the install folder: the updater here is this test's own folder.
        var args = new[] { "--url", "http://127.0.0.1/a", "--version", "2", "--executeFile", "a.exe", "--workDir", AppContext.BaseDirectory };
        var options = new UpdaterOptionsParser().Parse(args);

        Assert.False(ShadowUpdateLauncher.TryLaunchShadow(options, [.. args, "--shadow"]));
        Assert.False(Directory.Exists(_appCache));

        // The test host's own executable is not in the folder, so nothing is started after the copy.
        Assert.False(ShadowUpdateLauncher.TryLaunchShadow(options, args));
        var shadow = Assert.Single(Directory.GetDirectories(Path.Combine(_appCache, "updater-run")));
        Assert.True(File.Exists(Path.Combine(shadow, "LorneRo.Teacher.Core.dll")));
        Assert.False(Directory.Exists(Path.Combine(shadow, "app")));
    }
}
