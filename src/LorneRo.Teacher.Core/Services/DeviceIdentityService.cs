/*
 * Supplies a device ID through the injected IDeviceRegistry. The first call on an instance reads
 * the stored value, replaces it if it is blank or too short, and writes the new one back. Later
 * calls return the in-memory copy without touching the registry. The install path and version are
 * written through the same registry.
 */
using System.Security.Cryptography;
using System.Text;

namespace LorneRo.Teacher.Core.Services;

/// <summary>设备身份管理（DeviceId 生成和持久化）</summary>
public sealed class DeviceIdentityService
{
    private readonly IDeviceRegistry _registry;
    private string? _deviceId;

    public DeviceIdentityService(IDeviceRegistry registry)
    {
        _registry = registry;
    }

    /// <summary>获取或创建设备 ID</summary>
    public string GetDeviceId()
    {
        if (!string.IsNullOrWhiteSpace(_deviceId))
        {
            return _deviceId;
        }

        _deviceId = _registry.Read("DeviceId");

        // A generated ID is always 32 characters, so any blank or shorter stored value is
        // regenerated and overwritten.
        if (string.IsNullOrWhiteSpace(_deviceId) || _deviceId.Length < 32)
        {
            _deviceId = GenerateDeviceId();
            _registry.Write("DeviceId", _deviceId);
        }

        return _deviceId;
    }

    /// <summary>记录安装路径和版本信息</summary>
    public void EnsureInstallMetadata(string installPath, string version)
    {
        _registry.Write("Path", installPath);
        _registry.Write("Version", version);
    }

    /// <summary>
    /// Hashes a new GUID's 32-character string with MD5 and returns it as 32 lowercase hex
    /// characters.
    /// </summary>
    private static string GenerateDeviceId()
    {
        using var md5 = MD5.Create();
        return Convert.ToHexString(md5.ComputeHash(Encoding.UTF8.GetBytes(Guid.NewGuid().ToString("N")))).ToLowerInvariant();
    }
}

/// <summary>设备注册表访问接口</summary>
public interface IDeviceRegistry
{
    string? Read(string name);
    void Write(string name, string value);
}
