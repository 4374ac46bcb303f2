/*
 * Chooses the first page for a cold start. The class home page is used when the WebView2 cookie
 * store holds a usable identity cookie for that URL; otherwise the login page is used. URLs come
 * from UrlBuilder. The cookie check logs any exception and answers false, so a failed lookup leads
 * to the login page rather than a crash.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using LorneRo.Teacher.Core.Services;

namespace LorneRo.Teacher.Services;

/// <summary>Determines whether startup can use a valid identity cookie or must show login.</summary>
public sealed class StartupNavigationService
{
    private const string IdentityCookieName = "_identity-frontend";
    private readonly UrlBuilder _urlBuilder;
    private readonly ILogger<StartupNavigationService> _logger;

    /// <summary>Initializes a new startup navigation service.</summary>
    public StartupNavigationService(UrlBuilder urlBuilder, ILogger<StartupNavigationService> logger)
    {
        _urlBuilder = urlBuilder;
        _logger = logger;
    }

    /// <summary>Gets the teacher login page URL.</summary>
    public string LoginUrl => _urlBuilder.BuildClassLoginUrl();

    /// <summary>Selects the URL for a cold startup.</summary>
    public async Task<string> GetStartupUrlAsync(CoreWebView2CookieManager cookieManager)
    {
        var homeUrl = _urlBuilder.BuildClassHomeUrl();
        // The cookie is looked up against the home URL itself, so only cookies the browser would
        // send to that page count.
        return await HasValidIdentityCookieAsync(cookieManager, homeUrl) ? homeUrl : LoginUrl;
    }

    private async Task<bool> HasValidIdentityCookieAsync(CoreWebView2CookieManager cookieManager, string url)
    {
        try
        {
            var cookies = await cookieManager.GetCookiesAsync(url);
            var now = DateTime.UtcNow;
            // The name must match exactly, including case. A session cookie counts whatever its
            // Expires value. A persistent cookie counts only if its expiry, converted to UTC, is
            // later than now.
            return cookies.Any(cookie =>
                string.Equals(cookie.Name, IdentityCookieName, StringComparison.Ordinal) &&
                (cookie.IsSession || cookie.Expires.ToUniversalTime() > now));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to inspect startup identity cookie");
            return false;
        }
    }
}
