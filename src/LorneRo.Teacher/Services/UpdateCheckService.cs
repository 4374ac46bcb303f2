/*
 * Checks a remote service on a timer for a newer build of the running executable and hands any
 * accepted update to a separate updater program. The background loop calls CheckOnceAsync, which
 * compares a number built from the local file version with the version in the returned publish
 * info. The update is launched only if it is a full installer with a 64-character SHA256 and a
 * positive file size, no newer-or-equal version was launched this session, and no updater process
 * is alive. A successful launch records the version and shuts this application down.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using LorneRo.Teacher.Core;
using LorneRo.Teacher.Core.Models;
using LorneRo.Teacher.Core.Services;

namespace LorneRo.Teacher.Services;

public sealed class UpdateCheckService(
    IHttpClientFactory httpClientFactory,
    UrlBuilder urlBuilder,
    IConfiguration configuration,
    ILogger<UpdateCheckService> logger) : BackgroundService
{
    private long _launchedUpdateVersion;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A missing or unparsable setting falls back to checking every 10 minutes.
        var checkMinutes = int.TryParse(configuration["Update:CheckMinutes"], out var minutes) ? minutes : 10;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await CheckOnceAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop; any other failure is only logged and the next check
                // still runs after the delay.
                break;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Update check failed");
            }

            await Task.Delay(TimeSpan.FromMinutes(checkMinutes), stoppingToken);
        }
    }

    private async Task CheckOnceAsync(CancellationToken cancellationToken)
    {
        var localVersion = GetLocalVersionNumber();
        var localVersionName = GetLocalVersionName();
        using var client = httpClientFactory.CreateClient();
        var info = await client.GetFromJsonAsync<PublishInfo>(
            urlBuilder.BuildUpdateCheckUrl(localVersion, localVersionName),
            cancellationToken);

        // VersionCode wins when it is positive, otherwise Version is used, otherwise 0; for
        // example VersionCode 0 and Version 120 give 120.
        var remoteVersion = info?.VersionCode > 0 ? info.VersionCode : info?.Version ?? 0;
        var downloadUrl = info?.FileUrl ?? info?.Url;
        var packageType = info?.PackageType;
        // Returns quietly when the server sent nothing, the remote build is not newer, or no
        // download address is given.
        if (info is null || remoteVersion <= localVersion || string.IsNullOrWhiteSpace(downloadUrl))
        {
            return;
        }

        if (!string.Equals(packageType, "full_installer", StringComparison.OrdinalIgnoreCase))
        {
            logger.LogWarning("Unsupported update package type {PackageType} for version {Version}", packageType, remoteVersion);
            return;
        }

        // A SHA-256 digest in hex is 64 characters, so the length is checked after trimming and
        // dropping dashes.
        if (string.IsNullOrWhiteSpace(info.Sha256) || info.Sha256.Trim().Replace("-", "", StringComparison.Ordinal).Length != 64)
        {
            logger.LogWarning("Update {Version} was skipped because a valid SHA256 is missing", remoteVersion);
            return;
        }

        if (info.FileSize <= 0)
        {
            logger.LogWarning("Update {Version} was skipped because file_size is missing", remoteVersion);
            return;
        }

        // Keeps the same or an older version from being launched twice within one run.
        if (_launchedUpdateVersion >= remoteVersion)
        {
            logger.LogInformation("Update {Version} was already launched in this app session", remoteVersion);
            return;
        }

        if (IsUpdaterRunning())
        {
            logger.LogInformation("Updater is already running; update {Version} was not launched again", remoteVersion);
            return;
        }

        var updaterFile = configuration["Update:UpdaterFile"] ?? "LorneRo.Teacher.Updater.exe";
        var updaterPath = Path.Combine(AppContext.BaseDirectory, updaterFile);
        if (!File.Exists(updaterPath))
        {
            logger.LogWarning("Updater not found at {Path}", updaterPath);
            return;
        }

        // The executable name is sent relative to the install root, under an app folder in the
        // packaged layout.
        var executeFile = AppLayout.IsPackagedAppLayout
            ? Path.Combine("app", Path.GetFileName(Environment.ProcessPath ?? "priretro-教师端.exe"))
            : Path.GetFileName(Environment.ProcessPath ?? "priretro-教师端.exe");
        var launchFile = Path.GetFileName(AppLayout.LauncherPath);
        // Every value goes through ArgumentList as a separate argument, so values containing
        // spaces need no manual quoting.
        var startInfo = new ProcessStartInfo
        {
            FileName = updaterPath,
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = true
        };
        startInfo.ArgumentList.Add("--url");
        startInfo.ArgumentList.Add(downloadUrl);
        startInfo.ArgumentList.Add("--version");
        startInfo.ArgumentList.Add(remoteVersion.ToString());
        startInfo.ArgumentList.Add("--packageType");
        startInfo.ArgumentList.Add(packageType);
        startInfo.ArgumentList.Add("--fileName");
        startInfo.ArgumentList.Add(info.FileName ?? "");
        startInfo.ArgumentList.Add("--fileSize");
        startInfo.ArgumentList.Add(info.FileSize.ToString());
        startInfo.ArgumentList.Add("--executeFile");
        startInfo.ArgumentList.Add(executeFile);
        startInfo.ArgumentList.Add("--launchFile");
        startInfo.ArgumentList.Add(launchFile);
        startInfo.ArgumentList.Add("--workDir");
        startInfo.ArgumentList.Add(AppLayout.InstallRoot);
        startInfo.ArgumentList.Add("--mainPid");
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        startInfo.ArgumentList.Add("--brand");
        startInfo.ArgumentList.Add(info.Brand ?? AppConstants.Brand);
        startInfo.ArgumentList.Add("--machineId");
        startInfo.ArgumentList.Add(urlBuilder.DeviceId);
        startInfo.ArgumentList.Add("--localVersion");
        startInfo.ArgumentList.Add(localVersion.ToString());
        startInfo.ArgumentList.Add("--targetVersion");
        startInfo.ArgumentList.Add(remoteVersion.ToString());
        startInfo.ArgumentList.Add("--hash");
        startInfo.ArgumentList.Add(info.Sha256);
        // Optional installer arguments and the report address are sent only when the server
        // supplied them.
        if (!string.IsNullOrWhiteSpace(info.SilentArgs))
        {
            startInfo.ArgumentList.Add("--silentArgs");
            startInfo.ArgumentList.Add(info.SilentArgs);
        }

        if (!string.IsNullOrWhiteSpace(info.ReportUrl))
        {
            startInfo.ArgumentList.Add("--reportUrl");
            startInfo.ArgumentList.Add(info.ReportUrl);
        }

        logger.LogInformation("Launching updater for remote version {Version}", remoteVersion);
        using var process = Process.Start(startInfo);
        // Only a started process marks the version as launched and triggers shutdown.
        if (process is not null)
        {
            _launchedUpdateVersion = remoteVersion;
            BeginSelfShutdownForUpdate();
        }
    }

    /// <summary>
    /// Queues a graceful WPF shutdown on the UI dispatcher, since Application methods must run on
    /// that thread, and also starts a 10-second timer that exits the process outright if the
    /// graceful shutdown has not ended it by then.
    /// </summary>
    private void BeginSelfShutdownForUpdate()
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(10));
            logger.LogWarning("Forcing process exit because graceful update shutdown timed out");
            Environment.Exit(0);
        });

        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            logger.LogInformation("Application is shutting down for update");
            System.Windows.Application.Current.Shutdown(0);
        }));
    }

    /// <summary>
    /// Any process whose state cannot be read counts as a running updater, so an uncertain check
    /// blocks a second launch.
    /// </summary>
    private static bool IsUpdaterRunning()
    {
        foreach (var process in Process.GetProcessesByName("LorneRo.Teacher.Updater"))
        {
            try
            {
                if (!process.HasExited)
                {
                    return true;
                }
            }
            catch
            {
                return true;
            }
            finally
            {
                // Each process object that is inspected is disposed here, including on the early
                // returns.
                process.Dispose();
            }
        }

        return false;
    }

    private static long GetLocalVersionNumber()
    {
        var fileVersion = FileVersionInfo.GetVersionInfo(Environment.ProcessPath ?? "");
        // A version without build or revision reports them as -1; they count as 0.
        return Version.TryParse(fileVersion.FileVersion, out var version)
            ? long.Parse($"{version.Major}{version.Minor}{Math.Max(version.Build, 0)}{Math.Max(version.Revision, 0)}")
            : 0;
    }

    private static string GetLocalVersionName()
    {
        return FileVersionInfo.GetVersionInfo(Environment.ProcessPath ?? "").FileVersion ?? "0.0.0.0";
    }
}
