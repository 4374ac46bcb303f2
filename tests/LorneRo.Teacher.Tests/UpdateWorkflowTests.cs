using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LorneRo.Teacher.Updater.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorneRo.Teacher.Tests;

// The installer and the launch file are shell scripts here.
[UnsupportedOSPlatform("windows")]
public sealed class UpdateWorkflowTests : IDisposable
{
    private const UnixFileMode Executable = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    private readonly string _workDir = Directory.CreateTempSubdirectory("teacher-work-").FullName;
    private readonly string _installerName = $"setup-{Guid.NewGuid():N}.sh";
    private readonly string _downloadPath;
    private readonly byte[] _installer;
    private readonly LoopbackServer _server;
    private readonly UpdateWorkflow _workflow = new(NullLogger<UpdateWorkflow>.Instance);
    private readonly List<UpdateProgressInfo> _progress = [];

    public UpdateWorkflowTests()
    {
        _installer = Encoding.UTF8.GetBytes($"#!/bin/sh\necho \"$@\" > '{_workDir}/installed'\n");
        _server = new LoopbackServer(_installer);
        // A downloaded file has no run bit on Linux; the target already exists with one, and the
        // download keeps it.
        _downloadPath = Path.Combine(Path.GetTempPath(), "LorneRo.Teacher.Updater", _installerName);
        Directory.CreateDirectory(Path.GetDirectoryName(_downloadPath)!);
        File.WriteAllText(_downloadPath, "");
        File.SetUnixFileMode(_downloadPath, Executable);
        File.WriteAllText(Path.Combine(_workDir, "launch.sh"), $"#!/bin/sh\ntouch '{_workDir}/launched'\n");
        File.SetUnixFileMode(Path.Combine(_workDir, "launch.sh"), Executable);
    }

    public void Dispose()
    {
        _server.Dispose();
        File.Delete(_downloadPath);
        Directory.Delete(_workDir, true);
    }

    [Fact]
    public async Task DownloadsVerifiesInstallsRelaunchesAndReports()
    {
        // The teacher program is still closing when the updater starts.
        using var mainProcess = Process.Start("sleep", "1");
        var options = Parse(Convert.ToHexString(SHA256.HashData(_installer)), "full_installer", mainProcess.Id);

        await _workflow.RunAsync(options, new ProgressLog(_progress), CancellationToken.None);

        Assert.True(mainProcess.HasExited);
        Assert.Equal("/S /NORESTART", File.ReadAllText(Path.Combine(_workDir, "installed")).Trim());
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(_workDir, "launched")), TimeSpan.FromSeconds(10)));
        var report = JsonDocument.Parse(Assert.Single(_server.Reports)).RootElement;
        Assert.True(report.GetProperty("success").GetBoolean());
        Assert.Equal("abc", report.GetProperty("machine_id").GetString());
        Assert.Equal(1204, report.GetProperty("target_version_code").GetInt64());
        Assert.Equal(100, _progress[^1].Progress);
    }

    [Fact]
    public async Task AHashMismatchFailsBeforeTheInstallerRuns()
    {
        var options = Parse(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("other"))), "full_installer");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _workflow.RunAsync(options, new ProgressLog(_progress), CancellationToken.None));

        Assert.Equal("更新包校验失败", error.Message);
        Assert.False(File.Exists(Path.Combine(_workDir, "installed")));
        Assert.False(File.Exists(_downloadPath));
        var report = JsonDocument.Parse(Assert.Single(_server.Reports)).RootElement;
        Assert.False(report.GetProperty("success").GetBoolean());
        Assert.Equal("更新包校验失败", report.GetProperty("message").GetString());
    }

    [Fact]
    public async Task RefusesAnotherPackageTypeBeforeAnyDownload()
    {
        var options = Parse("", "patch");

        await Assert.ThrowsAsync<InvalidOperationException>(
            () => _workflow.RunAsync(options, new ProgressLog(_progress), CancellationToken.None));

        Assert.DoesNotContain(_server.Requests, path => path.StartsWith("/packages/"));
    }

    private Core.Models.UpdateOptions Parse(string hash, string packageType, int? mainPid = null)
    {
        // The arguments UpdateCheckService passes, read by the parser as App hands them on.
        List<string> args =
        [
            "--url", $"{_server.BaseUrl}packages/{_installerName}", "--version", "1204",
            "--packageType", packageType, "--fileName", _installerName, "--fileSize", _installer.Length.ToString(),
            "--executeFile", "missing.sh", "--launchFile", "launch.sh", "--workDir", _workDir, "--brand", "NorvoTixTeacher",
            "--machineId", "abc", "--localVersion", "1100", "--targetVersion", "1204", "--hash", hash,
            "--silentArgs", "/S /NORESTART", "--reportUrl", $"{_server.BaseUrl}api/app/update-report"
        ];
        if (mainPid is not null)
        {
            args.AddRange(["--mainPid", mainPid.Value.ToString()]);
        }

        return new UpdaterOptionsParser().Parse([.. args]);
    }

    private sealed class ProgressLog(List<UpdateProgressInfo> log) : IProgress<UpdateProgressInfo>
    {
        public void Report(UpdateProgressInfo value) => log.Add(value);
    }
}
