/*
 * Carries the settings for one update run: where to download the package, its expected size and
 * hash, and which files to execute and launch afterwards. IsValid only requires the URL, version,
 * execute file and work directory to be non-blank.
 */
namespace LorneRo.Teacher.Core.Models;

/// <summary>更新选项配置</summary>
public sealed class UpdateOptions
{
    public string Url { get; init; } = "";
    public string Version { get; init; } = "";
    public string PackageType { get; init; } = "";
    public string FileName { get; init; } = "";
    public long FileSize { get; init; }
    public string? Hash { get; init; }
    public string ExecuteFile { get; init; } = "";
    public string LaunchFile { get; init; } = "";
    public string Brand { get; init; } = "";
    public string MachineId { get; init; } = "";
    public string WorkDirectory { get; init; } = "";
    public string? SilentArgs { get; init; }
    public string? ReportUrl { get; init; }
    public long LocalVersionCode { get; init; }
    public long TargetVersionCode { get; init; }
    /// <summary>
    /// This is the only property that can be assigned after construction. Null means no main
    /// process ID has been set.
    /// </summary>
    public int? MainProcessId { get; set; }

    /// <summary>验证选项是否有效</summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(Url)
        && !string.IsNullOrWhiteSpace(Version)
        && !string.IsNullOrWhiteSpace(ExecuteFile)
        && !string.IsNullOrWhiteSpace(WorkDirectory);
}
