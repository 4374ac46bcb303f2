/*
 * Implements IDeviceRegistry on the Windows registry, using the same key path under CurrentUser
 * and LocalMachine. Reads use the CurrentUser value when it is non-blank and otherwise fall back
 * to LocalMachine. Writes try LocalMachine first and fall back to CurrentUser when that attempt
 * fails. A CurrentUser value therefore takes precedence on read over one written to LocalMachine.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace LorneRo.Teacher.Core.Services;

/// <summary>Windows 注册表访问实现</summary>
[SupportedOSPlatform("windows")]
public sealed class RegistryDeviceStore : IDeviceRegistry
{
    public string? Read(string name)
    {
        // 优先读取 CurrentUser
        string? result = ReadFromPath(Registry.CurrentUser, AppConstants.RegistryPathUser, name);
        if (!string.IsNullOrWhiteSpace(result))
        {
            return result;
        }

        // 回退读取 LocalMachine
        return ReadFromPath(Registry.LocalMachine, AppConstants.RegistryPathX64, name);
    }

    public void Write(string name, string value)
    {
        // 优先写入 LocalMachine（需要管理员权限）
        if (TryWrite(Registry.LocalMachine, AppConstants.RegistryPathX64, name, value))
        {
            return;
        }

        // 回退写入 CurrentUser
        TryWrite(Registry.CurrentUser, AppConstants.RegistryPathUser, name, value);
    }

    private static string? ReadFromPath(RegistryKey root, string path, string name)
    {
        using var key = root.OpenSubKey(path, false);
        // A missing key or value yields null, which Read treats as absent.
        return key?.GetValue(name)?.ToString();
    }

    private static bool TryWrite(RegistryKey root, string path, string name, string value)
    {
        try
        {
            using var key = root.CreateSubKey(path, true);
            if (key is null)
            {
                return false;
            }

            key.SetValue(name, value, RegistryValueKind.String);
            return true;
        }
        catch
        {
            // Any exception becomes false so that Write can fall back. Write does not pass the
            // CurrentUser result on to its caller.
            return false;
        }
    }
}
