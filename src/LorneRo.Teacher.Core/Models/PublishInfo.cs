using System.Text.Json.Serialization;

namespace LorneRo.Teacher.Core.Models;

/// <summary>更新检查接口返回的发布信息</summary>
public sealed class PublishInfo
{
    [JsonPropertyName("version_code")]
    public long VersionCode { get; init; }

    [JsonPropertyName("version")]
    public long Version { get; init; }

    [JsonPropertyName("file_url")]
    public string? FileUrl { get; init; }

    [JsonPropertyName("url")]
    public string? Url { get; init; }

    [JsonPropertyName("package_type")]
    public string? PackageType { get; init; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; init; }

    [JsonPropertyName("file_size")]
    public long FileSize { get; init; }

    [JsonPropertyName("file_name")]
    public string? FileName { get; init; }

    [JsonPropertyName("brand")]
    public string? Brand { get; init; }

    [JsonPropertyName("silent_args")]
    public string? SilentArgs { get; init; }

    [JsonPropertyName("report_url")]
    public string? ReportUrl { get; init; }
}
