using LorneRo.Teacher.Updater.Services;

namespace LorneRo.Teacher.Tests;

public sealed class UpdaterOptionsParserTests
{
    private readonly UpdaterOptionsParser _parser = new();

    [Fact]
    public void ReadsTheOptionsThatUpdateCheckServicePasses()
    {
        var workDir = Path.Combine(Path.GetTempPath(), "teacher");
        var options = _parser.Parse([
            "--url", "http://127.0.0.1/packages/setup.exe", "--version", "1204", "--packageType", "full_installer",
            "--fileName", "setup.exe", "--fileSize", "2048", "--executeFile", "app/teacher.exe",
            "--launchFile", "teacher.exe", "--workDir", workDir, "--mainPid", "4321", "--brand", "NorvoTixTeacher",
            "--machineId", "abc", "--localVersion", "1100", "--targetVersion", "1204", "--hash", "ABCD",
            "--silentArgs", "/S", "--reportUrl", "http://127.0.0.1/report"]);

        Assert.True(options.IsValid);
        Assert.Equal("http://127.0.0.1/packages/setup.exe", options.Url);
        Assert.Equal("full_installer", options.PackageType);
        Assert.Equal(2048, options.FileSize);
        Assert.Equal("app/teacher.exe", options.ExecuteFile);
        Assert.Equal("teacher.exe", options.LaunchFile);
        Assert.Equal(Path.GetFullPath(workDir), options.WorkDirectory);
        Assert.Equal(4321, options.MainProcessId);
        Assert.Equal(1100, options.LocalVersionCode);
        Assert.Equal(1204, options.TargetVersionCode);
        Assert.Equal("ABCD", options.Hash);
        Assert.Equal("/S", options.SilentArgs);
        Assert.Equal("http://127.0.0.1/report", options.ReportUrl);
    }

    [Fact]
    public void AcceptsOtherSpellingsAndBareFlags()
    {
        var options = _parser.Parse([
            "ignored", "--shadow", "--URL", "http://x/a", "--file-size", "7", "--md5", "ff", "--execute-file",
            "--main-pid", "12", "--work-directory", "/tmp/w", "--url", "http://x/b"]);

        // "--execute-file" is followed by a flag, so it becomes "true"; the later "--url" wins.
        Assert.Equal("true", options.ExecuteFile);
        Assert.Equal("http://x/b", options.Url);
        Assert.Equal(7, options.FileSize);
        Assert.Equal("ff", options.Hash);
        Assert.Equal(12, options.MainProcessId);
        Assert.Equal("/tmp/w", options.WorkDirectory);
    }

    [Fact]
    public void FallsBackWhenValuesAreMissingOrInvalid()
    {
        var options = _parser.Parse(["--workDir", " ", "--mainPid", "abc", "--fileSize", "big"]);

        Assert.Equal(Path.GetFullPath(AppContext.BaseDirectory), options.WorkDirectory);
        Assert.Null(options.MainProcessId);
        Assert.Equal(0, options.FileSize);
        Assert.Null(options.SilentArgs);
        Assert.False(options.IsValid);
    }
}
