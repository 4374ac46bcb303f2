/*
 * Builds the class login, class home and update-check URLs from templates under the Endpoints
 * configuration keys. Built-in defaults are used when a key is absent. Each URL fills in the
 * device ID obtained from DeviceIdentityService.
 */
using Microsoft.Extensions.Configuration;

namespace LorneRo.Teacher.Core.Services;

/// <summary>URL 构建器（班级登录页、自动更新接口等）</summary>
public sealed class UrlBuilder
{
    private readonly IConfiguration _configuration;
    private readonly DeviceIdentityService _identity;

    public UrlBuilder(IConfiguration configuration, DeviceIdentityService identity)
    {
        _configuration = configuration;
        _identity = identity;
    }

    /// <summary>构建班级登录 URL</summary>
    public string BuildClassLoginUrl()
    {
        // In the template, {0} is the device ID and {1} is the brand.
        return string.Format(
            _configuration["Endpoints:ClassLogin"] ?? "http://pb.example/tea/default/pc-login?brand={1}&pcid={0}",
            _identity.GetDeviceId(),
            AppConstants.Brand);
    }

    /// <summary>构建班级首页 URL</summary>
    public string BuildClassHomeUrl()
    {
        // Only {0} is supplied, and the default template has no placeholder, so the device ID
        // appears only if a configured template uses it.
        return string.Format(
            _configuration["Endpoints:ClassHome"] ?? "http://pb.example/tea/default",
            _identity.GetDeviceId());
    }

    /// <summary>构建更新检查 URL</summary>
    public string BuildUpdateCheckUrl(long localVersionCode, string localVersionName)
    {
        // The version name and device ID are URL-escaped; the numeric code is not. For example,
        // "1.2 beta" becomes "1.2%20beta".
        return string.Format(
            _configuration["Endpoints:UpdateCheck"] ?? "https://adm.example/api/app/update-check?brand=NorvoTixTeacher&platform=windows&arch=x64&channel=stable&version_code={0}&version_name={1}&machine_id={2}",
            localVersionCode,
            Uri.EscapeDataString(localVersionName),
            Uri.EscapeDataString(_identity.GetDeviceId()));
    }

    public string DeviceId => _identity.GetDeviceId();
}
